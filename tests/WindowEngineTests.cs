/*
 * Tests UpdateMainProcess in the launcher process: the size carried by a pending game update,
 * reading server status, feed availability, and the EULA version taken from a document's
 * last-modified time. Answers come from the local release server, and one case uses a listener
 * that never answers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WELLELIN.Controllers;
using WELLELIN.Properties;

namespace WELLELIN.Tests
{
    public class WindowEngineTests
    {
        /// <summary>
        /// A launcher-process engine with no-op status, error and message callbacks, shared by the
        /// tests that need no special setup.
        /// </summary>
        private readonly UpdateMainProcess _engine = new UpdateMainProcess(UpdateMainProcess.ProcessType.Launcher, s => { }, (e, m) => { }, m => { });

        [Fact]
        public async Task PendingGameUpdateCarriesTheArchiveSize()
        {
            Release.Reset();
            Release.PublishLauncher();
            var zip = Release.PublishGame("1.0", "hash10", Release.Files("Dual/Bin/Dual.exe", "1.0"));

            await _engine.GetRemoteVersionsAsync();

            Assert.Equal(UpdateStep.UpdateGame, _engine.CheckNeedUpdateStep());
            var update = await _engine.GetPendingUpdate(UpdateStep.UpdateGame, CancellationToken.None);
            Assert.Equal(UpdateStep.UpdateGame, update.Step);
            // The pending update's size equals the published archive's length in bytes.
            Assert.Equal((ulong)zip.Length, update.Size);
        }

        [Fact]
        public async Task ServerStatusIsReadOnlyFromAJsonAnswer()
        {
            Settings.Default.ServerStatusUrl = Release.Url + "/status";
            Release.Put("status", "{\"lastCheckedAt\": \"2026-12-15T00:00:00Z\", \"services\": [{\"name\": \"PTS\", \"status\": 3}, {\"name\": \"Game\", \"status\": 1}]}");
            var status = await _engine.GetServerStatusAsync();
            // In the services list, status 1 is read as ServerStatus.Live.
            Assert.Equal(ServerStatus.Live, status.Services.Find(s => s.Name == "Game").Status);

            // An XML error body or truncated JSON gives null instead of a status.
            Release.Put("status", "<?xml version=\"1.0\"?><Error>AccessDenied</Error>");
            Assert.Null(await _engine.GetServerStatusAsync());

            Release.Put("status", "{\"services\": ");
            Assert.Null(await _engine.GetServerStatusAsync());

            // The listener accepts connections but never answers, so only the status client's
            // timeout ends the request.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var engine = new UpdateMainProcess(UpdateMainProcess.ProcessType.Launcher, s => { }, (e, m) => { }, m => { });
            // Reflection reaches ServerInterface's private _httpStatus client to cut its timeout
            // to one second; a separate engine is used so the shared one keeps its client
            // unchanged.
            var statusClient = (HttpClient)typeof(ServerInterface).GetField("_httpStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine.GetServerInterface());
            statusClient.Timeout = TimeSpan.FromSeconds(1);
            Settings.Default.ServerStatusUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/status";
            Assert.Null(await engine.GetServerStatusAsync());
            silent.Stop();
        }

        [Fact]
        public async Task FeedIsAvailableOnlyWhenItsPageExists()
        {
            var feedHost = Consts.FeedHost;
            Consts.FeedHost = Release.Url + "/feed";
            try
            {
                // English, so the feed URL has no language segment and matches the page put below;
                // community has no page.
                Languages.ChangeLanguage("en-US");
                Release.Put("feed/launcher/news", "<html></html>");

                Assert.True(await _engine.GetServerInterface().CheckFeedAvailable("news"));
                Assert.False(await _engine.GetServerInterface().CheckFeedAvailable("community"));
            }
            finally
            {
                Consts.FeedHost = feedHost;
            }
        }

        [Fact]
        public async Task EulaVersionIsTheDocumentsLastModifiedDate()
        {
            Release.Put("eula/EULA_en.rtf", "{\\rtf1 terms}");
            File.SetLastWriteTimeUtc(Path.Combine(Release.Root, "eula/EULA_en.rtf"), new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc));
            // The version is the year, month and day of the last-modified time, joined by dots
            // without leading zeros.
            var eula = new EulaValidation();

            Assert.Equal("2024.3.5", await eula.GetLastModifiedDate(Release.Url + "/eula/EULA_en.rtf"));
            // A missing document yields the default passed in.
            Assert.Equal("none", await eula.GetLastModifiedDate(Release.Url + "/eula/EULA_xx.rtf", "none"));
        }
    }
}
