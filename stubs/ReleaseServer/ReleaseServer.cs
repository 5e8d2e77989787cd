// Stand-in for the launcher's release servers: the S3 bucket (through AWS_ENDPOINT_URL_S3 the SDK
// asks GET /<bucket>/<key>), the CDN that serves the archives, the server-status page, the feed
// pages and the EULA documents. It serves the files of one folder on 127.0.0.1: GET or HEAD of a
// file with Content-Length and Last-Modified, one "bytes=a-b" range answered with 206, and 404
// for a missing file.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ReleaseServer
{
    public class ReleaseServer : IDisposable
    {
        private readonly string _root;
        private readonly HttpListener _listener = new HttpListener();

        public ReleaseServer(string root)
        {
            _root = root;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>Each request as "METHOD /path" followed by its Range header, if any.</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        private void Listen()
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var range = request.Headers["Range"];
            Requests.Enqueue($"{request.HttpMethod} {request.Url.AbsolutePath}" + (range != null ? " " + range : ""));
            try
            {
                var path = Path.Combine(_root, Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'));
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                var length = new FileInfo(path).Length;
                long first = 0, last = length - 1;
                if (range != null && range.StartsWith("bytes=") && !range.Contains(","))
                {
                    var bounds = range.Substring(6).Split('-');
                    // A suffix range such as "bytes=-500" leaves bounds[0] empty, so long.Parse
                    // throws here and the response closes as an empty 200; a standard HTTP server
                    // such as S3 or a CDN answers that range with the file's last 500 bytes.
                    first = long.Parse(bounds[0]);
                    if (bounds[1].Length > 0)
                    {
                        last = Math.Min(long.Parse(bounds[1]), length - 1);
                    }
                    if (first > last)
                    {
                        response.StatusCode = 416;
                        response.AddHeader("Content-Range", $"bytes */{length}");
                        return;
                    }
                    response.StatusCode = 206;
                    response.AddHeader("Content-Range", $"bytes {first}-{last}/{length}");
                }

                response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(path).ToString("R"));
                response.ContentLength64 = last - first + 1;
                if (request.HttpMethod == "HEAD")
                {
                    return;
                }

                using (var file = File.OpenRead(path))
                {
                    file.Position = first;
                    var buffer = new byte[65536];
                    var left = last - first + 1;
                    int read;
                    while (left > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
                    {
                        response.OutputStream.Write(buffer, 0, read);
                        left -= read;
                    }
                }
            }
            catch (Exception)
            {
                // The client went away before the whole body was sent.
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
