/*
 * Runs VersionManager's EQU8 update step as the launcher process, with a status callback that
 * collects every report, and checks that the step ends in UpdateFlow.Pursue after a fixed sequence
 * of states.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WELLELIN.Tests
{
    public class AntiCheatTests
    {
        [Fact]
        public void AntiCheatUpdateReportsTheUpdatersStatesAndEndsInPursue()
        {
            var statuses = new List<UpdateStatusMessage>();
            var versionManager = new VersionManager(VersionManager.ProcessType.Launcher, onStatus: statuses.Add);

            Assert.Equal(UpdateFlow.Pursue, versionManager.UpdateEQU8(CancellationToken.None));

            Assert.All(statuses, s => Assert.Equal(UpdateComponent.EQU8, s.Component));
            // Each report prints as status and percent, taking ProgressPercent when set and the
            // download stats' percent otherwise, so the Downloading entries come from
            // ProgressDownload.
            Assert.Equal(
                new[] { "Connecting 0", "Fetching 0", "Downloading 25", "Downloading 50", "Downloading 75", "Downloading 100", "Verifying 100", "Updating 100" },
                statuses.Select(s => $"{s.Status} {s.ProgressPercent ?? s.ProgressDownload.Percent}"));
            var downloaded = statuses.Last(s => s.Status == UpdateStatus.Downloading).ProgressDownload;
            Assert.Equal(downloaded.TotalBytes, downloaded.DownloadedBytes);
        }
    }
}
