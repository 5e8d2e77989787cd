/*
 * Drives game installs and updates against the local release server that Release controls, for
 * both VersionManager and UpdateMainProcess. Each test publishes a release, sometimes with a patch
 * or a replaced checksum, installs a fake game through Install when it needs one, then runs a full
 * standalone update or a single UpdateGame step. It then inspects the game directory, the version
 * files and the requests the server logged. One test also checks how DownloadProgress works out
 * its speed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELLELIN.Tests
{
    public class GameUpdateTests
    {
        /// <summary>
        /// Path and content pairs for a full release; the Dual/ prefix is the archive root, and the
        /// checks read the same files back without it under the game directory.
        /// </summary>
        private static readonly (string, byte[])[] GameFiles = Release.Files(
            "Dual/Bin/Dual.exe", "game binary",
            "Dual/data/keep.txt", "kept",
            "Dual/data/lua/start.lua", "print(1)");

        public GameUpdateTests()
        {
            // xUnit runs this before every test, so each starts from a reset server with a
            // launcher release published.
            Release.Reset();
            Release.PublishLauncher();
        }

        private static string Game(string path) => Path.Combine(Consts.GameDirectory(), path);

        /// <summary>
        /// Writes the version and hashcommit files the update logic reads, and gives each listed
        /// file its own relative path as content, so later checks can tell a kept file from a
        /// replaced one.
        /// </summary>
        private static void Install(string version, string sha1, params string[] files)
        {
            Directory.CreateDirectory(Game("Bin"));
            File.WriteAllText(Consts.GameVersionFilepath(), version);
            File.WriteAllText(Consts.GameSha1Filepath(), sha1);
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Game(file)));
                File.WriteAllText(Game(file), file);
            }
        }

        [Fact]
        public void GameVersionIsReadFromTheInstalledGame()
        {
            var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
            Assert.Null(versionManager.GetGameVersion());

            Install("1.2.3\n", "abc");
            // The trailing newline written by Install is not part of the returned version.
            Assert.Equal("1.2.3", versionManager.GetGameVersion());
        }

        [Fact]
        public void StandaloneUpdateInstallsTheGameAndTheAntiCheat()
        {
            Release.PublishGame("1.0", "hash10", GameFiles);
            // As the --update mode does, whatever language an earlier test left.
            Languages.ChangeLanguage("en-US");
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured so the progress line can be checked and, on a timeout,
            // shown as the failure message.
            Console.SetOut(log);
            try
            {
                var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
                // Run on a pool thread so a hung update fails the test after two minutes instead
                // of blocking it.
                Assert.True(Task.Run(() => versionManager.RunStandalone()).Wait(TimeSpan.FromMinutes(2)), log.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("game binary", File.ReadAllText(Game("Bin/Dual.exe")));
            Assert.Equal("print(1)", File.ReadAllText(Game("data/lua/start.lua")));
            Assert.Equal("1.0", File.ReadAllText(Consts.GameVersionFilepath()));
            Assert.Equal("hash10", File.ReadAllText(Consts.GameSha1Filepath()));
            // The checksum is fetched from the path keyed by the release's hashcommit.
            Assert.Contains($"GET /{Embed.AWSBucket}/client/windows/hash10/Dual.zip.sha1", Release.Server.Requests);
            Assert.Contains("Update Progress: Downloading EQU8 - 100%", log.ToString());
        }

        [Fact]
        public void StandaloneRunsStopWhenTheGameStepKeepsFailing()
        {
            Release.PublishGame("1.0", "hash10", GameFiles);
            // With this checksum file replaced, every game step in this test fails.
            Release.PutS3("client/windows/hash10/Dual.zip.sha1", "0000000000000000000000000000000000000000  Dual.zip");
            var sha1Request = $"GET /{Embed.AWSBucket}/client/windows/hash10/Dual.zip.sha1";

            foreach (Action run in new Action[] { new VersionManager(VersionManager.ProcessType.Standalone).RunStandalone, new UpdateMainProcess(UpdateMainProcess.ProcessType.Standalone).RunStandalone })
            {
                // Counting checksum requests before and after each run shows the failing game step
                // is tried exactly once per run, and the run must return within thirty seconds.
                var checks = Release.Server.Requests.Count(r => r == sha1Request);
                Assert.True(Task.Run(run).Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(checks + 1, Release.Server.Requests.Count(r => r == sha1Request));
            }
        }

        [Fact]
        public async Task ANewHashcommitOfTheInstalledVersionIsAnUpdate()
        {
            Install("1.0", "hash10", "Bin/Dual.exe");
            // Same version number as installed but a different hashcommit: both update engines
            // must still treat the game as out of date.
            Release.PublishGame("1.0", "hash11", GameFiles);
            var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
            await versionManager.GetRemoteVersionsAsync();
            var engine = new UpdateMainProcess(UpdateMainProcess.ProcessType.Standalone);
            await engine.GetRemoteVersionsAsync();

            Assert.False(versionManager.IsGameUpToDate());
            Assert.False(engine.IsGameUpToDate());
        }

        [Fact]
        public async Task FullUpdateKeepsTheLuaFilesWhenTheyCannotBeSaved()
        {
            Install("0.9", "hash09", "data/lua/mine.lua", "data/lua/custom/other.lua");
            Release.PublishGame("1.0", "hash10", GameFiles);
            var engine = new UpdateMainProcess(UpdateMainProcess.ProcessType.Standalone);
            await engine.GetRemoteVersionsAsync();

            // Holding mine.lua open with no sharing keeps the update from reading or moving it;
            // the step must still finish as Done.
            using (new FileStream(Game("data/lua/mine.lua"), FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal(UpdateFlow.Done, await engine.DoUpdate(UpdateStep.UpdateGame, CancellationToken.None));
            }

            // other.lua still holds the text Install wrote, so the Lua files were kept rather than
            // replaced.
            Assert.Equal("data/lua/custom/other.lua", File.ReadAllText(Game("data/lua/custom/other.lua")));
            Assert.Equal("game binary", File.ReadAllText(Game("Bin/Dual.exe")));
        }

        [Fact]
        public async Task WrongChecksumEndsTheGameStepAndCleansTheArchives()
        {
            Release.PublishGame("1.0", "hash10", GameFiles);
            // With the checksum file replaced, the step ends in Error, the temporary archive
            // folder is removed and the game stays out of date.
            Release.PutS3("client/windows/hash10/Dual.zip.sha1", "0000000000000000000000000000000000000000  Dual.zip");
            var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
            await versionManager.GetRemoteVersionsAsync();

            Assert.Equal(UpdateFlow.Error, await versionManager.DoUpdate(UpdateStep.UpdateGame, CancellationToken.None));
            Assert.False(Directory.Exists(Consts.TempFolder()));
            Assert.False(versionManager.IsGameUpToDate());
        }

        [Fact]
        public async Task PatchDeletesRemovedFilesAndKeepsTheRest()
        {
            Install("1.0", "hash10", "data/keep.txt", "data/old.txt", "Bin/Dual.exe");
            // The patch archive carries only the binary; old.txt must go through the deletion
            // list, and keep.txt is in neither.
            var patch = Release.Zip(Release.Files("Dual/Bin/Dual.exe", "game binary"));
            var patchUrl = Release.PublishArchive("client/hash11/patches/hash10/Dual.zip", patch, "client/windows/hash11/patches/hash10/Dual.zip.sha1");
            // The deletion list uses backslash paths under the Dual root and ends with blank
            // lines, which must not remove anything else.
            Release.PutS3("client/windows/hash11/patches/hash10/deletion-list", "Dual\\data\\old.txt\n\n");
            // The last argument maps the installed hashcommit hash10 to the patch, which is what
            // lets the update take the patch path.
            Release.PublishGame("1.1", "hash11", Release.Files("Dual/Bin/Dual.exe", "game binary", "Dual/data/keep.txt", "data/keep.txt"), new
            {
                hash10 = new { url = patchUrl, hashcommit = "hash10", sha1sum = "client/windows/hash11/patches/hash10/Dual.zip.sha1", is_patch = true },
            });
            var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
            await versionManager.GetRemoteVersionsAsync();

            Assert.Equal(UpdateFlow.Done, await versionManager.DoUpdate(UpdateStep.UpdateGame, CancellationToken.None));
            Assert.False(File.Exists(Game("data/old.txt")));
            Assert.Equal("data/keep.txt", File.ReadAllText(Game("data/keep.txt")));
            Assert.Equal("game binary", File.ReadAllText(Game("Bin/Dual.exe")));
            Assert.Equal("1.1", versionManager.GetGameVersion());
            // The full hash11 archive was never requested, so only the patch was applied.
            Assert.DoesNotContain(Release.Server.Requests, r => r.EndsWith("/cdn/client/hash11/Dual.zip"));
        }

        [Fact]
        public async Task PartialDownloadSurvivesACancelAndIsResumedWithARange()
        {
            // 300000 bytes of a repeating pattern, so a resumed chunk written at the wrong place
            // would change the file.
            var archive = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            var url = Release.PublishArchive("resume/Dual.zip", archive, "resume/Dual.zip.sha1");
            Directory.CreateDirectory(Consts.TempFolder());
            var path = Path.Combine(Consts.TempFolder(), "partial.zip");
            // The first 100000 bytes are already on disk, as a download stopped part way would
            // leave them.
            File.WriteAllBytes(path, archive.Take(100000).ToArray());
            var updater = new Classes.Updater();

            // An already cancelled token makes the call throw and leaves the partial file as it
            // was.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.DownloadAndCheckArchiveAsync(url, path, "resume/Dual.zip.sha1", new CancellationToken(true)));
            Assert.Equal(100000, new FileInfo(path).Length);
            Assert.Equal(archive.Length, await updater.GetArchiveSizeAsync(url));

            await updater.DownloadAndCheckArchiveAsync(url, path, "resume/Dual.zip.sha1", CancellationToken.None);

            Assert.Equal(archive, File.ReadAllBytes(path));
            // The resumed request asks only for the bytes after the 100000 already held.
            Assert.Contains("GET /cdn/resume/Dual.zip bytes=100000-300000", Release.Server.Requests);
        }

        [Fact]
        public void DownloadSpeedIsMeasuredSinceTheLastMeasure()
        {
            // SetProgress's first argument is added to the running byte count: 600 then 100 and
            // 100 give 800 of 1000, the 80 percent checked below.
            var progress = new DownloadProgress(0, 1000);
            Thread.Sleep(1500);
            progress.SetProgress(600, 1000);
            Assert.Equal(60, progress.Stats.Percent);
            // 600 bytes over about 1.5 seconds is about 400 B/s; the lower bound allows for a slow
            // timer.
            Assert.InRange(progress.Stats.BytesPerSecond, 250, 400);

            Thread.Sleep(400);
            progress.SetProgress(100, 1000);
            Thread.Sleep(700);
            progress.SetProgress(100, 1000);
            Assert.Equal(80, progress.Stats.Percent);
            // The last 100 bytes over about 0.7 seconds give about 143 B/s, and 200 bytes over 1.1
            // seconds give about 182, the top of the range; counting from the start, 800 bytes
            // over 2.6 seconds, about 308, would fail.
            Assert.InRange(progress.Stats.BytesPerSecond, 120, 182);
        }

        [Fact]
        public async Task SingleProcessUpdateMakesTheGameUpToDate()
        {
            Release.PublishGame("1.0", "hash10", GameFiles);
            var engine = new UpdateMainProcess(UpdateMainProcess.ProcessType.Standalone);
            await engine.GetRemoteVersionsAsync();

            // After one UpdateGame step in this process, the game is up to date and no step
            // remains.
            Assert.Equal(UpdateFlow.Done, await engine.DoUpdate(UpdateStep.UpdateGame, CancellationToken.None));
            Assert.True(engine.IsGameUpToDate());
            Assert.Equal(UpdateStep.Ready, engine.CheckNeedUpdateStep());
        }
    }
}
