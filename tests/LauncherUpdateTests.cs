/*
 * Tests how VersionManager and UpdateMainProcess choose and apply launcher updates: forced
 * versions looked up in the version lists, fetch errors reported despite a forced version, and a
 * self-update that backs up the launcher binaries and extracts new ones. Forced versions are
 * static Consts values, so each test clears them in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELLELIN.Tests
{
    public class LauncherUpdateTests
    {
        public LauncherUpdateTests()
        {
            Release.Reset();
        }

        [Fact]
        public async Task ForcedVersionsAreBuiltFromTheVersionLists()
        {
            Release.PublishLauncher();
            Release.PublishGame("1.0", "hash10", Release.Files("Dual/Bin/Dual.exe", "1.0"));
            // The version lists map each version to a hashcommit; forcing 0.9 and 2.60 must
            // resolve to hash09 and lhash260, whose archives have the distinct sizes 1234 and 777
            // checked below.
            Release.PutS3("client/windows/versions.json", "{\"prod\": {\"0.9\": {\"date\": \"2026-01-01\", \"hash\": \"hash09\"}}}");
            Release.Put("cdn/client/hash09/Dual.zip", new byte[1234]);
            Release.PutS3("launcher/windows/prod/versions.json", "{\"prod\": {\"2.60\": {\"date\": \"2026-01-01\", \"hash\": \"lhash260\"}}}");
            Release.Put("cdn/launcher/prod/lhash260/Launcher.zip", new byte[777]);
            Consts.ForceUpdateGameTo = "0.9";
            Consts.ForceUpdateLauncherTo = "2.60";
            try
            {
                var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
                await versionManager.GetRemoteVersionsAsync();

                // With a forced launcher version, the launcher step comes first.
                Assert.Equal(UpdateStep.UpdateLauncher, versionManager.CheckNeedUpdateStep());
                Assert.Equal(777UL, (await versionManager.GetPendingUpdate(UpdateStep.UpdateLauncher, CancellationToken.None)).Size);
                Assert.Equal(1234UL, (await versionManager.GetPendingUpdate(UpdateStep.UpdateGame, CancellationToken.None)).Size);
            }
            finally
            {
                Consts.ForceUpdateGameTo = null;
                Consts.ForceUpdateLauncherTo = null;
            }
        }

        [Fact]
        public async Task AFailedFetchIsReportedEvenWithAForcedVersion()
        {
            Release.PublishLauncher();
            // prod.json answers with an XML error body instead of JSON; the forced version and its
            // list are in place, yet the fetch must still be reported as a failure.
            Release.PutS3("client/windows/prod.json", "<?xml version=\"1.0\"?><Error>NoSuchKey</Error>");
            Release.PutS3("client/windows/versions.json", "{\"prod\": {\"0.9\": {\"date\": \"2026-01-01\", \"hash\": \"hash09\"}}}");
            Consts.ForceUpdateGameTo = "0.9";
            try
            {
                var errors = new List<string>();
                await new VersionManager(VersionManager.ProcessType.Launcher, onException: (e, m) => errors.Add(m)).GetRemoteVersionsAsync();
                await new UpdateMainProcess(UpdateMainProcess.ProcessType.Launcher, s => { }, (e, m) => errors.Add(m), m => { }).GetRemoteVersionsAsync();

                // Each engine reports ERROR_REACH_SERVER exactly once.
                Assert.Equal(new[] { Localization.ERROR_REACH_SERVER, Localization.ERROR_REACH_SERVER }, errors);
            }
            finally
            {
                Consts.ForceUpdateGameTo = null;
            }
        }

        [Fact]
        public async Task SelfUpdateBacksUpTheBinariesAndExtractsTheNewOnes()
        {
            var binaries = Consts.LauncherBinariesFilepaths().Where(File.Exists).ToList();
            // Zip entries are named by each binary's path relative to the install directory with
            // forward slashes and hold the binaries' current bytes, so extraction reproduces the
            // same files.
            var zip = Release.Zip(binaries.Select(b => (b.Substring(Consts.InstallDir.Length).Replace('\\', '/'), File.ReadAllBytes(b))).ToArray());
            var url = Release.PublishArchive("launcher/prod/next/Launcher.zip", zip, "launcher/windows/prod/next/Launcher.zip.sha1");
            Release.PublishLauncher("2.68", url, "launcher/windows/prod/next/Launcher.zip.sha1");
            var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
            await versionManager.GetRemoteVersionsAsync();
            try
            {
                // Wait is expected after a self-update; each binary then matches its .old copy,
                // showing it was backed up and the archive's copy extracted in its place.
                Assert.Equal(UpdateFlow.Wait, await versionManager.UpdateLauncherAdminAsync(CancellationToken.None));

                Assert.All(binaries, b => Assert.Equal(File.ReadAllBytes(b + ".old"), File.ReadAllBytes(b)));
            }
            finally
            {
                // Puts back from the .old copy any binary that is missing, then lets
                // CleanupLauncherAdminAsync remove the backups, which the final check confirms.
                foreach (var binary in binaries.Where(b => !File.Exists(b)))
                    File.Move(binary + ".old", binary);
                await versionManager.CleanupLauncherAdminAsync(CancellationToken.None);
            }
            Assert.DoesNotContain(binaries, b => File.Exists(b + ".old"));
        }
    }
}
