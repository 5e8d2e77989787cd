/*
 * Updates the .NET runtime, the VC redistributable, Webview2, the launcher and the game. It
 * fetches target versions from the server, compares them with what is installed, then downloads,
 * verifies and extracts archives or runs installers. One VersionManager works in one of three
 * roles: Standalone runs every step in its own process, Launcher hands each step to an elevated
 * copy of the same executable started with --daemon, and Updater is that daemon. The two processes
 * talk over a pair of named pipes with one BinaryFormatter message per connection, buffered in an
 * inbox and an outbox that poll loops drain. GetRemoteVersionsAsync must run before any check or
 * step, because they all read the fetched version objects.
 */
using WELLELIN.View;
using WELLELIN.Properties;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Security.AccessControl;
using System.ComponentModel;

namespace WELLELIN.Classes
{
    /// <summary>
    /// Most steps come in pairs: an XAsync method that decides whether work is needed and picks the
    /// route by role, and an XAdminAsync method that does the download and install itself, either
    /// in this process or inside the daemon.
    /// </summary>
    public class VersionManager
    {
        /// <summary>
        /// Decides how each step runs and which pipe names a process serves and connects to:
        /// Standalone calls the admin methods directly, Launcher forwards steps to the daemon, and
        /// Updater is the daemon that receives them.
        /// </summary>
        public enum ProcessType
        {
            Launcher,
            Updater,
            Standalone,
        }

        /// <summary>
        /// Does the network, archive and backup work; it is never null after construction, because
        /// the constructor creates one when none is passed.
        /// </summary>
        private readonly Updater _updater;
        private ProcessType _processType;


        /// <summary>
        /// Target versions stored by GetRemoteVersionsAsync; they are null until then or after a
        /// failed fetch, and the version and step methods dereference them without checks.
        /// </summary>
        private ApiLauncher _versionsLauncher;
        private ApiGame _versionsGame;


        /// <summary>
        /// Progress, exception and error sinks. In Standalone the constructor swaps them for
        /// logging, and RunDaemon swaps them for posts to the outbox so that the launcher receives
        /// them.
        /// </summary>
        private Action<UpdateStatusMessage> _onStatus;
        private Action<Exception, string> _onException;
        private Action<string> _onError;

        /// <summary>
        /// Server end this process reads messages from; each accepted connection carries exactly
        /// one message.
        /// </summary>
        private NamedPipeServerStream _updaterPipeRead;
        /// <summary>
        /// Client end of the latest send; SendMessageObject creates and disposes it for every
        /// message, so no connection stays open between sends.
        /// </summary>
        private NamedPipeClientStream _updaterPipeWrite;
        /// <summary>
        /// Elevated daemon started by StartUpdater. Null means none is running, which makes
        /// InstallStep start one and makes InstallKill do nothing.
        /// </summary>
        private Process _updaterProcess;
        /// <summary>
        /// Cancellation source for the step the daemon is running; every Start message replaces it
        /// and a Cancel message cancels it.
        /// </summary>
        private CancellationTokenSource _updateStepToken;

        /// <summary>
        /// Filled by the pipe callback on a thread-pool thread and drained by PollMessages on the
        /// polling thread, which is why both queues are concurrent.
        /// </summary>
        private ConcurrentQueue<UpdateMessage> _messagesInbox = new ConcurrentQueue<UpdateMessage>();
        /// <summary>
        /// Filled by PostMessage, also from step continuations on other threads, and flushed by
        /// SendMessages in the daemon loop.
        /// </summary>
        private ConcurrentQueue<UpdateMessage> _messagesOutbox = new ConcurrentQueue<UpdateMessage>();

        /// <summary>
        /// Step that DoUpdate is running. Ready() is true only while this holds UpdateStep.Ready,
        /// and DoUpdate resets it only when a step ends with Pursue.
        /// </summary>
        private UpdateStep _updateStep = UpdateStep.Ready;

        private AntiCheat _antiCheat;
        /// <summary>
        /// Set when the VC redistributable installer exits with 0 in this process, so
        /// IsVCRedistUpToDate reports up to date before the registry shows the install.
        /// </summary>
        private bool _vcRedistInstalled = false;

        /// <summary>
        /// Last percent written by the standalone progress logger; it starts at -1 so that a first
        /// report of 0 is still logged.
        /// </summary>
        private int _lastLoggedPercent = -1;

        /// <summary>
        /// EULA locations keyed by language code; any code missing here falls back to the English
        /// entry in CheckValidatedEulaAsync.
        /// </summary>
        private readonly Dictionary<string, string> _eulaUrls = new Dictionary<string, string>
        {
            { "en-US", Settings.Default.EULA_en },
            { "fr-FR", Settings.Default.EULA_fr },
            { "de-DE", Settings.Default.EULA_de }
        };

        /// <summary>
        /// Missing collaborators default to new instances. In Standalone the three callbacks passed
        /// in are discarded and replaced by logging ones. In the other roles they are kept as
        /// given, and RunDaemon replaces them later.
        /// </summary>
        public VersionManager(ProcessType processType, Updater updater = null, AntiCheat antiCheat = null, Action<UpdateStatusMessage> onStatus = null, Action<Exception, string> onException = null, Action<string> onError = null)
        {
            _processType = processType;
            _updater = updater != null ? updater : new Updater();
            _antiCheat = antiCheat != null ? antiCheat : new AntiCheat();

            _onStatus = onStatus;
            _onException = onException;
            _onError = onError;

            if (processType == ProcessType.Standalone)
            {
                // Logs only when the percent is a multiple of 10 and differs from the last logged
                // one, so reports of 37, 40, 40, 43 and 50 log 40 and 50 once each. A download
                // report takes precedence over a plain percent, and a message with neither counts
                // as 0.
                _onStatus = (statusMessage) =>
                {
                    int percent = 0;
                    if (statusMessage.ProgressDownload != null)
                    {
                        // The cast truncates, so a download at 49.9 percent becomes 49 and is not
                        // logged.
                        percent = (int)statusMessage.ProgressDownload.Percent;
                    }
                    else if (statusMessage.ProgressPercent != null)
                    {
                        percent = statusMessage.ProgressPercent.Value;
                    }

                    if (percent != _lastLoggedPercent && percent % 10 == 0)
                    {
                        var status = Languages.LocalizeUpdateStatus(statusMessage.Status);
                        var component = Languages.LocalizeUpdateComponent(statusMessage.Component);
                        Logging.WriteLine($"Update Progress: {status} {component} - {percent}%");
                        _lastLoggedPercent = percent;
                    }
                };

                // Only the exception is logged here; the localized message passed alongside is
                // dropped.
                _onException = (exception, errorMessage) =>
                {
                    Logging.WriteLine($"Update Exception:\n{exception}");
                };

                _onError = (errorMessage) =>
                {
                    Logging.WriteLine($"Update Error:\n{errorMessage}");
                };
            }
        }

        public async Task<ApiServerStatus> GetServerStatusAsync()
        {
            return await _updater.GetServerStatusAsync();
        }

