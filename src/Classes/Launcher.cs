/*
 * Drives a desktop game launcher. Init waits until no game process is running, then builds the
 * error reporter, the updater and the EULA checker, fills the main window's options, views and
 * languages, and starts a background polling loop. Each pass of that loop refreshes versions,
 * checks the EULA, checks the update step and reads server status. An update step either runs at
 * once or waits in the window as a pending update that the user starts. All state sits in static
 * fields, so Init must run before any method that touches the window or updater, and Close cancels
 * the shared token.
 */
using WELLELIN.Controllers;
using WELLELIN.Updater;
using SharpRaven;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;

namespace WELLELIN.Classes
{
    static class Launcher
    {
        /// <summary>
        /// Set once by Init; every UI-facing method here dereferences it.
        /// </summary>
        static MainWindow _mainWindow;

        /// <summary>
        /// Shared by the polling loop and the updater calls; Close cancels it, which ends the loop.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Guards RunGame against launching twice; it is reset only when launching fails.
        /// </summary>
        static bool _gameStarted;
        static RavenClient _ravenClient;
        static UpdateMainProcess _updater;
        static EulaValidation _eulaValidation;

        public static bool Initialized { get; private set; }
        /// <summary>
        /// Set only by ParseArguments; when true, StartUpdate refuses to run a pending update.
        /// </summary>
        public static bool NoAdmin { get; private set; }

        public static void ParseArguments(string[] args)
        {
            // The match is exact and case-sensitive, so --No-Admin leaves NoAdmin false.
            NoAdmin = args.Contains("--no-admin");
        }

        public static void Init(MainWindow mainWindow)
        {
            Logging.WriteLine("Initializing Launcher");

            try
            {
                _mainWindow = mainWindow;
                _cts = new CancellationTokenSource();

                // Blocks until no game process remains, or ends the whole process if the user
                // cancels, before anything else is built.
                CheckBinaryIsNotRunning();

                _ravenClient = new RavenClient("https://SENTRY_PUBLIC_KEY@sentry.io/SENTRY_PROJECT_ID");
                // Every event captured by OnUpdateException carries these environment and release
                // values.
                _ravenClient.Environment = Embed.ReleaseStage;
                _ravenClient.Release = Embed.LauncherVersion;

                // Consts.SingleProcess picks Standalone over Launcher. Status, exception and error
                // reports come back through the three callbacks below.
                _updater = new UpdateMainProcess(
                      Consts.SingleProcess ? UpdateMainProcess.ProcessType.Standalone
                            : UpdateMainProcess.ProcessType.Launcher,
                      OnUpdateStatus,
                      OnUpdateException,
                      OnUpdateError);
                _eulaValidation = new EulaValidation();

                Common.LogGameVersion();
                // Support is hidden for the PTU and DUALNR builds only.
                if (Consts.IsPTU || Consts.IsDUALNR)
                {
                    _mainWindow.HideSupport();
                }

                SetupOptions();
                InitViews();
                InitLanguages();

                // Update is async void and returns at its first await, so Init does not wait for
                // the loop and Initialized becomes true while polling goes on.
                Update();

                Initialized = true;
            }
            catch (Exception e)
            {
                // The main view is torn down before the failure is passed on, so a half-built
                // window is not left showing.
                _mainWindow.DisposeMainView();
                throw e;
            }
        }

        public static void SetupOptions()
        {
            _mainWindow.AddOption(Option.CheckFileIntegrity);
        }

        public static void InitViews()
        {
            _mainWindow.AddView("news");
            _mainWindow.AddView("patch");
            _mainWindow.AddView("community");
        }

        static void InitLanguages()
        {
            _mainWindow.AddLanguage("en-US", "English");
            _mainWindow.AddLanguage("fr-FR", "Français");
            _mainWindow.AddLanguage("de-DE", "Deutsch");
            // The saved language is applied only after all three languages are registered.
            _mainWindow.SetLanguage(Properties.Settings.Default.Language);
        }

        public static void OnUpdateError(string message)
        {
            Logging.WriteLine("Update Error:\n" + message);
            _mainWindow.SetErrorMessage(message);
        }

