/*
 * Drives each admin-side update step (.NET Framework, VC Redist, WebView2, launcher and game): it
 * downloads an installer or archive, runs or extracts it, and reports progress through the status,
 * exception and error callbacks given at construction. FetchRemoteVersions must complete before
 * any update method or the launcher and game checks run, since they all read the cached remote
 * version record. The Is*UpToDate checks compare registry values or local version files against
 * that record. The Update* methods return an UpdateFlow that tells the caller whether to continue,
 * wait or stop.
 */
using WELLELIN;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WELLELIN.Updater
{
    public class Installer
    {
        private ServerInterface _serverInterface;
        private Downloader _downloader;
        /// <summary>
        /// Filled by FetchRemoteVersions and null until then; every download URL, expected SHA-1
        /// and launcher or game check reads from it.
        /// </summary>
        private ApiObjects _remoteVersions;
        private Action<UpdateStatusMessage> _onStatus;
        private Action<Exception, string> _onException;
        private Action<string> _onError;

        /// <summary>
        /// Set only by UpdateVCRedistAdminAsync. When that installer exits with code 0, this lets
        /// IsVCRedistUpToDate report true in the same process without reading the registry.
        /// </summary>
        private bool _vcRedistInstalled;

        public Installer(
            ServerInterface serverInterface,
            Downloader downloader,
            Action<UpdateStatusMessage> onStatus = null,
            Action<Exception, string> onException = null,
            Action<string> onError = null
        )
        {
            this._serverInterface = serverInterface;
            this._downloader = downloader;
            this._onStatus = onStatus;
            this._onException = onException;
            this._onError = onError;
        }

        public async Task FetchRemoteVersions()
        {
            // Passes the exception callback through so the server interface can report fetch
            // failures itself.
            this._remoteVersions = await this._serverInterface.GetRemoteVersionsAsync(this._onException);
        }

        public ApiObjects GetRemoteVersions()
        {
            return this._remoteVersions;
        }

        /// <summary>
        /// Sends a phase change with a percent. Installing steps that have no measured progress
        /// rely on the default of 50.
        /// </summary>
        private void OnProgress(UpdateComponent component, UpdateStatus status, int percent = 50)
        {
            // Requires a status callback to have been supplied at construction.
            this._onStatus(
                new UpdateStatusMessage
                {
                    Component = component,
                    Status = status,
                    ProgressPercent = percent
                }
            );
        }

        /// <summary>
        /// Download messages carry DownloadStats instead of a percent, so ProgressPercent stays
        /// null in them.
        /// </summary>
        private void OnDownloadProgress(UpdateComponent component, DownloadStats stats)
        {
            this._onStatus(
                new UpdateStatusMessage
                {
                    Component = component,
                    Status = UpdateStatus.Downloading,
                    ProgressDownload = stats,
                }
            );
        }

        /// <summary>
        /// Downloads the .NET installer to its fixed path, runs it and waits for it to exit. The
        /// exit code is ignored and Wait is always returned, unlike the VC Redist step, which
        /// returns Pursue or Error.
        /// </summary>
        public async Task<UpdateFlow> UpdateDotNetAdminAsync(CancellationToken cancellationToken)
        {
            Logging.WriteLine("DotNet is outdated, starting upgrade to 4.8");

            string installerPath = Consts.DotNetInstallerFilepath();

            Logging.WriteLine("Downloading DotNet Installer");

            Action<DownloadStats> onProgress = (stats => this.OnDownloadProgress(UpdateComponent.DotNet, stats));
            await this._downloader.DownloadArchiveAsync(
                this._remoteVersions.versionsLauncher.DotNetInstallerUrl,
                installerPath,
                cancellationToken,
                onProgress
            );

            Logging.WriteLine("Running DotNet Installer");
            this.OnProgress(UpdateComponent.DotNet, UpdateStatus.Installing);
            // The using block disposes the Process handle once the wait completes or is cancelled
            // through the token.
            using (Process installer = Process.Start(installerPath))
            {
                await Common.WaitForExitAsync(installer, cancellationToken);
            }

            return UpdateFlow.Wait;
        }

        /// <summary>
        /// Here the installer's exit code decides the result. Code 0 records success and yields
        /// Pursue; any other code, for example 1, yields Error, which DoUpdateStep turns into the
        /// generic could-not-update message.
        /// </summary>
        public async Task<UpdateFlow> UpdateVCRedistAdminAsync(CancellationToken cancellationToken)
        {
            Logging.WriteLine("VC Redist is not installed, installing");

            string installerPath = Consts.VCRedistInstallerFilepath();

            Logging.WriteLine("Downloading VC Redist installer");

            Action<DownloadStats> onProgress = (stats => this.OnDownloadProgress(UpdateComponent.VCRedist, stats));
            await this._downloader.DownloadArchiveAsync(
                this._remoteVersions.versionsLauncher.VCRedistInstallerUrl,
                installerPath,
                cancellationToken,
                onProgress
            );

            Logging.WriteLine("Running VC Redist installer");
            this.OnProgress(UpdateComponent.VCRedist, UpdateStatus.Installing);
            int returnCode;
            using (Process installer = Process.Start(installerPath))
            {
                returnCode = await Common.WaitForExitAsync(installer, cancellationToken);
            }
            Logging.WriteLine($"VC Redist installer returned {returnCode}");
            this._vcRedistInstalled = returnCode == 0;
            return this._vcRedistInstalled ? UpdateFlow.Pursue : UpdateFlow.Error;
        }

        /// <summary>
        /// Downloads the launcher archive to a path stamped with the remote launcher version and
        /// checks it against the remote SHA-1. It then backs up the current binaries and extracts
        /// the archive over InstallDir.
        /// </summary>
        public async Task<UpdateFlow> UpdateLauncherAdminAsync(CancellationToken cancellationToken)
        {
            ApiLauncher launcherVersions = this._remoteVersions.versionsLauncher;
            Logging.WriteLine($"Launcher is outdated (version {Embed.LauncherVersion} hashcommit {Embed.LauncherHashcommit})");
            Logging.WriteLine($"Starting upgrade to {launcherVersions.LauncherVersion} hashcommit {launcherVersions.LauncherHashcommit}");

            string archivePath = Common.ArchiveVersionName(Consts.LauncherArchiveFilepath(), this._remoteVersions.versionsLauncher.LauncherVersion);

            Logging.WriteLine("Downloading Launcher Archive");

            Action<DownloadStats> downloadProgress = (stats => OnDownloadProgress(UpdateComponent.Launcher, stats));
            Action<int> checkProgress = (percent => OnProgress(UpdateComponent.Launcher, UpdateStatus.Verifying, percent));
            await this._downloader.DownloadAndCheckArchiveAsync(
                launcherVersions.LauncherUrl,
                archivePath,
                launcherVersions.LauncherSha1Sum,
                cancellationToken,
                downloadProgress,
                checkProgress
            );

            // The backups are taken after download and check, and before extraction overwrites the
            // launcher binaries in InstallDir.
            Logging.WriteLine("Creating a backup of the current launcher binary files.");
            foreach (string binaryPath in Consts.LauncherBinariesFilepaths())
            {
                Downloader.BackupLauncherBinary(binaryPath);
            }

            Action<int> extractProgress = (percent => OnProgress(UpdateComponent.Launcher, UpdateStatus.Extracting, percent));
            Logging.WriteLine("Extracting Launcher Archive");
            // Runs extraction on the thread pool, so extractProgress callbacks fire from a worker
            // thread.
            await Task.Run(() =>
                this._downloader.ExtractArchive(
                    archivePath,
                    Consts.InstallDir,
                    extractProgress
                )
            );

            // The archive is removed only after extraction succeeds; an exception earlier in the
            // method leaves it on disk.
            Archive.TryDelete(archivePath, 10);

            return UpdateFlow.Wait;
        }

        /// <summary>
        /// Chooses between a full install and a patch, based on the version object built from the
        /// remote game record. Either way, it then downloads and checks the archive, extracts it
        /// into the game directory, runs the game-data step and, if enabled, verifies file
        /// integrity. Any failure here propagates to UpdateGameAdminAsync.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameAdminImplAsync(CancellationToken cancellationToken)
        {
            ApiGame versions = this._remoteVersions.versionsGame;
            string gameVersion = Common.GetGameVersion();
            Logging.WriteLine($"Game is outdated (version {gameVersion})");
            Logging.WriteLine($"Starting upgrade to {versions.GameVersion} hashcommit {versions.GameHashcommit}");


            GameVersion version = Common.GetGameVersionObject(this._remoteVersions.versionsGame);
            // A full archive replaces everything, so the game directory is emptied first. A patch
            // keeps existing files and only deletes those the downloader finds removed between the
            // two hashcommits passed.
            if (!version.IsPatch)
            {
                Downloader.CleanGameDirectory();
            }
            else
            {
                Action<int> cleanProgress = (percent => OnProgress(UpdateComponent.Game, UpdateStatus.Cleaning, percent));
                await this._downloader.DeletePatchRemovedFilesAsync(
                    versions.GameHashcommit,
                    version.Hashcommit,
                    cleanProgress
                );
            }


            if (!version.IsPatch)
            {
                Logging.WriteLine($"Downloading Whole Game Archive (version {versions.GameVersion} - {versions.GameHashcommit}) from url {version.Url}");
            }
            else
            {
                Logging.WriteLine($"Downloading Game Patch Archive (from version {gameVersion} to version {versions.GameVersion} - {versions.GameHashcommit}) from url {version.Url}");
            }

            // The archive name is stamped with the chosen version's hashcommit, so archives for
            // different targets get different file names.
            string archivePath = Common.ArchiveVersionName(Consts.GameArchiveFilepath(), version.Hashcommit);

            Action<DownloadStats> downloadProgress = (stats => OnDownloadProgress(UpdateComponent.Game, stats));
            Action<int> checkProgress = (percent => OnProgress(UpdateComponent.Game, UpdateStatus.Verifying, percent));
            await this._downloader.DownloadAndCheckArchiveAsync(
                version.Url,
                archivePath,
                version.Sha1Sum,
                cancellationToken,
                downloadProgress,
                checkProgress
            );

            Action<int> extractProgress = (percent => OnProgress(UpdateComponent.Game, UpdateStatus.Extracting, percent));
            Logging.WriteLine("Extracting Game Archive");
            await Task.Run(() =>
                this._downloader.ExtractArchive(
                    archivePath,
                    Consts.GameDirectory(),
                    extractProgress
                )
            );

            // Only an Error result stops the step here; any other result goes on to the integrity
            // check.
            UpdateFlow gameUpdated = await UpdateGameDataAdminAsync(cancellationToken);
            if (gameUpdated == UpdateFlow.Error)
            {
                return gameUpdated;
            }

            // Integrity checking is a user setting. When it is off, the extracted files are
            // accepted after only the archive's SHA-1 check.
            if (Properties.Settings.Default.OptionCheckFileIntegrity)
            {
                Logging.WriteLine("Checking Game Files Integrity");
                // Uses Progress<int> rather than a plain Action, so reports are posted through the
                // synchronization context captured here, if there is one.
                var progress = new Progress<int>(percent => OnProgress(UpdateComponent.Game, UpdateStatus.Verifying, percent));
                if (!await this._downloader.CheckFilesIntegrityAsync(Consts.GameDirectory(), versions.GameHashcommit, progress))
                {
                    // Delete the extract folder and archives if game is corrupted.
                    Logging.WriteLine("Extract is corrupted. Delete all installed and downloaded content to restart a fresh install.");
                    Downloader.CleanArchiveDirectory();
                    Downloader.CleanGameDirectory();
                    // Throwing BusinessException lets DoUpdateStep show this localized integrity
                    // message instead of the generic update failure text.
                    throw new BusinessException(Localization.ERROR_ARCHIVE_INTEGRITY);
                }
            }

            // Reached only when the integrity check passed or was skipped.
            Archive.TryDelete(archivePath, 10);

            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Keeps the local version and SHA-1 files in step with the outcome. On Pursue, both are
        /// written with the remote values, so IsGameUpToDate then matches. On any other result,
        /// both are deleted, so the game reads as outdated. If the implementation throws, neither
        /// branch runs and the files stay as they were.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameAdminAsync(CancellationToken cancellationToken)
        {
            UpdateFlow returnValue = await this.UpdateGameAdminImplAsync(cancellationToken);
            if (returnValue == UpdateFlow.Pursue)
            {
                File.WriteAllText(Consts.GameVersionFilepath(), this._remoteVersions.versionsGame.GameVersion);
                File.WriteAllText(Consts.GameSha1Filepath(), this._remoteVersions.versionsGame.GameHashcommit);
            }
            else
            {
                if (File.Exists(Consts.GameVersionFilepath()))
                {
                    File.Delete(Consts.GameVersionFilepath());
                }
                if (File.Exists(Consts.GameSha1Filepath()))
                {
                    File.Delete(Consts.GameSha1Filepath());
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Follows the same download-and-run pattern as the .NET step, but returns no UpdateFlow
        /// and ignores the exit code. HandleMessageType does not dispatch to it.
        /// </summary>
        public async Task InstallWebview2Async(CancellationToken cancellationToken)
        {
            Logging.WriteLine($"Webview2 is not installed, installing Evergreen bootstrapper");

            string installerPath = Consts.Webview2InstallerFilepath();

            Logging.WriteLine("Downloading Webview2 installer");

            Action<DownloadStats> onProgress = (stats => OnDownloadProgress(UpdateComponent.Webview2, stats));
            await this._downloader.DownloadArchiveAsync(
                this._remoteVersions.versionsLauncher.Webview2InstallerUrl,
                installerPath,
                cancellationToken,
                onProgress
            );

            Logging.WriteLine("Running Webview2 installer");
            OnProgress(UpdateComponent.Webview2, UpdateStatus.Installing, 50);
            using (Process installer = Process.Start(installerPath))
            {
                await Common.WaitForExitAsync(installer, cancellationToken);
            }
        }

        /// <summary>
        /// Completes with Pursue without doing any work, so the game step always continues past it.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameDataAdminAsync(CancellationToken cancellationToken)
        {
            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Reads the .NET Framework 4 Release value from HKLM. A missing key counts as outdated.
        /// </summary>
        public bool IsDotNetUpToDate()
        {
            using (var key = Registry.LocalMachine
                        .OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full"))
            {
                if (key == null) {
                    return false;
                }

                // A missing Release value comes back as null, which Convert.ToInt32 turns into 0,
                // so that case also reports outdated.
                var releaseKey = Convert.ToInt32(key.GetValue("Release"));

                // https://learn.microsoft.com/en-us/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed#detect-net-framework-48-from-the-registry
                // minimum version was 528040
                if (releaseKey < 528040)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Returns true early if this process already ran the VC Redist installer successfully.
        /// Otherwise it reads the Bld value of the x64 runtime key under WOW6432Node.
        /// </summary>
        public bool IsVCRedistUpToDate()
        {
            if (this._vcRedistInstalled)
            {
                return true;
            }
            using (var key = Registry.LocalMachine
                        .OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
            {
                if (key == null) {
                    return false;
                }

                int bldKey = Convert.ToInt32(key.GetValue("Bld"));
                // The build must be strictly greater than 26020. A Bld of exactly 26020, or a
                // missing value converted to 0, counts as not installed.
                if (bldKey <= 26020)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Checks the per-user key first and the machine-wide key second, both under the same
        /// client GUID. A key counts only if it has a pv value, whatever that value is. The method
        /// is static because it needs no remote data.
        /// </summary>
        public static bool IsWebview2Installed()
        {
            using (var key = Registry.CurrentUser
                        .OpenSubKey("SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (key != null) {
                    var pv = key.GetValue("pv");
                    if (pv != null)
                    {
                        return true;
                    }
                }
            }
            using (var key = Registry.LocalMachine
                        .OpenSubKey("SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (key != null) {
                    var pv = key.GetValue("pv");
                    if (pv != null)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// An empty embedded version always counts as outdated. Otherwise both version and
        /// hashcommit must equal the remote record, so a build with the same version but a
        /// different hashcommit still triggers an update.
        /// </summary>
        public bool IsLauncherUpToDate()
        {
            if (String.IsNullOrEmpty(Embed.LauncherVersion))
            {
                return false;
            }

            return Embed.LauncherVersion == this._remoteVersions.versionsLauncher.LauncherVersion &&
                Embed.LauncherHashcommit == this._remoteVersions.versionsLauncher.LauncherHashcommit;
        }

        /// <summary>
        /// Compares against the files that UpdateGameAdminAsync writes. A missing or empty version
        /// means outdated, and a matching version with a different hashcommit also means outdated.
        /// </summary>
        public bool IsGameUpToDate()
        {
            var gameVersion = Common.GetGameVersion();
            if (String.IsNullOrEmpty(gameVersion))
            {
                return false;
            }
            string sha1File = Common.GetGameSha1();

            return gameVersion == this._remoteVersions.versionsGame.GameVersion
                && sha1File == this._remoteVersions.versionsGame.GameHashcommit;
        }


    }
}
