/*
 * Runs the update daemon, a child process that links to its parent over anonymous pipes. It builds
 * an Installer whose callbacks post status and error messages back, then polls for Start, Cancel
 * and Kill messages in a loop. Each Start maps its step to one Installer method and runs it
 * through DoUpdateStep, and a continuation posts a Done message with the return code. The loop
 * also stops when the parent's mutex can be taken or is abandoned, and it flushes outgoing
 * messages on every pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Http;
using Newtonsoft.Json;

using WELLELIN;


namespace WELLELIN.Updater
{
    public class UpdateSubProcess
    {
        private ServerInterface _serverInterface;
        private Downloader _downloader;
        private Action<UpdateStatusMessage> _onStatus;
        private Action<Exception, string> _onException;
        private Action<string> _onError;

        private AsynProcessInterface _mainProcessInterface;
        /// <summary>
        /// Replaced on each Start message, so a Cancel only affects the most recently started step.
        /// </summary>
        private CancellationTokenSource _updateStepToken;
        private Installer _updateSteps;

        public UpdateSubProcess()
        {
            this._serverInterface = new ServerInterface();
            this._downloader = new Downloader(this._serverInterface);
            this._mainProcessInterface = new AsynProcessInterface(false);
        }

        /// <summary>
        /// Converts every outcome of one step into an UpdateFlow. A BusinessException reports its
        /// own message and a RemoteException reports the server-unreachable text. Any other
        /// exception, or an Error result, reports the generic could-not-update text naming the
        /// step.
        /// </summary>
        public async Task<UpdateFlow> DoUpdateStep(UpdateStep step, Func<CancellationToken, Task<UpdateFlow>> updateStepFunc, CancellationToken cancellationToken)
        {
            // Built as a delegate so the localized text is only assembled when an error is
            // reported.
            Func<string> getError = () => Localization.MESSAGE_COULD_NOT_UPDATE + ": " + Languages.LocalizeUpdateStepComponent(step);

            try
            {
                UpdateFlow flow = await updateStepFunc(cancellationToken);
                if (flow == UpdateFlow.Error)
                {
                    this._onError(getError());
                }

                return flow;
            } catch(BusinessException e)
            {
                this._onException(e, e.Message);
                return UpdateFlow.Error;
            } catch(RemoteException e)
            {
                this._onException(e, Localization.ERROR_REACH_SERVER);
                return UpdateFlow.Error; 
            } catch (Exception e)
            {
                this._onException(e, getError());
                return UpdateFlow.Error;
            }
        }

        /// <summary>
        /// Must be called once per daemon process, since it blocks in the polling loop until Kill
        /// or until the parent's exit is detected.
        /// </summary>
        public void RunDaemon()
        {
            Processes.CreateMutex();

            Logging.WriteLine("Daemon connecting to anonymous pipes");
            Languages.ChangeLanguage(Properties.Settings.Default.Language);
            this._mainProcessInterface.Start();
            Logging.WriteLine("Daemon connected to anonymous pipes");
            // Status, error and Done messages go through PostMessage; the loop calls SendMessages
            // on every pass.
            _onStatus = (statusMessage) => this._mainProcessInterface.PostMessage(UpdateMessageType.Status, statusMessage);
            _onException = (exception, errorMessage) =>
            {
                Logging.WriteLine($"Update Exception:\n{exception}");
                this._mainProcessInterface.PostMessage(
                    UpdateMessageType.Error,
                        new UpdateErrorMessage
                        {
                            ErrorMessage = errorMessage,
                            Exception = exception,
                        });
            };
            _onError = (errorMessage) =>
            {
                Logging.WriteLine($"Update Error:\n{errorMessage}");
                this._mainProcessInterface.PostMessage(
                    UpdateMessageType.Error,
                        new UpdateErrorMessage
                        {
                            ErrorMessage = errorMessage,
                        });
            };

            this._updateSteps = new Installer(this._serverInterface, this._downloader, this._onStatus, this._onException, this._onError);
            // Ready goes out before the blocking fetch below, so any Start the parent sends is
            // only read once remote versions are loaded.
            this._mainProcessInterface.SendMessage(UpdateMessageType.Ready, new UpdateReadyMessage());
            this._updateStepToken = new CancellationTokenSource();
            CancellationToken cancellationToken = this._updateStepToken.Token;
            this._updateSteps.FetchRemoteVersions().Wait();
            Logging.WriteLine("Daemon listening to messages");
            while (true)
            {
                // Assumes PollMessages returns an entry for every message type, even when it is
                // empty.
                Dictionary<UpdateMessageType, List<object>> messages = this._mainProcessInterface.PollMessages();
                
                if (messages[UpdateMessageType.Start].Any())
                {
                    // Only the last Start of a poll is handled; earlier ones in the same batch are
                    // dropped.
                    UpdateStartMessage message = (UpdateStartMessage)messages[UpdateMessageType.Start].Last();
                    HandleMessageType(message);
                }
                if (messages[UpdateMessageType.Cancel].Any())
                {
                    Logging.WriteLine("Daemon received Cancel message, aborting current task");
                    // Steps observe this through the CancellationToken passed into their downloads
                    // and installer waits.
                    this._updateStepToken.Cancel();
                }
                if (messages[UpdateMessageType.Kill].Any())
                {
                    Logging.WriteLine("Daemon received Kill message, aborting process");
                    break;
                }

                try
                {
                    // Abort if parent process is closed
                    // https://stackoverflow.com/a/229567
                    if (Processes.TryLockMutex())
                    {
                        Logging.WriteLine("Daemon parent process was closed, aborting process");
                        break;
                    }
                }
                catch (AbandonedMutexException)
                {
                    Logging.WriteLine("Daemon parent process was killed, aborting process");
                    break;
                }

                this._mainProcessInterface.SendMessages();

            }
        }

        private void HandleMessageType(UpdateStartMessage message)
        {
            this._updateStepToken = new CancellationTokenSource();
            CancellationToken cancellationToken = this._updateStepToken.Token;
            Logging.WriteLine($"Daemon received Start message, starting update step {message.UpdateStep}");

            Func<CancellationToken, Task<UpdateFlow>> updateStepFunc = null;

            if (message.UpdateStep == UpdateStep.UpdateDotNet)
            {
                updateStepFunc = this._updateSteps.UpdateDotNetAdminAsync;
            }

            if (message.UpdateStep == UpdateStep.UpdateVCRedist)
            {
                updateStepFunc = this._updateSteps.UpdateVCRedistAdminAsync;
            }

            if (message.UpdateStep == UpdateStep.UpdateLauncher)
            {
                updateStepFunc = this._updateSteps.UpdateLauncherAdminAsync;
            }

            if (message.UpdateStep == UpdateStep.UpdateGame)
            {
                updateStepFunc = this._updateSteps.UpdateGameAdminAsync;
            }

            // Not awaited, so the step runs while the loop keeps polling; this is what lets a
            // Cancel arrive mid-step. The continuation maps Error to return code 1, and Pursue or
            // Wait to 0.
            this.DoUpdateStep(message.UpdateStep, updateStepFunc, cancellationToken).ContinueWith(task =>
            {
                int returnCode = task.Result == UpdateFlow.Error ? 1 : 0;
                Logging.WriteLine($"Daemon completed update step {message.UpdateStep} with return code {returnCode}");
                var doneMessage = new UpdateDoneMessage
                {
                    UpdateStep = message.UpdateStep,
                    ReturnCode = returnCode,
                };
                this._mainProcessInterface.PostMessage(UpdateMessageType.Done, doneMessage);
            });

        }
    }
}
