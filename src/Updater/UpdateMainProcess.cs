/*
 * Drives the update of .NET, the VC redistributable, the launcher and the game one UpdateStep at a
 * time, with Installer doing the version checks and the actual installs. In Standalone mode each
 * step calls Installer's admin methods in this process; otherwise InstallStep starts an elevated
 * copy of the executable with "--daemon" and drives it through AsynProcessInterface messages: it
 * waits for Ready, sends Start, relays Status and Error until Done, and sends Cancel or Kill.
 * DoUpdate is the entry point for one step: it picks the step method, lets DoUpdateStep turn
 * failures into the error callbacks, and records the current step in _updateStep. Several steps
 * read remote versions through Installer.GetRemoteVersions, which RunStandalone fetches with
 * GetRemoteVersionsAsync before checking any step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using SharpRaven;
using System.Net.Http;
using System.Resources;
using System.Windows;
using System.ComponentModel;

namespace WELLELIN.Updater
{
    public class UpdateMainProcess
    {
        /// <summary>
        /// Launcher and Updater hand elevated steps to a daemon process; only Standalone runs them
        /// in this process and swaps the callbacks for console logging.
        /// </summary>
        public enum ProcessType
        {
            Launcher,
            Updater,
            Standalone
        }

        ServerInterface _serverInterface;
        Downloader _downloader;
        /// <summary>
        /// Step in progress. DoUpdate sets it and resets it to Ready only when the step returns
        /// Pursue, so Ready() stays false after a step that returned Error or Wait.
        /// </summary>
        UpdateStep _updateStep = UpdateStep.Ready;
        ProcessType _processType;

        Action<UpdateStatusMessage> _onStatus;
        Action<Exception, string> _onException;
        Action<string> _onError;

        /// <summary>
        /// Elevated daemon process. It is null until StartUpdater succeeds and again after
        /// InstallKill, and InstallStep uses that to decide whether to start a new one.
        /// </summary>
        Process _updaterProcess;
        AsynProcessInterface _updateProcessInterface;

        // for calling non static methods not initialized
        Installer _updateSteps;

        /// <summary>
        /// Last percentage written by the Standalone progress logger; it starts at -1 so the first
        /// 0% report is logged.
        /// </summary>
        int _lastLoggedPercent = -1;

        public UpdateMainProcess(ProcessType processType,
            Action<UpdateStatusMessage> onStatus = null, Action<Exception, string> onException = null, Action<string> onError = null)
        {
            _processType = processType;
            _serverInterface = new ServerInterface();
            _downloader = new Downloader(_serverInterface);
            _updateProcessInterface = new AsynProcessInterface(true);

            _onStatus = onStatus;
            _onException = onException;
            _onError = onError;

            // In Standalone mode the callbacks passed in are ignored and replaced by these logging
            // lambdas, which are also the ones handed to Installer below.
            if (processType == ProcessType.Standalone)
            {
                _onStatus = onStatus = statusMessage =>
                {
                    int percent = 0;

                    if (statusMessage.ProgressDownload != null)
                    {
                        percent = (int)statusMessage.ProgressDownload.Percent;
                    }
                    else if (statusMessage.ProgressPercent.HasValue)
                    {
                        percent = statusMessage.ProgressPercent.Value;
                    }

                    // Log progress every 10% to avoid spamming the console
                    if (percent != _lastLoggedPercent && percent % 10 == 0)
                    {
                        string localizedStatus = Languages.LocalizeUpdateStatus(statusMessage.Status);
                        string localizedComponent = Languages.LocalizeUpdateComponent(statusMessage.Component);
                        Logging.WriteLine($"Update Progress: {localizedStatus} {localizedComponent} - {percent}%");
                        _lastLoggedPercent = percent;
                    }
                    return;
                };

                _onException = onException = (exception, errorMessage) =>
                {
                    Logging.WriteLine($"Update Exception:\n{exception}");
                    return;
                };

                _onError = onError = errorMessage =>
                {
                    Logging.WriteLine($"Update Error:\n{errorMessage}");
                    return;
                };
            }

            // Installer is created after the Standalone substitution, so it reports through the
            // same callbacks stored in the fields.
            _updateSteps = new Installer(_serverInterface, _downloader, _onStatus, _onException, _onError);
        }

        public ServerInterface GetServerInterface()
        {
            return _serverInterface;
        }

        public async Task<ApiServerStatus> GetServerStatusAsync()
        {
            return await _serverInterface.GetServerStatusAsync();
        }

        public bool Ready()
        {
            return _updateStep == UpdateStep.Ready;
        }

        /// <summary>
        /// Returns Pursue without doing anything when .NET is current or the remote versions give
        /// no installer URL. Otherwise it installs, restarts the application on success and returns
        /// Wait, or returns Error.
        /// </summary>
        public async Task<UpdateFlow> UpdateDotNetAsync(CancellationToken cancellationToken)
        {
            if (IsDotNetUpToDate())
            {
                Logging.WriteLine(".NET is up to date (version >4.8)");
                return UpdateFlow.Pursue;
            }

            if (string.IsNullOrEmpty(_updateSteps.GetRemoteVersions().versionsLauncher.DotNetInstallerUrl))
            {
                Logging.WriteLine("No .NET installer url in API .json, cannot do update");
                return UpdateFlow.Pursue;
            }

            bool success;
            if (_processType == ProcessType.Standalone)
            {
                var ret = await _updateSteps.UpdateDotNetAdminAsync(cancellationToken);
                // Here the Standalone admin install counts as success only when it returns Wait,
                // as in the launcher step; the VC redistributable and game steps count Pursue as
                // success.
                success = ret == UpdateFlow.Wait;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateDotNet, cancellationToken);
            }

            // .NET installer doesn't automatically restart the launcher, so we have to do it manually
            if (success)
            {
                // Restart closes any daemon first and then restarts the app with no arguments.
                await Restart(null, cancellationToken);
            }

            return success ? UpdateFlow.Wait : UpdateFlow.Error;
        }

        public async Task<UpdateFlow> UpdateVCRedistAsync(CancellationToken cancellationToken)
        {
            if (IsVCRedistUpToDate())
            {
                Logging.WriteLine("VC Redist is up to date (version >2019)");
                return UpdateFlow.Pursue;
            }

            if (string.IsNullOrEmpty(_updateSteps.GetRemoteVersions().versionsLauncher.VCRedistInstallerUrl))
            {
                Logging.WriteLine("No VC Redist installer url in API .json, cannot do update");
                return UpdateFlow.Pursue;
            }

            bool success;
            if (_processType == ProcessType.Standalone)
            {
                var ret = await _updateSteps.UpdateVCRedistAdminAsync(cancellationToken);
                // Success here is Pursue and no restart follows, so the caller goes on to the next
                // step.
                success = ret == UpdateFlow.Pursue;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateVCRedist, cancellationToken);
            }

            return success ? UpdateFlow.Pursue : UpdateFlow.Error;
        }

        public async Task InstallWebview2Async(CancellationToken cancellationToken)
        {
            // no 'await' to wait because we restart the app right away
            _updateSteps.InstallWebview2Async(cancellationToken).Wait();
            // Restart runs only after the blocking install wait above has returned.
            await Restart(null, cancellationToken);
        }

        public async Task<UpdateFlow> UpdateLauncherAsync(CancellationToken cancellationToken)
        {
            if (IsLauncherUpToDate())
            {
                Logging.WriteLine($"Launcher is up to date (version {Embed.LauncherVersion} hashcommit {Embed.LauncherHashcommit})");
                return UpdateFlow.Pursue;
            }

            bool success;
            if (_processType == ProcessType.Standalone)
            {
                var ret = await _updateSteps.UpdateLauncherAdminAsync(cancellationToken);
                success = ret == UpdateFlow.Wait;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateLauncher, cancellationToken);
            }

            if (success)
            {
                // The launcher restarts with "--upgrade" only after a successful install; a failed
                // install returns Error without a restart.
                await Restart(new string[] { "--upgrade" }, cancellationToken);
                return UpdateFlow.Wait;
            }
            return UpdateFlow.Error;
        }

        public async Task<UpdateFlow> UpdateGameAsync(CancellationToken cancellationToken)
        {
            // The game step returns Error while the launcher is outdated, before the game version
            // is checked at all.
            if (!IsLauncherUpToDate())
            {
                Logging.WriteLine($"Cannot update Game if Launcher is not up to date (version {Embed.LauncherVersion})");
                return UpdateFlow.Error;
            }

            bool success;
            if (IsGameUpToDate())
            {
                ApiObjects remoteVersions = _updateSteps.GetRemoteVersions();
                Logging.WriteLine($"Game is up to date (version {remoteVersions.versionsGame.GameVersion} - {remoteVersions.versionsGame.GameHashcommit})");
                return UpdateFlow.Pursue;
            }

            if (_processType == ProcessType.Standalone)
            {
                var ret = await _updateSteps.UpdateGameAdminAsync(cancellationToken);
                success = ret == UpdateFlow.Pursue;
            }
            else
            {
                success = await InstallStep(UpdateStep.UpdateGame, cancellationToken);
            }

            return success ? UpdateFlow.Pursue : UpdateFlow.Error;
        }

        /// <summary>
        /// Starts the game binary without waiting for it. Arguments are joined with single spaces
        /// as given, so any quoting must already be in each entry.
        /// </summary>
        public void LaunchGame(List<String> arguments)
        {
            using (var gameProcess = new Process())
            {
                gameProcess.StartInfo.FileName = Consts.GameBinaryFilepath();
                gameProcess.StartInfo.Arguments = string.Join(" ", arguments);
                // Disposing the Process object at the end of the block releases only this handle;
                // the started game keeps running.
                gameProcess.Start();
            }
        }

        bool IsDotNetUpToDate()
        {
            return _updateSteps.IsDotNetUpToDate();
        }

        bool IsVCRedistUpToDate()
        {
            return _updateSteps.IsVCRedistUpToDate();
        }

        public static bool IsWebview2Installed() {
            return Installer.IsWebview2Installed();
        }

        bool IsLauncherUpToDate()
        {
            return _updateSteps.IsLauncherUpToDate();
        }

        public bool IsGameUpToDate()
        {
            return _updateSteps.IsGameUpToDate();
        }

        /// <summary>
        /// Starts an elevated copy of this executable as the daemon and waits for its Ready
        /// message. Returns false only when the user cancels the elevation prompt; other start
        /// failures are rethrown.
        /// </summary>
        public async Task<bool> StartUpdater(CancellationToken cancellationToken)
        {
            Logging.WriteLine("Starting updater process");

            // The pipe interface is started before the daemon exists, so the daemon can connect as
            // soon as it runs.
            _updateProcessInterface.Start();
            List<string> arguments = new List<string>();
            arguments.Add("--daemon");
            // GetCommandLineArgs includes the executable path as its first entry, which is left
            // out, so the elevated copy receives "--daemon", then this program's arguments, each
            // quoted.
            arguments.AddRange(Environment.GetCommandLineArgs().Skip(1));
            // UseShellExecute with the "runas" verb asks Windows for elevation; the started
            // program is the same executable as this one.
            ProcessStartInfo processStartInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
            {
                Arguments = Processes.JoinArguments(arguments),
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                _updaterProcess = Process.Start(processStartInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Handle the error if the user cancels the elevation prompt
                if (ex.NativeErrorCode == 1223)  // Error code when user cancels elevation
                {
                    Logging.WriteLine($"User declined to start elevated process {ex}");
                    return false;
                }
                else
                {
                    // Handle other Win32 exceptions
                    throw;
                }
            }

            Logging.WriteLine("Started updater process on named pipes");

            Logging.WriteLine("Waiting for updater process to be ready");
            // The wait has no time limit: it polls every 100 ms until Ready arrives, and
            // cancellation makes Task.Delay throw.
            while (true)
            {
                Dictionary<UpdateMessageType, List<Object>> results = _updateProcessInterface.PollMessages();
                if (results[UpdateMessageType.Ready].Any())
                {
                    Logging.WriteLine("Launcher received Ready message, starting update");
                    break;
                }
                await Task.Delay(100, cancellationToken);
            }

            return true;
        }

        /// <summary>
        /// Relays one daemon step every 100 ms until it reports Done. Status messages go to
        /// Launcher.OnUpdateStatus, error text goes to Launcher.OnUpdateError, and a carried
        /// exception is thrown here so DoUpdateStep's handlers receive it.
        /// </summary>
        public async Task<bool> RunInstallStep(UpdateStep step, CancellationToken cancellationToken)
        {
            Logging.WriteLine($"Listening to Daemon update step {step} progress on thread {Thread.CurrentThread.ManagedThreadId}");
            while (true)
            {
                // Check messages from updater process
                Dictionary<UpdateMessageType, List<Object>> results = _updateProcessInterface.PollMessages();

                // Handle status messages
                foreach (UpdateStatusMessage statusMessage in results[UpdateMessageType.Status])
                {
                    Launcher.OnUpdateStatus(statusMessage);
                }

                // Handle error messages
                foreach (UpdateErrorMessage errorMessage in results[UpdateMessageType.Error])
                {
                    if (errorMessage.Exception != null)
                    {
                        throw errorMessage.Exception;
                    }
                    else if (errorMessage.ErrorMessage != null)
                    {
                        Launcher.OnUpdateError(errorMessage.ErrorMessage);
                    }
                }

                // Handle done message
                foreach (UpdateDoneMessage doneMessage in results[UpdateMessageType.Done])
                {
                    Logging.WriteLine($"Update step completed {doneMessage.UpdateStep} with return code {doneMessage.ReturnCode}");
                    // The first Done message ends the step; a return code of 0 means success and
                    // any other code means failure.
                    return doneMessage.ReturnCode == 0;
                }

                // Check if the cancellation token has been cancelled
                if (cancellationToken.IsCancellationRequested)
                {
                    Logging.WriteLine($"Aborting update step {step} on Daemon");
                    var cancelMessage = new UpdateCancelMessage();
                    _updateProcessInterface.SendMessage<UpdateCancelMessage>(UpdateMessageType.Cancel, cancelMessage);
                }

                // Delay before the next poll
                await Task.Delay(100, cancellationToken);
            }
        }

        /// <summary>
        /// Sends Start for the step to the daemon and waits for its outcome through RunInstallStep.
        /// Returns false without sending anything when the daemon could not be started.
        /// </summary>
        public async Task<bool> InstallStep(UpdateStep step, CancellationToken cancellationToken)
        {
            // The elevated process is started on the first step that needs it, and is reused by
            // later steps until InstallKill closes it.
            if (_updaterProcess == null)
            {
                // Start the updater process if it's not already running
                if (!await StartUpdater(cancellationToken))
                {
                    return false;
                }
            }

            // Start the update process
            Logging.WriteLine($"Starting update step {step} on Daemon process");
            var startMessage = new UpdateStartMessage();
            startMessage.UpdateStep = step;
            _updateProcessInterface.SendMessage<UpdateStartMessage>(UpdateMessageType.Start, startMessage);

            return await RunInstallStep(step, cancellationToken);
        }

        /// <summary>
        /// The daemon is closed before the restart, so the restarted app cannot find it still
        /// holding the pipe.
        /// </summary>
        public async Task Restart(string[] args, CancellationToken cancellationToken)
        {
            await InstallKill(cancellationToken);
            App.Restart(args);
        }

        /// <summary>
        /// Asks the daemon to exit, waits for it, and clears the handle; it returns Pursue at once
        /// when no daemon was started.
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
                _updateProcessInterface.SendMessage<UpdateKillMessage>(UpdateMessageType.Kill, killMessage);
            }
            catch (TimeoutException e)
            {
                // A Kill message that times out is only logged; the wait for the process to exit
                // still follows.
                Logging.WriteLine($"Updater process did not take the Kill message: {e}");
            }

            // Cancellation of this wait throws and leaves _updaterProcess set.
            await Common.WaitForExitAsync(_updaterProcess, cancellationToken);
            // The next step that needs rights starts a new elevated process.
            _updaterProcess = null;

            return UpdateFlow.Pursue;
        }

        /// <summary>
        /// Runs one step method and returns its result. An Error result is reported through
        /// _onError, and any exception is reported through _onException and becomes Error.
        /// </summary>
        public async Task<UpdateFlow> DoUpdateStep(UpdateStep step, Func<CancellationToken, Task<UpdateFlow>> updateStepFunc, CancellationToken cancellationToken)
        {
            Func<string> getError = () => $"{Localization.MESSAGE_COULD_NOT_UPDATE}: {Languages.LocalizeUpdateStepComponent(step)}";
            try
            {
                // Assume that updateStepFunc is handling errors internally
                var ret = await updateStepFunc(cancellationToken);
                if (ret == UpdateFlow.Error)
                {
                    _onError(getError());
                }
                return ret;
            }
            catch (BusinessException e)
            {
                // A BusinessException is reported with its own message; a RemoteException gets the
                // unreachable-server message; anything else, including cancellation, gets the
                // generic message naming the step.
                _onException(e, e.Message);
            }
            catch (RemoteException e)
            {
                // should not stop advance by user
                _onException(e, Localization.ERROR_REACH_SERVER);
            }
            catch (Exception e)
            {
                _onException(e, getError());
            }
            return UpdateFlow.Error;
        }

        /// <summary>
        /// Builds the download size of a pending launcher or game update from its archive URL,
        /// using the remote versions already fetched; any other step gives null.
        /// </summary>
        public async Task<Update> GetPendingUpdate(UpdateStep step, CancellationToken cancellationToken)
        {
            ApiObjects remoteVersions = _updateSteps.GetRemoteVersions();
            if (step == UpdateStep.UpdateLauncher)
            {
                ApiLauncher versionsLauncher = remoteVersions.versionsLauncher;
                return new Update
                {
                    Step = step,
                    Size = (UInt64)(await _downloader.GetArchiveSizeAsync(versionsLauncher.LauncherUrl)),
                };
            }
            else if (step == UpdateStep.UpdateGame)
            {
                // The game archive URL comes from the version object built out of the remote game
                // versions.
                GameVersion gameVersion = Common.GetGameVersionObject(remoteVersions.versionsGame);
                return new Update
                {
                    Step = step,
                    Size = (UInt64)(await _downloader.GetArchiveSizeAsync(gameVersion.Url)),
                };
            }
            return null;
        }

        /// <summary>
        /// Returns the first step whose NeedUpdate is true, trying steps in the order
        /// Enum.GetValues gives, which is sorted by value; Ready when none is needed.
        /// </summary>
        public UpdateStep CheckNeedUpdateStep()
        {
            foreach (UpdateStep step in Enum.GetValues(typeof(UpdateStep)))
            {
                if (NeedUpdate(step))
                {
                    return step;
                }
            }
            return UpdateStep.Ready;
        }

        /// <summary>
        /// Ready and any step not listed here never need an update.
        /// </summary>
        public bool NeedUpdate(UpdateStep step)
        {
            if (step == UpdateStep.UpdateDotNet)
            {
                return !IsDotNetUpToDate();
            }
            if (step == UpdateStep.UpdateVCRedist)
            {
                return !IsVCRedistUpToDate();
            }
            if (step == UpdateStep.UpdateLauncher)
            {
                return !IsLauncherUpToDate();
            }
            if (step == UpdateStep.UpdateGame)
            {
                return !IsGameUpToDate();
            }
            return false;
        }

        /// <summary>
        /// Runs one step and updates _updateStep. For the game step it also closes the daemon when
        /// the program is not in single-process mode, and turns a Pursue result into Done.
        /// </summary>
        public async Task<UpdateFlow> DoUpdate(UpdateStep step, CancellationToken cancellationToken)
        {
            Logging.WriteLine($"Starting update step {step} on Launcher process");
            // Set before running, so Ready() is false while the step is in progress.
            _updateStep = step;

            Func<CancellationToken, Task<UpdateFlow>> updateStepFunc = null;
            if (step == UpdateStep.UpdateDotNet)
            {
                updateStepFunc = async ct => await UpdateDotNetAsync(ct);
            }
            if (step == UpdateStep.UpdateVCRedist)
            {
                updateStepFunc = async ct => await UpdateVCRedistAsync(ct);
            }
            if (step == UpdateStep.UpdateLauncher)
            {
                updateStepFunc = async ct => await UpdateLauncherAsync(ct);
            }

            if (step == UpdateStep.UpdateGame)
            {
                updateStepFunc = async ct => await UpdateGameAsync(ct);
            }

            if (updateStepFunc == null)
            {
                // should never happen
                Logging.WriteLine($"WHAT {step}");
                return UpdateFlow.Pursue;
            }

            UpdateFlow result = await DoUpdateStep(step, updateStepFunc, cancellationToken);

            if (result == UpdateFlow.Pursue)
            {
                _updateStep = UpdateStep.Ready;
            }

            if (step == UpdateStep.UpdateGame)
            {
                // After the game step the daemon is closed whatever the result, so a later
                // elevated step starts a new one.
                if (Consts.SingleProcess == false)
                {
                    await InstallKill(cancellationToken);
                }
                if (result == UpdateFlow.Pursue)
                {
                    // Done marks the end of the chain, since the game is the last step DoUpdate
                    // handles.
                    return UpdateFlow.Done;
                }
            }
            return result;
        }

        public async Task GetRemoteVersionsAsync()
        {
            await _updateSteps.FetchRemoteVersions();
        }

        /// <summary>
        /// Updates everything in this process with blocking waits: it fetches remote versions, then
        /// runs each needed step in turn until every check passes.
        /// </summary>
        public void RunStandalone()
        {
            var tokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = tokenSource.Token;

            GetRemoteVersionsAsync().Wait();
            // A step that is still needed after its run is not run again: the loop ends when
            // every check passes or when that happens.
            UpdateStep lastStep = UpdateStep.Ready;
            while (true) {
                UpdateStep step = CheckNeedUpdateStep();
                if (step == UpdateStep.Ready)
                {
                    break;
                }
                if (step == lastStep)
                {
                    Logging.WriteLine($"Update step {step} is still needed after its run, stopping");
                    break;
                }
                lastStep = step;
                
                // The step result is not read; the next CheckNeedUpdateStep decides what runs, and
                // failures have already been logged by the Standalone callbacks.
                DoUpdate(step, cancellationToken).Wait();
            }
            Logging.WriteLine("Standalone Updater done updating");
        }
    }
}
