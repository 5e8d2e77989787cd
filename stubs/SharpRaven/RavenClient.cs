// Stand-in for SharpRaven's RavenClient: the error-reporting service is not rebuilt, so a
// captured event is written to the console, which the launcher redirects to its log file.
using System;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private readonly string _dsn;

        public RavenClient(string dsn)
        {
            _dsn = dsn;
        }

        public string Environment { get; set; }

        public string Release { get; set; }

        public void Capture(SentryEvent sentryEvent)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss:ffff} - Error report for {_dsn} ({Environment}, {Release}): {sentryEvent.Exception}");
        }
    }
}