        public static void OnUpdateException(Exception e, string message)
        {
            Logging.WriteLine($"Update Exception:\n{e}");
            // Only exceptions go to the error reporter; OnUpdateError messages are just logged and
            // shown.
            _ravenClient.Capture(new SentryEvent(e));
            _mainWindow.SetErrorMessage(message);
        }

        public static void OnUpdateStatus(UpdateStatusMessage status)
        {
            _mainWindow.SetUpdateProgress(status);
        }

        public static async Task CheckUpdates()
        {
            var step = _updater.CheckNeedUpdateStep();
            if (step != UpdateStep.Ready)
            {
                Logging.WriteLine($"Requires an update step {step}");
                await SetUpdateStep(step);
            }
            else
            {
                UpdateVersion();
                EnableStartGame();
            }
        }

        public static async Task SetUpdateStep(UpdateStep step)
        {
            // A game update is not run here. It is fetched and handed to the window as pending,
            // and it runs only when StartUpdate reads it back. Any other step runs at once.
            if (step == UpdateStep.UpdateGame)
            {
                var update = await _updater.GetPendingUpdate(step, _cts.Token);
                _mainWindow.SetPendingUpdate(update);
            }
            else
            {
                await DoUpdate(step);
            }
        }

        public static async void StartUpdate()
        {
            if (NoAdmin)
            {
                Logging.WriteLine("This launcher has no admin rights and cannot update the game.");
                _mainWindow.SetErrorMessage(Localization.MESSAGE_COULD_NOT_UPDATE);
                return;
            }

            // Runs whichever step the window holds as pending, so it relies on SetUpdateStep
            // having stored one.
            await DoUpdate(_mainWindow.GetPendingUpdate().Step);
        }

        public static async Task DoUpdate(UpdateStep step)
        {
            Logging.WriteLine($"Do update step {step}");
            _mainWindow.ClearMessage();

            // Pursue re-checks, which can chain from step to step until Ready or a pending game
            // update is reached. Done enables start. Any other value does nothing here.
            var flow = await _updater.DoUpdate(step, _cts.Token);
            switch (flow)
            {
                case UpdateFlow.Pursue:
                    await CheckUpdates();
                    break;
                case UpdateFlow.Done:
                    EnableStartGame();
                    break;
            }
        }