        /// <summary>
        /// The game description is fetched only after the launcher fetch succeeds. On any failure
        /// the exception goes to _onException and the missing description stays null. The
        /// forced-version calls sit outside the try, so their failures reach the caller.
        /// </summary>
        public async Task GetRemoteVersionsAsync()
        {
            ApiLauncher versionsLauncher = null;
            ApiGame versionsGame = null;

            try
            {
                versionsLauncher = await _updater.GetApiLauncherAsync();
                versionsGame = await _updater.GetApiGameAsync();
            }
            catch (Exception exception)
            {
                // Needs a non-null _onException. Standalone and the daemon always set one; in
                // Launcher role it is whatever the constructor received.
                _onException(exception, Localization.ERROR_REACH_SERVER);
            }

            // A forced version is built on the fetched one, so it is skipped when the fetch failed.
            if (!string.IsNullOrEmpty(Consts.ForceUpdateLauncherTo) && versionsLauncher != null)
            {
                _versionsLauncher = await _updater.CreateApiLauncherFromVersionAsync(versionsLauncher, Consts.ForceUpdateLauncherTo);
            }
            else
            {
                _versionsLauncher = versionsLauncher;
            }

            if (!string.IsNullOrEmpty(Consts.ForceUpdateGameTo) && versionsGame != null)
            {
                _versionsGame = await _updater.CreateApiGameFromVersionAsync(versionsGame, Consts.ForceUpdateGameTo);
            } else
            {
                _versionsGame = versionsGame;
            }
        }

        /// <summary>
        /// Wraps a percent into a status message for whatever _onStatus the role set; installer
        /// runs pass 50 explicitly.
        /// </summary>
        void OnProgress(UpdateComponent component, UpdateStatus status, int percent = 50)
        {
            _onStatus(new UpdateStatusMessage
            {
                Component = component,
                Status = status,
                ProgressPercent = percent
            });
        }

        /// <summary>
        /// Always tags the message as Downloading, whatever stage the caller is in; the stats
        /// object carries the numbers.
        /// </summary>
        void OnDownloadProgress(UpdateComponent component, DownloadStats stats)
        {
            _onStatus(new UpdateStatusMessage
            {
                Component = component,
                Status = UpdateStatus.Downloading,
                ProgressDownload = stats
            });
        }

        /// <summary>
        /// False while DoUpdate runs a step, and also after a step that ended with Wait or Error.
        /// </summary>
        public bool Ready()
        {
            return _updateStep == UpdateStep.Ready;
        }