        /// <summary>
        /// Polls about every 9 seconds. The delay watches _cts, so Close stops the wait and the
        /// loop. A failed check is logged and tried again at the next poll.
        /// </summary>
        public static async void Update()
        {
            //keep on checking for an update.
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await _updater.GetRemoteVersionsAsync();
                    UpdateVersion();

                    // If the EULA is not validated, Close cancels the token, and the loop stops
                    // before another pass.
                    if (await _eulaValidation.CheckValidatedEulaAsync())
                    {
                        // Update steps are checked only once the updater reports Ready.
                        if (_updater.Ready())
                            await CheckUpdates();
                    }
                    else
                        Close();

                    await CheckServerStatus();
                    // Cancelling the token during this wait throws; the catch below treats that as
                    // a stop, not a failure.
                    await Task.Delay(9000, _cts.Token);
                }
                catch (Exception e)
                {
                    // When cancelled, the extra delay is skipped and the while check exits.
                    if (!_cts.IsCancellationRequested)
                    {
                        Logging.WriteLine($"Update check failed: {e}");
                        await Task.Delay(9000);
                    }
                }
            }
        }

        public static async Task CheckServerStatus()
        {
            var serverStatus = await _updater.GetServerStatusAsync();

            if (serverStatus != null)
            {
                // The status starts as the first service's status and is then replaced by the
                // service named PTS (PTU build) or Game; if several share that name, the last one
                // wins. Example: [Login: A, Game: B] gives B.
                var status = serverStatus.Services[0].Status;
                var serviceStatusToCheck = Consts.IsPTU ? "PTS" : "Game";

                foreach (ApiServiceStatus apiServiceStatus in serverStatus.Services)
                {
                    if(apiServiceStatus.Name == serviceStatusToCheck)
                        status = apiServiceStatus.Status;
                }

                _mainWindow.SetServerStatus(status);
            }
            else
            {
                // A null reply shows Unknown instead of keeping the last status.
                _mainWindow.SetServerStatus(ServerStatus.Unknown);
            }
        }

        public static void UpdateVersion()
        {
            string version = Common.GetGameVersion();
            bool up_to_date = _updater.IsGameUpToDate();
            _mainWindow.UpdateVersion(version, up_to_date);
        }

        public static bool GetOption(Option option)
        {
            switch (option)
            {
                case Option.CheckFileIntegrity:
                    return Properties.Settings.Default.OptionCheckFileIntegrity;
            }
            // Any option without a case reads as false.
            return false;
        }

        public static void SetOption(Option option, bool enabled)
        {
            switch (option)
            {
                case Option.CheckFileIntegrity:
                    Properties.Settings.Default.OptionCheckFileIntegrity = enabled;
                    break;
            }
            // Saves even when the option has no case, so the settings stay unchanged.
            Properties.Settings.Default.Save();
        }

        public static void SetLanguage(string code)
        {
            _mainWindow.SetLanguage(code);
        }

        public static void SelectTab(string tab)
        {
            _mainWindow.SelectView(tab);
        }

        public static async Task<bool> CheckFeedAvailable(string view)
        {
            return await _updater.GetServerInterface().CheckFeedAvailable(view);
        }

        public static void StartGame()
        {
            // The start button is enabled before launching, so it stays usable if the launch
            // fails.
            EnableStartGame();
            RunGame();
        }

        public static void RunGame()
        {
            // Calls made after a launch has begun do nothing, until a failure resets the flag.
            if (_gameStarted)
            {
                return;
            }
            _gameStarted = true;

            try
            {
                var gameArgs = new List<string>();
                // Example: language fr-FR, no server URL and suffix b give --lang=fr-FR
                // --profile-suffix=b. A null value drops its argument. The joined string is only
                // logged, and LaunchGame receives the list.
                gameArgs.Add("--lang=" + Languages.CurrentLanguageCode);
                if (Consts.ServerUrl != null)
                {
                    gameArgs.Add("--serverurl=" + Consts.ServerUrl);
                }
                if (Consts.ProfileSuffix != null)
                {
                    gameArgs.Add("--profile-suffix=" + Consts.ProfileSuffix);
                }
                var gameArgsString = String.Join(" ", gameArgs);

                Logging.WriteLine("Running game " + Consts.GameBinaryFilepath() + " through anti-cheat launcher with arguments: " + gameArgsString);

                _updater.LaunchGame(gameArgs);
                _mainWindow.SaveUserSettings();
                // The launcher shuts itself down once the game is launched and the settings are
                // saved.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception e)
            {
                _gameStarted = false;
                Logging.WriteLine($"Could not run game '{Consts.GameBinaryFilepath()}': {e}");
                _mainWindow.SetErrorMessage(Localization.ERROR_RUN_GAME);
            }
        }

        static void CheckBinaryIsNotRunning()
        {
            Logging.WriteLine("Checking for already running game instances");
            // Retry loops back to count again, and Cancel exits the whole process with code 0.
            while (Processes.HowManyProcessesRunning(Consts.GameBinaryFilepath(), 500, 1) > 0)
            {
                if (System.Windows.Forms.MessageBox.Show(Localization.MESSAGE_ALREADY_LAUNCHED,
                        Consts.DialogTitle(),
                        MessageBoxButtons.RetryCancel,
                        MessageBoxIcon.Exclamation)
                    == DialogResult.Cancel)
                {
                    Environment.Exit(0);
                }
            }
        }

        public static void EnableStartGame()
        {
            // Reached when no update is needed or an update finished; this is the only place the
            // start button is enabled.
            _mainWindow.ClearStatus();
            _mainWindow.SetTaskBarProgressEnabled(false);
            _mainWindow.SetStartButtonEnabled(true);
        }

        public static void Maximize()
        {
            _mainWindow.WindowState = WindowState.Maximized;
        }

        public static void Restore()
        {
            _mainWindow.WindowState = WindowState.Normal;
        }

        public static void Minimize()
        {
            _mainWindow.WindowState = WindowState.Minimized;
        }

        public static void NavigateToSupport()
        {
            // The support page is opened by passing its address to explorer.exe.
            Process.Start("explorer.exe", "https://support.launcher-help.example/hc/en-us");
        }

        public static void Close()
        {
            // Cancel comes before Dispose so the polling loop and any pending updater call see the
            // request; the window closes last.
            _cts.Cancel();
            _cts.Dispose();
            _mainWindow.Close();
        }
    }
}