        /// <summary>
        /// Returns true without a prompt when the server sets no EULA version or when the saved
        /// accepted version equals it. Otherwise it downloads the EULA for the current language and
        /// asks the user. For example, with server version 3 and saved version 2 the dialog shows,
        /// and accepting saves 3 so later calls return true at once. Requires a successful
        /// GetRemoteVersionsAsync.
        /// </summary>
        public async Task<bool> CheckValidatedEulaAsync()
        {
            var eulaVersion = _versionsLauncher.EulaVersion;

            // No Eula Version on server; do not block the launch of the game
            if (string.IsNullOrEmpty(eulaVersion))
            {
                return true;
            }

            // Current Eula Version state in client is validated
            if (Settings.Default.ValidatedEula == eulaVersion)
            {
                return true;
            }

            // English is the fallback for any language code that is not a key in _eulaUrls.
            var url = Settings.Default.EULA_en;
            if (_eulaUrls.ContainsKey(Languages.CurrentLanguageCode))
            {
                url = _eulaUrls[Languages.CurrentLanguageCode];
            }

            Logging.WriteLine($"Checking EULA validated at url {url}");

            // The dialog reads the body stream while the response is still open, which is why it
            // is shown inside the using block.
            using (var response = await _updater.GetHttpClient().GetAsync(url))
            {
                var stream = await response.Content.ReadAsStreamAsync();
                if (EULAMessageBox.ShowRichTextStream("Confirm Eula", stream) == System.Windows.MessageBoxResult.Yes)
                {
                    Logging.WriteLine($"User accepted updated EULA, proceeding");
                    // Saving the accepted version is what lets the next call skip the dialog.
                    Settings.Default.ValidatedEula = eulaVersion;
                    Settings.Default.Save();
                    return true;
                }
                else
                {
                    Logging.WriteLine($"User declined updated EULA, canceling");
                    return false;
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms instead of blocking a thread. Cancelling the token makes Task.Delay
        /// throw, so the method ends with an exception and leaves the process running.
        /// </summary>
        public static async Task<int> WaitForExitAsync(Process process, CancellationToken cancellationToken)
        {
            while (!process.HasExited)
            {
                await Task.Delay(100, cancellationToken);
            }
            return process.ExitCode;
        }

        /// <summary>
        /// Returns Pursue when no install is needed or possible, Wait after a successful install
        /// that also restarts this program, and Error otherwise. In Standalone, success means the
        /// admin method returned Wait; in Launcher role, the daemon's return code decides.
        /// </summary>
        public async Task<UpdateFlow> UpdateDotNetAsync(CancellationToken cancellationToken)
        {
            if (IsDotNetUpToDate())
            {
                Logging.WriteLine(".NET is up to date (version >4.8)");
                return UpdateFlow.Pursue;
            }

            // A missing installer URL does not stop the flow; the update goes on with the current
            // runtime.
            if (string.IsNullOrEmpty(_versionsLauncher.DotNetInstallerUrl))
            {
                Logging.WriteLine("No .NET installer url in API .json, cannot do update");
                return UpdateFlow.Pursue;
            }

            bool success;

            if (_processType == ProcessType.Standalone)
            {
                var result = await UpdateDotNetAdminAsync(cancellationToken);
                success = result == UpdateFlow.Wait;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateDotNet, cancellationToken);
            }

            if (success)
            {
                // Restart first stops any daemon and then restarts with no extra arguments.
                await Restart(null, cancellationToken);
            }

            return success ? UpdateFlow.Wait : UpdateFlow.Error;
        }

        /// <summary>
        /// Downloads the installer, runs it and waits for it to exit. The exit code is not read, so
        /// any run that throws nothing returns Wait, which callers take as success.
        /// </summary>
        public async Task<UpdateFlow> UpdateDotNetAdminAsync(CancellationToken cancellationToken)
        {
            Logging.WriteLine("DotNet is outdated, starting upgrade to 4.8");

            var installerPath = Consts.DotNetInstallerFilepath();

            Logging.WriteLine("Downloading DotNet Installer");
            Action<DownloadStats> progressInstaller = (stats) =>
            {
                OnDownloadProgress(UpdateComponent.DotNet, stats);
            };
            await _updater.DownloadArchiveAsync(_versionsLauncher.DotNetInstallerUrl, installerPath, cancellationToken, progressInstaller);

            Logging.WriteLine("Running DotNet Installer");
            OnProgress(UpdateComponent.DotNet, UpdateStatus.Installing, 50);
            var processDotNet = Process.Start(installerPath);
            await WaitForExitAsync(processDotNet, cancellationToken);

            return UpdateFlow.Wait;
        }

        /// <summary>
        /// Same shape as UpdateDotNetAsync, except that success is Pursue and no restart follows,
        /// so the flow goes straight on to the next step.
        /// </summary>
        public async Task<UpdateFlow> UpdateVCRedistAsync(CancellationToken cancellationToken)
        {
            if (IsVCRedistUpToDate())
            {
                Logging.WriteLine($"VC Redist is up to date (version >2019)");
                return UpdateFlow.Pursue;
            }

            if (string.IsNullOrEmpty(_versionsLauncher.VCRedistInstallerUrl))
            {
                Logging.WriteLine("No VC Redist installer url in API .json, cannot do update");
                return UpdateFlow.Pursue;
            }

            bool success;

            if (_processType == ProcessType.Standalone)
            {
                var result = await UpdateVCRedistAdminAsync(cancellationToken);
                // The admin method returns Pursue only when the installer exits with 0.
                success = result == UpdateFlow.Pursue;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateVCRedist, cancellationToken);
            }

            return success ? UpdateFlow.Pursue : UpdateFlow.Error;
        }

        /// <summary>
        /// An exit code of 0 gives Pursue and is recorded in _vcRedistInstalled, so later checks in
        /// this process skip the registry. Any other exit code, for example 1, gives Error.
        /// </summary>
        public async Task<UpdateFlow> UpdateVCRedistAdminAsync(CancellationToken cancellationToken)
        {
            Logging.WriteLine("VC Redist is not installed, installing");

            var installerPath = Consts.VCRedistInstallerFilepath();

            Logging.WriteLine("Downloading VC Redist installer");
            Action<DownloadStats> progressInstaller = (stats) =>
            {
                OnDownloadProgress(UpdateComponent.VCRedist, stats);
            };
            await _updater.DownloadArchiveAsync(_versionsLauncher.VCRedistInstallerUrl, installerPath, cancellationToken, progressInstaller);

            Logging.WriteLine("Running VC Redist installer");
            OnProgress(UpdateComponent.VCRedist, UpdateStatus.Installing, 50);
            var processVCRedist = Process.Start(installerPath);
            var result = await WaitForExitAsync(processVCRedist, cancellationToken);
            
            Logging.WriteLine($"VC Redist installer returned {result}");
            _vcRedistInstalled = result == 0;

            return _vcRedistInstalled ? UpdateFlow.Pursue : UpdateFlow.Error;
        }        

        /// <summary>
        /// Runs in whichever process calls it, with no daemon route. It restarts this program once
        /// the installer exits, whatever the exit code.
        /// </summary>
        public async Task InstallWebview2Async(CancellationToken cancellationToken)
        {
            Logging.WriteLine("Webview2 is not installed, installing Evergreen bootstrapper");

            var installerPath = Consts.Webview2InstallerFilepath();

            Logging.WriteLine("Downloading Webview2 installer");
            Action<DownloadStats> progressInstaller = (stats) =>
            {
                OnDownloadProgress(UpdateComponent.Webview2, stats);
            };
            await _updater.DownloadArchiveAsync(_versionsLauncher.Webview2InstallerUrl, installerPath, cancellationToken, progressInstaller);

            Logging.WriteLine("Running Webview2 installer");
            OnProgress(UpdateComponent.Webview2, UpdateStatus.Installing, 50);
            var processWebview2 = Process.Start(installerPath);
            await WaitForExitAsync(processWebview2, cancellationToken);

            await Restart(null, cancellationToken);
        }

        /// <summary>
        /// Runs the backup check, ignores its result and always continues.
        /// </summary>
        public async Task<UpdateFlow> CleanupLauncherAsync(CancellationToken cancellationToken)
        {
         
            IsLauncherClean();
            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Returns true once CheckBackup reports true for any launcher binary. The ||
        /// short-circuits, so CheckBackup is not called on the files after the first true.
        /// </summary>
        public bool IsLauncherClean()
        {
            // Check if there are symlinks on important files
            bool issueFound = false;
            string[] files = Consts.LauncherBinariesFilepaths();

            foreach (var file in files)
            {
                issueFound = issueFound || _updater.CheckBackup(file);
            }
            return issueFound;
        }

        /// <summary>
        /// Compares the embedded launcher with the server's. After a successful update it restarts
        /// with --upgrade and returns Wait; in Standalone, success means the admin method returned
        /// Wait.
        /// </summary>
        public async Task<UpdateFlow> UpdateLauncherAsync(CancellationToken cancellationToken)
        {
            if (IsLauncherUpToDate())
            {
                Logging.WriteLine($"Launcher is up to date (version " + Embed.LauncherVersion + " hashcommit " + Embed.LauncherHashcommit + ")");
                return UpdateFlow.Pursue;
            }

            bool success;

            if (_processType == ProcessType.Standalone)
            {
                var result = await UpdateLauncherAdminAsync(cancellationToken);
                success = result == UpdateFlow.Wait;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateLauncher, cancellationToken);
            }

            if (success)
            {
                var args = new string[] { "--upgrade" };
                await Restart(args, cancellationToken);
                return UpdateFlow.Wait;
            }
            return UpdateFlow.Error;
        }

        /// <summary>
        /// Calls CleanBackup on every launcher binary, the same files UpdateLauncherAdminAsync
        /// backs up, and always returns Pursue.
        /// </summary>
        public async Task<UpdateFlow> CleanupLauncherAdminAsync(CancellationToken cancellationToken)
        {
            Logging.WriteLine("Cleaning up backups from previous update");
            // eagerly cleanup update artifacts
            string[] files = Consts.LauncherBinariesFilepaths();

            foreach (var file in files)
            {
                _updater.CleanBackup(file);
            }
            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Downloads the launcher archive, checks it against the server SHA-1, backs up each
        /// current binary, extracts over the install directory and deletes the archive. Returns
        /// Wait so the caller restarts into the new binaries; failures arrive as exceptions.
        /// </summary>
        public async Task<UpdateFlow> UpdateLauncherAdminAsync(CancellationToken cancellationToken)
        {
            // This method can not access UI in any way.
            var versions = _versionsLauncher;

            Logging.WriteLine("Launcher is outdated (version " + Embed.LauncherVersion + " hashcommit " + Embed.LauncherHashcommit + ")");
            Logging.WriteLine("Starting upgrade to " + versions.LauncherVersion + " hashcommit " + versions.LauncherHashcommit);


            // Puts the target version into the file name, so launcher.zip for version 2.1 becomes
            // launcher-2.1.zip.
            var archivePath = ArchiveVersionName(Consts.LauncherArchiveFilepath(), _versionsLauncher.LauncherVersion);

            // Launcher Download
            Logging.WriteLine("Downloading Launcher Archive");
            Action<DownloadStats> downloadProgressLauncher = (stats) =>
            {
                OnDownloadProgress(UpdateComponent.Launcher, stats);
            };
            Action<int> verifingProgressLauncher = (percent) =>
            {
                OnProgress(UpdateComponent.Launcher, UpdateStatus.Verifying, percent);
            };
            // Download progress is reported as Downloading and the SHA-1 check as Verifying,
            // through the two callbacks above.
            await _updater.DownloadAndCheckArchiveAsync(versions.LauncherUrl, archivePath, versions.LauncherSha1Sum, cancellationToken, downloadProgressLauncher, verifingProgressLauncher);

            // Launcher Backup

            // Always backup the n-1 launcher File in case of a forced downgrade scenario
            Logging.WriteLine($"Creating a backup of the current launcher binary files.");
            string[] files = Consts.LauncherBinariesFilepaths();

            foreach (var file in files)
            {
                _updater.BackupLauncherBinary(file);
            }

            // Launcher Extract
            Action<int> extractProgress = (percent) =>
            {
                OnProgress(UpdateComponent.Launcher, UpdateStatus.Extracting, percent);
            };

            Logging.WriteLine("Extracting Launcher Archive");
            // Extraction is synchronous in the updater, so it runs on a pool thread and this async
            // method does not block its caller.
            await Task.Run(() => _updater.ExtractArchive(archivePath, Consts.InstallDir, extractProgress));

            // Reached only when download, check and extraction succeeded, since any earlier
            // failure throws past this line.
            Archive.TryDelete(archivePath, 10);

            return UpdateFlow.Wait;
        }

        /// <summary>
        /// Refuses to run while the launcher is outdated, so in that case the launcher step must
        /// come first. Otherwise it follows the usual pattern: Pursue when up to date, the admin
        /// method in Standalone, the daemon step in Launcher role.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameAsync(CancellationToken cancellationToken)
        {
            if (!IsLauncherUpToDate())
            {
                Logging.WriteLine("Cannot update Game if Launcher is not up to date (version " + Embed.LauncherVersion + ")");
                return UpdateFlow.Error;
            }

            if (IsGameUpToDate())
            {
                Logging.WriteLine("Game is up to date (version " + _versionsGame.GameVersion + " - " + _versionsGame.GameHashcommit + ")");
                return UpdateFlow.Pursue;
            }

            bool success;

            if (_processType == ProcessType.Standalone)
            {
                var result = await UpdateGameAdminAsync(cancellationToken);
                success = result == UpdateFlow.Pursue;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateGame, cancellationToken);
            }

            return success ? UpdateFlow.Pursue : UpdateFlow.Error;
        }

        /// <summary>
        /// Builds the full-game target from the server data. If the server lists a patch keyed by
        /// the installed SHA-1 or installed version, it returns that patch target instead; for a
        /// patch, the log shows its Hashcommit as the from side.
        /// </summary>
        public GameVersion GetGameVersionObject()
        {
            var versions = _versionsGame;

            var gameVersion = new GameVersion
            {
                Hashcommit = versions.GameHashcommit,
                Sha1Sum = versions.GameSha1Sum,
                Url = versions.GameUrl,
                IsPatch = false
            };

            var gamePatchVersion = GetGamePatchVersionObject();
            if (gamePatchVersion != null)
            {
                Logging.WriteLine($"Target game version update is a patch {versions.GameVersion} (from={gamePatchVersion.Hashcommit} to={versions.GameHashcommit})");
                return gamePatchVersion;
            }
            Logging.WriteLine($"Target game version update is a full version {versions.GameVersion} (sha1={versions.GameHashcommit})");
            return gameVersion;
        }

        /// <summary>
        /// Full install: wipe the game directory and download the whole archive. Patch: keep the
        /// files, delete those the target removed and download the patch. Both then extract into
        /// the game directory, optionally check every file against the target hash, delete the
        /// archive and install the anti-cheat SDK. Error comes only from the sub-steps; other
        /// failures throw.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameAdminImplAsync(CancellationToken cancellationToken)
        {
            var versions = _versionsGame;
            var gameVersion = GetGameVersion();

            Logging.WriteLine("Game is outdated (version " + gameVersion + ")");
            Logging.WriteLine("Starting upgrade to " + versions.GameVersion + " hashcommit " + versions.GameHashcommit);


            // Must run before CleanGameDirectory, because the patch lookup reads the installed
            // version and SHA-1, and both read as null once the directory is empty.
            var version = GetGameVersionObject();

            // On ne clear pas le jeu complet si on fait un patch
            if (version.IsPatch == false)
                CleanGameDirectory();

            // Si c'est un patch, supprimer les fichiers supprimés dans la version cible
            if (version.IsPatch == true)
            {
                Action<int> cleaningProgress = (percent) =>
                {
                    OnProgress(UpdateComponent.Game, UpdateStatus.Cleaning, percent);
                };
                // Passes the target hash and the patch's from hash; the updater decides from these
                // which files to delete.
                await _updater.DeletePatchRemovedFilesAsync(versions.GameHashcommit, version.Hashcommit, cleaningProgress);
            }

            if (version.IsPatch == false)
                Logging.WriteLine($"Downloading Whole Game Archive (version {versions.GameVersion} - {versions.GameHashcommit}) from url {version.Url}");
            else
                Logging.WriteLine($"Downloading Game Patch Archive (from version {gameVersion} to version {versions.GameVersion} - {versions.GameHashcommit}) from url {version.Url}");

            // Each hash gets its own archive file, so game.zip with hash abc becomes game-abc.zip.
            var archivePath = ArchiveVersionName(Consts.GameArchiveFilepath(), version.Hashcommit);

            // Game download
            Action<DownloadStats> downloadProgressGame = (stats) =>
            {
                OnDownloadProgress(UpdateComponent.Game, stats);
            };
            Action<int> verifingProgressGame = (percent) =>
            {
                OnProgress(UpdateComponent.Game, UpdateStatus.Verifying, percent);
            };

            await _updater.DownloadAndCheckArchiveAsync(version.Url, archivePath, version.Sha1Sum, cancellationToken, downloadProgressGame, verifingProgressGame);


            // Game extract
            Action<int> extractProgress = (percent) =>
            {
                OnProgress(UpdateComponent.Game, UpdateStatus.Extracting, percent);
            };

            Logging.WriteLine("Extracting Game Archive");
            await Task.Run(() => _updater.ExtractArchive(archivePath, Consts.GameDirectory(), extractProgress));


            // An Error here stops the step before the integrity check and the SDK install.
            var result = await UpdateGameDataAdminAsync(cancellationToken);
            if (result == UpdateFlow.Error) return result;



            // Game check integrity if setting active
            if (Settings.Default.OptionCheckFileIntegrity)
            {
                Logging.WriteLine("Checking Game Files Integrity");
                Progress<int> progressIntegrity = new Progress<int>((percent) =>
                {
                    OnProgress(UpdateComponent.Game, UpdateStatus.Verifying, percent);
                });

                // Full installs and patches are both checked against the target GameHashcommit, so
                // a patch must leave the directory identical to a full install.
                var isArchiveValid = await _updater.CheckFilesIntegrityAsync(Consts.GameDirectory(), versions.GameHashcommit, progressIntegrity);
                if (!isArchiveValid)
                {
                    Logging.WriteLine("Extract is corrupted. Delete all installed and downloaded content to restart a fresh install.");
                    // Both directories are wiped so that the next attempt finds no installed
                    // version. The BusinessException is caught by DoUpdateStep, which reports its
                    // localized message as it is.
                    CleanArchiveDirectory();
                    CleanGameDirectory();
                    throw new BusinessException(Localization.ERROR_ARCHIVE_INTEGRITY);
                }
            }

            // Game cleanup
            Archive.TryDelete(archivePath, 10);

            // Runs after the archive is removed; an Error from the SDK passes through.
            result = InstallEQU8Admin(cancellationToken);
            if (result == UpdateFlow.Error) return result;

            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Writes the target version and SHA-1 files only after full success, so IsGameUpToDate
        /// turns true only then. On Error both files are deleted, so the next run sees no installed
        /// version. An exception from the implementation skips both branches and leaves the files
        /// as they were.
        /// </summary>
        public async Task<UpdateFlow> UpdateGameAdminAsync(CancellationToken cancellationToken)
        {
            var result = await UpdateGameAdminImplAsync(cancellationToken);
            if (result == UpdateFlow.Pursue)
            {
                File.WriteAllText(Consts.GameVersionFilepath(), _versionsGame.GameVersion);
                File.WriteAllText(Consts.GameSha1Filepath(), _versionsGame.GameHashcommit);
                return UpdateFlow.Pursue;
            }
            if (File.Exists(Consts.GameVersionFilepath()))
            {
                File.Delete(Consts.GameVersionFilepath());
            }

            if (File.Exists(Consts.GameSha1Filepath()))
            {
                File.Delete(Consts.GameSha1Filepath());
            }
            return UpdateFlow.Error;
        }

        public void CleanArchiveDirectory()
        {
            _updater.CleanArchiveDirectory();
        }

        public void CleanGameDirectory()
        {
            _updater.CleanGameDirectory();
        }


        public async Task<UpdateFlow> UpdateGameDataAdminAsync(CancellationToken cancellationToken)
        {
            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Initializes and then updates the SDK through _antiCheat; a non-success result from
        /// either call becomes Error. SDK progress is tagged with the EQU8 component, and download
        /// reports always show Downloading because OnDownloadProgress ignores the status the SDK
        /// passes.
        /// </summary>
        public UpdateFlow UpdateEQU8(CancellationToken cancellationToken)
        {
            var antiCheat = _antiCheat;
            var result = antiCheat.InitializeSDK(null, null);
            if (result != AntiCheat.InitResult.Success)
            {
                Logging.WriteLine("Initialize EQU8 SDK failed");
                return UpdateFlow.Error;
            }

            Action<UpdateStatus, int> progress = (step, percent) =>
            {
                OnProgress(UpdateComponent.EQU8, step, percent);
            };

            Action<UpdateStatus, DownloadStats> downloadProgress = (step, stats) =>
            {
                OnDownloadProgress(UpdateComponent.EQU8, stats);
            };

            var updateResult = antiCheat.UpdateSDK(progress, downloadProgress);
            if (updateResult != AntiCheat.UpdateResult.Success)
            {
                Logging.WriteLine("Update EQU8 SDK failed");
                return UpdateFlow.Error;
            }

            return UpdateFlow.Pursue;
        }

        private UpdateFlow InstallEQU8Admin(CancellationToken cancellationToken)
        {
            Logging.WriteLine("Installing EQU8 SDK");
            return UpdateEQU8(cancellationToken);
        }

        /// <summary>
        /// Takes the first patch whose key matches the installed SHA-1 or the installed version.
        /// GetGameVersionObject treats a null result as no patch and uses the full archive.
        /// </summary>
        GameVersion GetGamePatchVersionObject()
        {
            var sha = GetGameSha1();
            var gameVersion = GetGameVersion();

            return _versionsGame.GamePatches.Where(p => p.Key == sha || p.Key == gameVersion).FirstOrDefault().Value;
        }

        /// <summary>
        /// A missing key counts as outdated. Convert.ToInt32 turns a missing Release value into 0,
        /// which also counts as outdated; 528040 or more counts as current.
        /// </summary>
        private bool IsDotNetUpToDate()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                if (key == null) return false;
                if (Convert.ToInt32(key.GetValue("Release")) < 528040) return false;

                return true;
            }

        }

        /// <summary>
        /// A missing key or Bld value counts as not installed, since Convert.ToInt32 of null is 0.
        /// The build must be strictly above 26020, so exactly 26020 still needs the install.
        /// </summary>
        private bool IsVCRedistUpToDate()
        {
            // VCRedist installer ends ok, but registry is not populated until restart
            // assume .up to date install after a first install
            if (_vcRedistInstalled)
            {
                return true;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
            {
                if (key == null) return false;
                if (Convert.ToInt32(key.GetValue("Bld")) <= 26020) return false;

                return true;
            }
        }

        /// <summary>
        /// True only when the client key exists and holds a pv value; a key without pv gives false.
        /// </summary>
        public static bool IsWebview2Installed()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                if (key != null)
                {
                    if (key.GetValue("pv") != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A build without an embedded version always counts as outdated. Version and hash must
        /// both equal the server's, so any difference counts as outdated, an older server version
        /// included. For example, the same version with another hash triggers an update.
        /// </summary>
        private bool IsLauncherUpToDate()
        {
            if (string.IsNullOrEmpty(Embed.LauncherVersion)) return false;

            return Embed.LauncherVersion == _versionsLauncher.LauncherVersion
                   && Embed.LauncherHashcommit == _versionsLauncher.LauncherHashcommit;
        }

        /// <summary>
        /// Returns null when the game directory is missing or empty, even if the SHA-1 file exists,
        /// so an emptied directory reads as no installed game. Whitespace around the stored hash is
        /// trimmed.
        /// </summary>
        public string GetGameSha1()
        {
            if (!Directory.Exists(Consts.GameDirectory()) || Directory.EnumerateFileSystemEntries(Consts.GameDirectory()).Count() == 0)
            {
                return null;
            }
            var versionFilePath = Consts.GameSha1Filepath();
            if (File.Exists(versionFilePath))
            {
                return File.ReadAllText(versionFilePath).Trim();
            }
            return null;
        }

        /// <summary>
        /// Same rules as GetGameSha1, applied to the version file.
        /// </summary>
        public string GetGameVersion()
        {
            if (!Directory.Exists(Consts.GameDirectory()) || Directory.EnumerateFileSystemEntries(Consts.GameDirectory()).Count() == 0)
            {
                return null;
            }
            var versionFilePath = Consts.GameVersionFilepath();
            if (File.Exists(versionFilePath))
            {
                return File.ReadAllText(versionFilePath).Trim();
            }
            return null;
        }

        public void LogGameVersion()
        {
            if (string.IsNullOrEmpty(GetGameVersion()))
            {
                Logging.WriteLine("No current Client version found");
                return;
            }
            Logging.WriteLine("Current Client version is " + GetGameVersion() + " (sha1=" + GetGameSha1() + ")");
        }

        /// <summary>
        /// Needs a non-empty installed version, with both version and SHA-1 equal to the server's
        /// target; a missing SHA-1 file gives null and so never matches a set target.
        /// </summary>
        public bool IsGameUpToDate()
        {
            var gameVersion = GetGameVersion();
            if (string.IsNullOrEmpty(gameVersion))
            {
                return false;
            }

            var gameSha1 = GetGameSha1();

            // Les versions qui ne sont pas dans les patch utilisent l'ancien format: major.minor.date
            return gameVersion == _versionsGame.GameVersion && gameSha1 == _versionsGame.GameHashcommit;
        }


        /// <summary>
        /// Inserts the version before the extension, so launcher.zip with 2.1 becomes
        /// launcher-2.1.zip. Every .zip in the name is replaced, and a name without .zip comes back
        /// unchanged.
        /// </summary>
        private string ArchiveVersionName(string name, string version)
        {
            return name.Replace(".zip", "-" + version + ".zip");
        }

        /// <summary>
        /// Always returns true.
        /// </summary>
        static public bool IsEQU8Enabled()
        {
            return true;
        }

        /// <summary>
        /// The launcher serves the .Out pipe and the daemon serves the .In pipe, with one instance
        /// each, in message mode so that every read ends at a message boundary. The access rules
        /// let the Users group read and write, so the non-elevated launcher can connect to the
        /// elevated daemon's pipe.
        /// </summary>
        public NamedPipeServerStream CreateServer(ProcessType processType)
        {
            PipeSecurity ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));

            var pipeServer = new NamedPipeServerStream(
                processType == ProcessType.Launcher ? "WELLELIN.Updater.Out" : "WELLELIN.Updater.In",
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Message,
                PipeOptions.Asynchronous,
                4096,   // Default out buffer size
                4096,   // Default in buffer size
                ps
            );
            // ReadMessageBytes relies on message-mode reads through IsMessageComplete.
            pipeServer.ReadMode = PipeTransmissionMode.Message;

            return pipeServer;
        }

        /// <summary>
        /// Connects to the other role's pipe: the launcher writes to .In, which the daemon serves,
        /// and the daemon writes to .Out, which the launcher serves.
        /// </summary>
        public NamedPipeClientStream CreateClient(VersionManager.ProcessType processType)
        {
            string pipeName = processType == ProcessType.Launcher ? "WELLELIN.Updater.In" : "WELLELIN.Updater.Out";
            var pipeClient = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.None,
                TokenImpersonationLevel.None
            );

            return pipeClient;
        }

        /// <summary>
        /// Returns false only when the user refuses elevation; other start failures throw. The read
        /// server is created once and kept after InstallKill, so a later call reuses it for the
        /// next daemon.
        /// </summary>
        public async Task<bool> StartUpdater(CancellationToken cancellationToken)
        {
            Logging.WriteLine("Starting updater process");

            if (_updaterPipeRead == null)
            {
                // Create read channel listener
                _updaterPipeRead = CreateServer(ProcessType.Launcher);
                // The callback re-arms itself after every message, so this single call keeps the
                // server listening.
                _updaterPipeRead.BeginWaitForConnection(WaitForConnectionCallBack, null);
            }

            // Start elevated process
            var args = new List<string>();
            args.Add("--daemon");

            // Clone existing arguments for consistency in binary loading flags like "--binary-hotswap-unsafe"
            // The first one is this program's path, which is not an argument.
            args.AddRange(Environment.GetCommandLineArgs().Skip(1));

            // The runas verb asks the user for elevation. ProcessStartInfo applies Verb only
            // through the shell, so UseShellExecute must be true.
            var startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Arguments = Processes.JoinArguments(args),
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                _updaterProcess = Process.Start(startInfo);
            } catch (Win32Exception e)
            {
                // The code treats native error 1223 as the user declining the prompt; any other
                // error is rethrown.
                if(e.NativeErrorCode == 1223)
                {
                    Logging.WriteLine($"User declined to start elevated process {e}");
                    return false;
                } 
                throw e;
            }

            Logging.WriteLine("Started updater process on named pipes");

            // Hang the launcher UI until the admin process is connected
            Logging.WriteLine("Waiting for updater process to be ready");
            // Waits for the daemon's Ready message. Each poll drains the whole inbox, so other
            // messages that arrive meanwhile are dropped. Cancelling the token makes Task.Delay
            // throw out of this loop.
            while (true)
            {
                var messages = PollMessages();
                if (messages[UpdateMessageType.Ready].Any())
                {
                    Logging.WriteLine("Launcher received Ready message, starting update");
                    break;
                }
                await Task.Delay(100, cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Reads one whole pipe message in 1024-byte chunks until IsMessageComplete, so a message
        /// longer than the buffer is still read in full.
        /// </summary>
        byte[] ReadMessageBytes()
        {
            byte[] buffer = new byte[1024];
            using (var ms = new MemoryStream())
            {
                do
                {
                    int bytesRead = _updaterPipeRead.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, bytesRead);
                }
                while (!_updaterPipeRead.IsMessageComplete);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes with Encoding.Default, so the writer must use the same encoding.
        /// </summary>
        public string ReadMessageString()
        {
            var data = ReadMessageBytes();

            return System.Text.Encoding.Default.GetString(data);
        }

        /// <summary>
        /// Deserializes one object straight from the read pipe. The binder depends on the role: the
        /// daemon accepts only types from this assembly, and the other roles use the status and
        /// error binder.
        /// </summary>
        public object ReadMessageObject()
        {
            var bf = new BinaryFormatter();
            if (_processType == ProcessType.Updater)
            {
                // The elevated process only accepts this program's own message types
                bf.Binder = new OwnTypesBinder();
            }
            else
            {
                // The other side reads status and error messages, with their primitive fields, as the window does
                bf.Binder = new AsynProcessInterface.UpdateMessageBinder();
            }
            return bf.Deserialize(_updaterPipeRead);
        }

        /// <summary>
        /// Allows a type only when its assembly has this assembly's simple name and the type is
        /// found in it. Any other name or an unknown type throws SerializationException, which
        /// WaitForConnectionCallBack logs and drops.
        /// </summary>
        private sealed class OwnTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                var ownAssembly = typeof(VersionManager).Assembly;
                if (new AssemblyName(assemblyName).Name == ownAssembly.GetName().Name)
                {
                    var type = ownAssembly.GetType(typeName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                throw new SerializationException($"Type {typeName} is not allowed");
            }
        }

        /// <summary>
        /// Opens a new connection for every message, because the server reads one message per
        /// connection and then disconnects. The pipe is disposed when the using block ends.
        /// </summary>
        public void SendMessageObject(object message)
        {
            var bf = new BinaryFormatter();
            using (_updaterPipeWrite = CreateClient(_processType))
            {
                // Throws a TimeoutException when the other process is gone, instead of waiting forever.
                _updaterPipeWrite.Connect(5000);
                bf.Serialize(_updaterPipeWrite, message);
            }
        }

        /// <summary>
        /// Gets called when the client connects to the server
        /// </summary>
        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            // Runs on a thread-pool thread. If anything before the re-arm fails, such as ending
            // the wait on a closed pipe, the outer catch logs it and the server stops listening.
            try
            {
                _updaterPipeRead.EndWaitForConnection(result);

                UpdateMessage updateMessage = null;
                try
                {
                    updateMessage = ReadMessageObject() as UpdateMessage;
                }
                catch(Exception e)
                {
                    // short-circuit the exception since we're on a non-critical path
                    Logging.WriteLine($"ReadMessageObject Exception:\n{e}");
                }
                // Objects that are not an UpdateMessage become null through the as cast and are
                // dropped.
                if (updateMessage != null)
                {
                    _messagesInbox.Enqueue(updateMessage);
                }

                // Disconnecting frees the single server instance, so the next writer can connect
                // once the wait is re-armed.
                _updaterPipeRead.Disconnect();
                _updaterPipeRead.BeginWaitForConnection(WaitForConnectionCallBack, null);

            }
            catch (Exception e)
            {
                // short-circuit the exception since we're on a non-critical path
                Logging.WriteLine($"WaitForConnectionCallBack Exception:\n{e}");
            }
        }

        /// <summary>
        /// Drains the inbox and groups the payloads by message type. Every expected type gets a
        /// key, even with an empty list, so callers index without checks. A message of a type this
        /// role does not expect makes the indexer throw KeyNotFoundException.
        /// </summary>
        public Dictionary<UpdateMessageType, List<object>> PollMessages()
        {
            Dictionary<UpdateMessageType, List<object>> messages = new Dictionary<UpdateMessageType, List<object>>();

            UpdateMessageType[] expectedMessages = null;

            if (_processType == ProcessType.Launcher)
            {
                // The Launcher role receives progress from the daemon; every other role,
                // Standalone included, takes the command set.
                expectedMessages = new UpdateMessageType[]
                {
                    UpdateMessageType.Ready,
                    UpdateMessageType.Status,
                    UpdateMessageType.Error,
                    UpdateMessageType.Done,
                };

            }
            else
            {
                expectedMessages = new UpdateMessageType[]
                {
                    UpdateMessageType.Start,
                    UpdateMessageType.Cancel,
                    UpdateMessageType.Kill,
                };
            }
            foreach (var expectedMessage in expectedMessages)
            {
                messages[expectedMessage] = new List<object>();
            }

            while (_messagesInbox.TryDequeue(out var updateMessage))
            {
                messages[updateMessage.Type].Add(updateMessage.Message);
            }

            return messages;
        }

        /// <summary>
        /// Sends every queued message, each over its own connection. A send that times out throws
        /// out of this method and leaves the remaining messages queued.
        /// </summary>
        public void SendMessages()
        {
            while (_messagesOutbox.TryDequeue(out var message))
            {
                SendMessageObject(message);
            }
        }

        /// <summary>
        /// Queues the message for the next SendMessages call; the concurrent queue lets step
        /// continuations on other threads call this.
        /// </summary>
        public void PostMessage<T>(UpdateMessageType messageType, T message)
        {
            _messagesOutbox.Enqueue(new UpdateMessage { Message = message, Type = messageType });
        }

        /// <summary>
        /// Sends at once on the calling thread, bypassing the outbox, and throws TimeoutException
        /// after 5 seconds when nobody is listening.
        /// </summary>
        public void SendMessage<T>(UpdateMessageType messageType, T message)
        {
            SendMessageObject(new UpdateMessage { Message = message, Type = messageType });
        }

        /// <summary>
        /// Polls every 100 ms and returns at the first Done message, true when its return code is
        /// 0. On cancellation it sends one Cancel to the daemon; the Task.Delay that follows throws
        /// at once on the cancelled token and ends the method.
        /// </summary>
        public async Task<bool> RunInstallStep(UpdateStep step, CancellationToken cancellationToken)
        {
            Logging.WriteLine($"Listening to Daemon update step {step} progress on thread {Thread.CurrentThread.ManagedThreadId}");

            while (true)
            {
                var messages = PollMessages();

                // Within one poll, status comes first, then errors, then Done, so a final status
                // or error that arrived together with Done is handled before the method returns.
                foreach (var requestedMessage in messages[UpdateMessageType.Status])
                {
                    Launcher.OnUpdateStatus((UpdateStatusMessage)requestedMessage);
                }

                // Errors
                foreach (UpdateErrorMessage errorMessage in messages[UpdateMessageType.Error])
                {
                    if (errorMessage.Exception != null)
                    {
                        // Rethrowing the daemon's exception in this process lets DoUpdateStep
                        // report it like a local failure.
                        throw errorMessage.Exception;
                    }
                    else if (errorMessage.ErrorMessage != null)
                    {
                        Launcher.OnUpdateError(errorMessage.ErrorMessage);
                    }
                }

                // Done
                foreach (UpdateDoneMessage doneMessage in messages[UpdateMessageType.Done])
                {
                    Logging.WriteLine($"Update step completed {doneMessage.UpdateStep} with return code {doneMessage.ReturnCode}");
                    // The step named in the Done message is only logged, not compared with the
                    // requested step.
                    return doneMessage.ReturnCode == 0; // 0 = Success
                }

                // Cancel
                if (cancellationToken.IsCancellationRequested)
                {
                    Logging.WriteLine($"Aborting update step {step} on Daemon");
                    var cancelMessage = new UpdateCancelMessage();
                    SendMessage(UpdateMessageType.Cancel, cancelMessage);
                }

                await Task.Delay(100, cancellationToken);            
            }
        }

        /// <summary>
        /// Starts the daemon only if none is running, then sends Start and waits for Done. Returns
        /// false when the user declined elevation.
        /// </summary>
        public async Task<bool> InstallStep(UpdateStep step, CancellationToken cancellationToken)
        {
            if (_updaterProcess == null)
            {
                var started = await StartUpdater(cancellationToken);
                if (!started)
                {
                    return false;
                }
            }

            Logging.WriteLine($"Starting update step {step} on Daemon process");

            // Start Task
            var startMessage = new UpdateStartMessage { UpdateStep = step };
            SendMessage(UpdateMessageType.Start, startMessage);

            // Listen Status
            return await RunInstallStep(step, cancellationToken);
        }

        /// <summary>
        /// InstallKill waits for the daemon to exit before App.Restart runs.
        /// </summary>
        public async Task Restart(string[] args, CancellationToken cancellationToken)
        {
            await InstallKill(cancellationToken);

            App.Restart(args);
        }

        /// <summary>
        /// Sends Kill, which ends the daemon's loop, then waits for the process to exit. A Kill
        /// that times out is only logged and the wait still follows.
        /// </summary>
        public async Task<UpdateFlow> InstallKill(CancellationToken cancellationToken)
        {
            if (_updaterProcess == null)
            {
                return UpdateFlow.Pursue;
            }

            var killMessage = new UpdateKillMessage();
            try
            {
                SendMessage(UpdateMessageType.Kill, killMessage);
            }
            catch (TimeoutException e)
            {
                Logging.WriteLine($"Updater process did not take the Kill message: {e}");
            }

            await WaitForExitAsync(_updaterProcess, cancellationToken);
            // The next step that needs rights starts a new elevated process.
            _updaterProcess = null;

            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Turns every outcome of one step into an UpdateFlow and reports each failure once. An
        /// Error result gets the could-not-update message, a BusinessException its own message, a
        /// RemoteException the server-unreachable message, and any other exception the
        /// could-not-update message. The specific catches must stay before the general one. A null
        /// step function throws inside the try and ends as Error.
        /// </summary>
        public async Task<UpdateFlow> DoUpdateStep(UpdateStep step, Func<CancellationToken, Task<UpdateFlow>> updateStepFunc, CancellationToken cancellationToken)
        {
            Func<string> getError = () =>
            {
                return $"{Localization.MESSAGE_COULD_NOT_UPDATE}: {Languages.LocalizeUpdateStepComponent(step)}";
            };

            try
            {
                var result = await updateStepFunc(cancellationToken);
                if (result == UpdateFlow.Error)
                {
                    _onError(getError());
                }
                return result;
            }
            catch (BusinessException e)
            {
                _onException(e, e.Message);
                return UpdateFlow.Error;
            }
            catch (RemoteException e)
            {
                _onException(e, Localization.ERROR_REACH_SERVER);
                return UpdateFlow.Error;
            }
            catch (Exception e)
            {
                _onException(e, getError());
                return UpdateFlow.Error;
            }
        }

        /// <summary>
        /// Gives the download size for the launcher or game step, using the patch URL when a patch
        /// applies; other steps return null.
        /// </summary>
        public async Task<Update> GetPendingUpdate(UpdateStep step, CancellationToken cancellationToken)
        {
            if (step == UpdateStep.UpdateLauncher)
            {
                var versions = _versionsLauncher;
                return new Update
                {
                    Step = step,
                    Size = (ulong)await _updater.GetArchiveSizeAsync(versions.LauncherUrl)
                };
            }
            else if (step == UpdateStep.UpdateGame)
            {
                var version = GetGameVersionObject();
                return new Update
                {
                    Step = step,
                    Size = (ulong)await _updater.GetArchiveSizeAsync(version.Url)
                };
            }

            return null;
        }

        /// <summary>
        /// Returns the first step that needs work in the enum's value order, so that order sets the
        /// priority, or Ready when none does.
        /// </summary>
        public UpdateStep CheckNeedUpdateStep()
        {
            // Reconstruct all possibles update steps
            var values = Enum.GetValues(typeof(UpdateStep));
            foreach (var value in values)
            {
                var updateStep = (UpdateStep)value;
                if (NeedUpdate(updateStep))
                {
                    return updateStep;
                }
            }

            return UpdateStep.Ready;
        }

        /// <summary>
        /// Steps without a check here, Ready included, never need an update.
        /// </summary>
        public bool NeedUpdate(UpdateStep step)
        {
            if (step == UpdateStep.UpdateDotNet)
            {
                return !IsDotNetUpToDate();
            }
            else if (step == UpdateStep.UpdateVCRedist)
            {
                return !IsVCRedistUpToDate();
            }
            else if (step == UpdateStep.UpdateLauncher)
            {
                return !IsLauncherUpToDate();
            }
            else if (step == UpdateStep.UpdateGame)
            {
                return !IsGameUpToDate();
            }

            return false;
        }

        /// <summary>
        /// _updateStep keeps the step while it runs and after Wait or Error. After the game step
        /// the daemon is stopped unless Consts.SingleProcess is set, and a successful game step
        /// returns Done instead of Pursue.
        /// </summary>
        public async Task<UpdateFlow> DoUpdate(UpdateStep step, CancellationToken cancellationToken)
        {
            Logging.WriteLine($"Starting update step {step} on Launcher process");

            _updateStep = step;

            Func<CancellationToken, Task<UpdateFlow>> updateStepFunc = null;

            if (step == UpdateStep.UpdateDotNet)
            {
                updateStepFunc = async (ct) =>
                {
                    return await UpdateDotNetAsync(ct);
                };
            }
            else if (step == UpdateStep.UpdateVCRedist)
            {
                updateStepFunc = async (ct) =>
                {
                    return await UpdateVCRedistAsync(ct);
                };
            }
            else if (step == UpdateStep.UpdateLauncher)
            {
                updateStepFunc = async (ct) =>
                {
                    return await UpdateLauncherAsync(ct);
                };
            }
            else if (step == UpdateStep.UpdateGame)
            {
                updateStepFunc = async (ct) =>
                {
                    return await UpdateGameAsync(ct);
                };
            }
            else
            {
                // Steps without a handler are logged and skipped with Pursue.
                Logging.WriteLine($"WHAT {step}");
                return UpdateFlow.Pursue;
            }

            var result = await DoUpdateStep(step, updateStepFunc, cancellationToken);

            if (result == UpdateFlow.Pursue)
            {
                _updateStep = UpdateStep.Ready;
            }

            if (step == UpdateStep.UpdateGame)
            {
                if (!Consts.SingleProcess)
                {
                    await InstallKill(cancellationToken);
                }

                if (result == UpdateFlow.Pursue)
                {
                    return UpdateFlow.Done;
                }
            }

            return result;
        }


        /// <summary>
        /// Runs the SDK update synchronously with a token that is never cancelled and discards the
        /// result.
        /// </summary>
        public void RunUpdateEQU8()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            UpdateEQU8(cancellationToken);
        }

        /// <summary>
        /// Fetches the versions, then keeps running the first needed step, blocking on each with
        /// Wait, until none is left. For example, if the VC redistributable step is still needed
        /// after it ran, the loop stops instead of repeating it.
        /// </summary>
        public void RunStandalone()
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = cancellationTokenSource.Token;

            GetRemoteVersionsAsync().Wait();

            // A step that is still needed after its run is not run again.
            var lastStep = UpdateStep.Ready;
            while (true)
            {
                var updateStep = CheckNeedUpdateStep();
                if (updateStep == UpdateStep.Ready)
                {
                    break;
                }
                if (updateStep == lastStep)
                {
                    Logging.WriteLine($"Update step {updateStep} is still needed after its run, stopping");
                    break;
                }
                lastStep = updateStep;
                DoUpdate(updateStep, cancellationToken).Wait();
            }

            Logging.WriteLine("Standalone Updater done updating");
        }

        /// <summary>
        /// The dynamic cast dispatches on the payload's runtime type to the matching
        /// HandleMessageType overload for Start, Cancel or Kill; a payload with no matching
        /// overload throws a runtime binder exception.
        /// </summary>
        public void HandleMessage(UpdateMessage message)
        {
            HandleMessageType((dynamic)message.Message);
        }

        /// <summary>
        /// Starts the requested admin step without awaiting it and replaces _updateStepToken, so a
        /// later Cancel reaches this step. The continuation queues Done with code 1 for Error and 0
        /// for anything else, so a Wait from the .NET or launcher admin methods counts as success.
        /// DoUpdateStep catches every exception, so task.Result does not throw, and an unknown step
        /// ends as Error.
        /// </summary>
        private void HandleMessageType(UpdateStartMessage message)
        {
            _updateStepToken = new CancellationTokenSource();
            var cancellationToken = _updateStepToken.Token;

            Logging.WriteLine($"Daemon received Start message, starting update step {message.UpdateStep}");

            Func<CancellationToken, Task<UpdateFlow>> updateStepFunc = null;

            if (message.UpdateStep == UpdateStep.UpdateDotNet)
            {
                updateStepFunc = UpdateDotNetAdminAsync;
            }
            else if (message.UpdateStep == UpdateStep.UpdateVCRedist)
            {
                updateStepFunc = UpdateVCRedistAdminAsync;
            }
            else if (message.UpdateStep == UpdateStep.UpdateLauncher)
            {
                updateStepFunc = UpdateLauncherAdminAsync;
            }
            else if (message.UpdateStep == UpdateStep.UpdateGame)
            {
                updateStepFunc = UpdateGameAdminAsync;
            }

            DoUpdateStep(message.UpdateStep, updateStepFunc, cancellationToken).ContinueWith(task =>
            {
                int returnCode = task.Result != UpdateFlow.Error ? 0 : 1;
                Logging.WriteLine($"Daemon completed update step {message.UpdateStep} with return code {returnCode}");

                var doneMessage = new UpdateDoneMessage { UpdateStep = message.UpdateStep, ReturnCode = returnCode };
                PostMessage(UpdateMessageType.Done, doneMessage);
            });
        }

        private void HandleMessageType(UpdateCancelMessage message)
        {
            
        }

        private void HandleMessageType(UpdateKillMessage message)
        {
            
        }

        /// <summary>
        /// Main loop of the daemon: serve the .In pipe, route the callbacks to the outbox, announce
        /// Ready, fetch versions, then poll for commands and flush queued messages until Kill
        /// arrives or the parent process is gone.
        /// </summary>
        public void RunDaemon()
        {
            Processes.CreateMutex();

            Logging.WriteLine($"Daemon connecting to anonymous pipes");

            // Initialise update status to inform parent process displays
            Languages.ChangeLanguage(Settings.Default.Language);

            _updaterPipeRead = CreateServer(ProcessType.Updater);
            _updaterPipeRead.BeginWaitForConnection(WaitForConnectionCallBack, null);
            Logging.WriteLine($"Daemon connected to anonymous pipes");

            // From here on, progress and errors are only queued; they reach the launcher when the
            // loop calls SendMessages.
            _onStatus = (statusMessage) =>
            {
                PostMessage(UpdateMessageType.Status, statusMessage);
            };

            _onException = (exception, errorMessage) =>
            {
                Logging.WriteLine($"Update Exception:\n{exception}");
                PostMessage(UpdateMessageType.Error, new UpdateErrorMessage { ErrorMessage = errorMessage, Exception = exception });
            };

            _onError = (errorMessage) =>
            {
                Logging.WriteLine($"Update Error:\n{errorMessage}");
                PostMessage(UpdateMessageType.Error, new UpdateErrorMessage { ErrorMessage = errorMessage });
            };

            var readyMessage = new UpdateReadyMessage();
            // Sent directly because the loop that flushes the outbox has not started yet;
            // StartUpdater in the launcher waits for it. A Start that arrives before the version
            // fetch ends waits in the inbox.
            SendMessage(UpdateMessageType.Ready, readyMessage);

            _updateStepToken = new CancellationTokenSource();
            var cancellationToken = _updateStepToken.Token;

            // The step methods read the fetched versions, so this must finish before any Start is
            // handled.
            GetRemoteVersionsAsync().Wait();

            Logging.WriteLine($"Daemon listening to messages");

            while (true)
            {
                // Poll update step starts
                var messages = PollMessages();
                if (messages[UpdateMessageType.Start].Any())
                {
                    // Only the last Start in a poll runs; earlier ones from the same batch are
                    // dropped.
                    var startMessage = (UpdateStartMessage)messages[UpdateMessageType.Start].Last();
                    HandleMessageType(startMessage);
                }

                // Poll Cancel
                if (messages[UpdateMessageType.Cancel].Any())
                {
                    Logging.WriteLine($"Daemon received Cancel message, aborting current task");
                    // Cancels the token given to the running step, which sees it only where the
                    // step passes the token on.
                    _updateStepToken.Cancel();
                }

                // Poll Kill
                if (messages[UpdateMessageType.Kill].Any())
                {
                    Logging.WriteLine($"Daemon received Kill message, aborting process");
                    break;
                }

                // If the Launcher process is killed without sending a kill message, abort the system
                try
                {
                    // TryLockMutex succeeding is taken as the parent having closed, and an
                    // abandoned mutex as the parent having ended without releasing it.
                    if (Processes.TryLockMutex())
                    {
                        Logging.WriteLine($"Daemon parent process was closed, aborting process");
                        break;
                    }
                }
                catch (AbandonedMutexException)
                {
                    Logging.WriteLine($"Daemon parent process was killed, aborting process");
                    break;
                }

                // Send messages to Launcher
                SendMessages();
            }
        }
    }
}
