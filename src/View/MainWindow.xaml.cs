using Microsoft.Web.WebView2.Core;
using WELLELIN.Classes;
using WELLELIN.Properties;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Forms = System.Windows.Forms;
using Point = System.Drawing.Point;
using CommandBinding = System.Windows.Input.CommandBinding;
using CanExecuteRoutedEventHandler = System.Windows.Input.CanExecuteRoutedEventHandler;
using CanExecuteRoutedEventArgs = System.Windows.Input.CanExecuteRoutedEventArgs;
using ExecutedRoutedEventHandler = System.Windows.Input.ExecutedRoutedEventHandler;
using ExecutedRoutedEventArgs = System.Windows.Input.ExecutedRoutedEventArgs;
using SystemCommands = System.Windows.SystemCommands;
using Cursors = System.Windows.Input.Cursors;
using UserControl = System.Windows.Controls.UserControl;
using System.ComponentModel;
using Microsoft.VisualBasic;
using static Microsoft.VisualBasic.Interaction;
using Microsoft.Web.WebView2.Wpf;
using Microsoft;

namespace WELLELIN
{
    public partial class MainWindow
    {
        private List<Option> _options = new List<Option>();
        private Dictionary<string, string> _languages = new Dictionary<string, string>();
        private List<string> _views = new List<string>();
        private bool _upToDate;
        private string _version;
        private string _selectedView;
        private Update? _pendingUpdate;
        private Classes.UpdateStatusMessage _updateProgress;
        private ServerStatus _serverStatus;
        private bool _gameReady;
        private bool _loaded;
        private const int WM_DPICHANGED = 0x02e0;
        private HwndSource _hwndSrc;
        private HwndSourceHook _hwndSrcHook;
        private double _oldDpiX = 96;
        private double _oldDpiY = 96;
        private bool _adjustingDPI;
        private WindowInteropHelper _wih;
        private System.Windows.Forms.Screen _screen;
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnInitialized(EventArgs ev)
        {
            try
            {
                base.OnInitialized(ev);
                // Initial size
                Width = 1600;
                Height = 1000;
                // Initialize events
                Loaded += OnLoaded;
                DpiChanged += OnDpiChanged;
                SizeChanged += OnSizeChanged;
                LocationChanged += OnLocationChanged;
                StateChanged += OnMainWindowStateChange;
                // Initialize WebView2 user data folder
                mainView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Consts.AppDataPath()
                };
                // Actions to apply once CoreWebView2 is ready
                mainView.CoreWebView2InitializationCompleted += (sender, args) =>
                {
                    InitMainView();
                };
                // Actions to apply when CoreWebView2 receives and finally process the contents of the HTML page
                mainView.NavigationCompleted += (sender, args) =>
                {
                    InitLauncher();
                };
                // Initialize the path to the HTML page to render as main view
                string htmlPath = AppDomain.CurrentDomain.BaseDirectory + Consts.HtmlPage();
                mainView.Source = new Uri(htmlPath);

                SetTaskBarProgressEnabled(true);

                _wih = new WindowInteropHelper(this);

                Logging.WriteLine("MainWindow is initialized");
            }
            catch (Exception ex)
            {
                Logging.WriteLine("MainWindow init error: " + ex);
#if DEBUG
                Debugger.Break();
#endif
            }
        }

        nint FilterMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // Handle the WM_DPICHANGED message.
            if (msg == WM_DPICHANGED)
            {
                int dpiX = (short)wParam;
                int dpiY = (short)((int)wParam >> 16);
                Logging.WriteLine($"(WinApi) DPI changed {dpiX} {dpiY}");
                if (_loaded == true)
                {
                    UpdateDpiWindow(_oldDpiX, _oldDpiY, dpiX, dpiY);
                }
            }

            return IntPtr.Zero;
        }

        // Command actions
        private void CanExecuteAlways(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandMinimize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CommandMaximize(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.MaximizeWindow(this);
        }

        private void CommandRestore(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.RestoreWindow(this);
        }

        private void CommandClose(object sender, ExecutedRoutedEventArgs e)
        {
            SystemCommands.CloseWindow(this);
        }

        private void OnMainWindowStateChange(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
#pragma warning disable WPF0001 // Fix thickness when maximizing custom WPF window without a border style
                mainBorder.BorderThickness = new Thickness
                {
                    Top = 7,
                    Left = 7,
                    Right = 7,
                    Bottom = 7
                };
#pragma warning restore
                restoreButton.Visibility = Visibility.Visible;
                maximizeButton.Visibility = Visibility.Collapsed;

                Logging.WriteLine($"Maximized window to ({Width}, {Height})");
            }
            else
            {
#pragma warning disable WPF0001 // Fix thickness when transitioning from maximity back to window mode.
                mainBorder.BorderThickness = new Thickness
                {
                    Top = 2,
                    Left = 2,
                    Right = 2,
                    Bottom = 2
                };
#pragma warning restore
                restoreButton.Visibility = Visibility.Collapsed;
                maximizeButton.Visibility = Visibility.Visible;
            }
        }

        public void OnLoaded(object sender, EventArgs e)
        {
            OnMonitorChanged();
            _hwndSrc = PresentationSource.FromDependencyObject(this) as HwndSource;
            _hwndSrcHook = new HwndSourceHook(FilterMessage);
            _hwndSrc.AddHook(_hwndSrcHook);
            _loaded = true;
        }

        public void OnDpiChanged(object sender, DpiChangedEventArgs e)
        {
            Logging.WriteLine($"(WPF) DPI changed ({e.OldDpi.DpiScaleX}, {e.OldDpi.DpiScaleY}) -> ({e.NewDpi.DpiScaleX}, {e.NewDpi.DpiScaleY})");
            e.Handled = true;
        }

        public void OnSizeChanged(object sender, EventArgs e)
        {
            Logging.WriteLine($"Size of window changed to ({(int)Width}, {(int)Height})");
        }

        public void OnLocationChanged(object sender, EventArgs e)
        {
            var currentScreen = System.Windows.Forms.Screen.FromHandle(_wih.Handle);
            if (_screen != null && !_screen.Equals(currentScreen))
            {
                _screen = currentScreen;
                this.OnMonitorChanged();
            }
        }

        public void OnMonitorChanged()
        {
            _screen = System.Windows.Forms.Screen.FromHandle(_wih.Handle);
            uint newDpiX;
            uint newDpiY;
            GetDpi(_screen, DpiType.Effective, out newDpiX, out newDpiY);
            UpdateDpiWindow(_oldDpiX, _oldDpiY, newDpiX, newDpiY);
        }

        public void DisposeMainView()
        {
            if (mainView != null)
            {
                mainView.Dispose();
            }
        }

        private void InitMainView()
        {
            // Set WebView2 main view settings and callbacks
            mainView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            mainView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            mainView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            mainView.CoreWebView2.Settings.AreDevToolsEnabled = false; // Change to true for debugging purposes
            mainView.CoreWebView2.AddHostObjectToScript("callbacks", new JSCallbacks());
            mainView.CoreWebView2.NewWindowRequested += (sender, args) =>
            {
                var uriHandle = new Uri(args.Uri);
                // Local URLs are swallowed; web links open in Default Browser (use "explorer.exe" instead of "rundll32 url.dll,FileProtocolHandler" due to incomplete varaible 'link' on Windows 11)
                if (!args.Uri.Contains("file://")
                    && (uriHandle.Scheme == Uri.UriSchemeHttp || uriHandle.Scheme == Uri.UriSchemeHttps || uriHandle.Scheme == Uri.UriSchemeMailto))
                {
                    Process.Start("explorer.exe", args.Uri);
                }
                args.Handled = true;
            };
        }

        private void InitLauncher()
        {
            Logging.WriteLine("MainWindow init Launcher");
            SetStartButtonEnabled(false);

            if (!Launcher.Initialized)
            {
                Launcher.Init(this);
            }

            UpdateLanguages();
            UpdateViews();
        }

        public void UpdateDpiWindow(double oldDpiX, double oldDpiY, double dpiX, double dpiY)
        {
            if (_adjustingDPI == true)
            {
                return;
            }

            _adjustingDPI = true;

            double factor = dpiX / 96;
            double deltaFactor = dpiX / oldDpiX;
            Logging.WriteLine($"DPI factor is {factor}");
            Logging.WriteLine($"DPI delta factor is {deltaFactor}");

            var screen = Forms.Screen.FromHandle(_wih.Handle);
            double screenWidth = screen.WorkingArea.Width;
            double screenHeight = screen.WorkingArea.Height;
            Logging.WriteLine($"Screen size is ({screenWidth}, {screenHeight})");

            Logging.WriteLine($"Scaled Window size is ({Width * factor}, {Height * factor})");
            // First try upsizing while DPI decreases
            bool positionRelativeToScreen = UpdateDpiWindowUpsizeIfPossible(screen.WorkingArea, 1600 * factor, 1000 * factor);
            // Next try returning to old size if DPI increases
            if (positionRelativeToScreen == false)
                positionRelativeToScreen = UpdateDpiWindowUpsizeIfPossible(screen.WorkingArea, Width * deltaFactor, Height * deltaFactor);
            // Finally, we align this window based on the current Windows DPI level between 100% and 200%
            if (positionRelativeToScreen == false)
                positionRelativeToScreen = UpdateDpiWindowSizeCapForOverflow(factor, screen.WorkingArea);

            // Adjust width by factor
            mainGrid.LayoutTransform = new ScaleTransform(factor, factor);
            // Fit main grid to size of screen (including window borders)
            MaxWidth = screenWidth + 14;
            MaxHeight = screenHeight + 14;
            Logging.WriteLine($"Set max window size to ({MaxWidth}, {MaxHeight})");

            // Center window only if too small
            var boundsScreen = screen.WorkingArea;
            if (positionRelativeToScreen == true && _loaded == false)
            {
                Left = boundsScreen.X + boundsScreen.Width / 2 - Width / 2;
                Top = boundsScreen.Y + boundsScreen.Height / 2 - Height / 2;
                Logging.WriteLine($"Positioned overflowing window to ({Left}, {Top})");
            }

            _oldDpiX = dpiX;
            _oldDpiY = dpiY;
            _adjustingDPI = false;
        }

        public bool UpdateDpiWindowUpsizeIfPossible(Rectangle screenRect, double width, double height)
        {
            bool fitWidth = width < screenRect.Width;
            bool fitHeight = height < screenRect.Height;
            if (fitWidth && fitHeight)
            {
                Width = width;
                Height = height;
                Logging.WriteLine($"Resized window to ({Width}, {Height})");
                return true;
            }
            return false;
        }

        public bool UpdateDpiWindowSizeCapForOverflow(double dpiFactor, Rectangle screenRect)
        {
            bool overflowWidth = this.Width * dpiFactor > screenRect.Width;
            bool overflowHeight = this.Height * dpiFactor > screenRect.Height;
            if (overflowWidth || overflowHeight)
            {
                double ratio = Width / Height;
                Width = screenRect.Width * 0.78;
                Height = Width / ratio;
                Logging.WriteLine($"Resized overflowing window to ({Width}, {Height})");
                return true;
            }
            return false;
        }

        // Show available languages in multiple combo boxes
        public void AddLanguage(string code, string language)
        {
            _languages.Add(code, language);
        }

        // Switch to a view, or show the unavailable page when its feed cannot be reached
        public async void SelectView(string view)
        {
            if (await Launcher.CheckFeedAvailable(view))
            {
                ExecuteScriptAsync($"switchViewId('{view}')");
            }
            else
            {
                ExecuteScriptAsync("showUnavailable()");
            }
            _selectedView = view;
        }

        // Show available views
        public void AddView(string view)
        {
            _views.Add(view);
            if (_selectedView == null)
            {
                _selectedView = view;
            }
        }

        // Enable or disable the mouse loading cursor
        private void SetWaitCursorVisible(bool value)
        {
            this.Cursor = (value) ? Cursors.Wait : Cursors.Arrow;
        }

        // Enable or disable the Start button
        public void SetStartButtonEnabled(bool value)
        {
            _gameReady = value;
            LocalizeReadyStatus();
        }

        public void SetTaskBarProgressEnabled(bool value)
        {
            taskBarItemInfo.ProgressState = (value) ? TaskbarItemProgressState.Normal : TaskbarItemProgressState.None;
        }

        // Internal function to build a valid Javascript boolean value
        private string ToJS(Boolean val)
        {
            return val ? "true" : "false";
        }

        // Internal function to build a valid Javascript string literal, quotes included
        private string ToJS(string val)
        {
            return Newtonsoft.Json.JsonConvert.ToString(val);
        }

        // Set the latest server status of the game
        public void SetServerStatus(ServerStatus status)
        {
            _serverStatus = status;
            LocalizeServerStatus();
        }

        // Clear the footer status message
        public void ClearMessage()
        {
            ExecuteScriptAsync("setMessage('', false)");
        }

        // Set the footer status message
        public void SetMessage(string message, bool isError = false)
        {
            ExecuteScriptAsync($"setMessage({ToJS(message)}, {ToJS(isError)})");
        }

        // Set the footer error status message
        public void SetErrorMessage(string message)
        {
            SetMessage(message, true);
            taskBarItemInfo.ProgressState = TaskbarItemProgressState.Error;
        }

        // Set the footer paused status message
        public void SetPausedMessage(string message)
        {
            SetMessage(message, false);
            taskBarItemInfo.ProgressState = TaskbarItemProgressState.Paused;
        }

        // Set the main window taskbar progression
        public void SetTaskbarProgression(int percent)
        {
            taskBarItemInfo.ProgressState = TaskbarItemProgressState.Normal;
            taskBarItemInfo.ProgressValue = percent / 100.0;
        }

        // Clear the main status message
        public void ClearStatus()
        {
            _updateProgress = null;
            LocalizeIdleStatus();
        }

        // Get latest pending update
        public Update? GetPendingUpdate()
        {
            return _pendingUpdate;
        }

        // Set the latest pending update
        public void SetPendingUpdate(Update update)
        {
            _pendingUpdate = update;
            LocalizePendingUpdate();
        }

        // Set the latest pending update progress update message
        public void SetUpdateProgress(Classes.UpdateStatusMessage updateProgress)
        {
            _pendingUpdate = null;
            _updateProgress = updateProgress;
            LocalizeUpdateProgress();
        }

        // Update views
        public void UpdateViews()
        {
            ExecuteScriptAsync($"clearBody()");
            foreach (var view in _views)
            {
                ExecuteScriptAsync($"addView('{view}', '{Consts.FeedUrl(view)}')");
            }
            SelectView(_selectedView);
        }

        // Update available languages after localization
        public void UpdateLanguages()
        {
            ExecuteScriptAsync($"clearLanguages()");
            foreach (KeyValuePair<string, string> kvp in _languages)
            {
                var selected = kvp.Key == Settings.Default.Language;
                var jscommand = $"addLanguage('{kvp.Key}', '{kvp.Value}', {ToJS(selected)})";
                ExecuteScriptAsync(jscommand);
            }
        }

        // Localize the option texts
        public void LocalizeOptions()
        {
            ExecuteScriptAsync($"clearOptions()");
            foreach (var option in _options)
            {
                string? name = null;
                switch (option)
                {
                    case Option.CheckFileIntegrity:
                        name = Localization.OPTION_CHECK_INTEGRITY;
                        break;
                }

                var value = Launcher.GetOption(option);
                var cmd = $"addOption({(int)option}, {ToJS(name)}, {ToJS(value)})";
                ExecuteScriptAsync(cmd);
            }
        }

        // Localize the server status message
        public void LocalizeServerStatus()
        {
            var serverStatusString = Languages.LocalizeServerStatus(_serverStatus);

            if (Consts.IsPTU)
            {
                serverStatusString = serverStatusString.Replace(Localization.SERVER, Localization.SERVER_PTS);
            }

            ExecuteScriptAsync($"setServerStatus({(int)_serverStatus}, {ToJS(serverStatusString)})");
        }

        // Localize the idle status message
        public void LocalizeIdleStatus()
        {
            if (_pendingUpdate == null && _gameReady == false)
            {
                SetStatusWait(Localization.STATUS_CHECKING);
            }
        }

        // Localize the pending update message
        public void LocalizePendingUpdate()
        {
            if (_pendingUpdate != null)
            {
                var sizeFormat = Numbers.GetSizeFormat((long)_pendingUpdate.Size);
                string formattedSize = Numbers.FormatBytes((long)_pendingUpdate.Size, sizeFormat);
                var updateStep = Languages.LocalizeUpdateStep(_pendingUpdate.Step);
                SetStatusUpdate(updateStep, formattedSize);
            }
        }

        // Localize the latest update progress message
        public void LocalizeUpdateProgress()
        {
            if (_updateProgress != null)
            {
                if (_updateProgress.ProgressDownload != null)
                {
                    LocalizeDownloadProgress();
                }
                else if (_updateProgress.ProgressPercent != null)
                {
                    LocalizeProgress();
                }
            }
        }

        public void LocalizeProgress()
        {
            var status = Languages.LocalizeUpdateStatus(_updateProgress.Status);
            var component = Languages.LocalizeUpdateComponent(_updateProgress.Component);
            int progressPercent = _updateProgress.ProgressPercent.Value;
            SetTaskbarProgression(progressPercent);
            ExecuteScriptAsync($"setStatusUpdating({ToJS($"{status} {component}")}, {progressPercent})");
        }

        public void LocalizeDownloadProgress()
        {
            var status = Languages.LocalizeUpdateStatus(_updateProgress.Status);
            var component = Languages.LocalizeUpdateComponent(_updateProgress.Component);
            var progressDownload = _updateProgress.ProgressDownload;
            var sizeFormat = Numbers.GetSizeFormat(progressDownload.TotalBytes);
            string progressBytes = Numbers.FormatBytes(progressDownload.DownloadedBytes, sizeFormat, false);
            string totalBytes = Numbers.FormatBytes(progressDownload.TotalBytes, sizeFormat);
            string downloadSpeed = Numbers.FormatDownloadSpeed(progressDownload.BytesPerSecond);
            SetTaskbarProgression((int)progressDownload.Percent);
            ExecuteScriptAsync($"setStatusUpdating({ToJS($"{status} {component}")}, {progressDownload.Percent}, {ToJS(progressBytes)}, {ToJS(totalBytes)}, {ToJS(downloadSpeed)})");
        }

        // Localize the playable server ready message
        public void LocalizeReadyStatus()
        {
            if (_gameReady == true)
            {
                ExecuteScriptAsync($"setStatusPlay({ToJS(Localization.PLAY)})");
            }
        }

        // Execute a script in the main view
        public void ExecuteScriptAsync(string script)
        {
            mainView.ExecuteScriptAsync(script);
        }

        // Set status message to a waiting state
        public void SetStatusWait(string title)
        {
            ExecuteScriptAsync($"setStatusUpdating({ToJS(title)}, 0)");
        }

        // Set status message to a playable state
        public void SetStatusPlay(string title)
        {
            ExecuteScriptAsync($"setStatusPlay({ToJS(title)})");
        }

        // Set status message to an update progress state
        public void SetStatusUpdate(string title, string total)
        {
            ExecuteScriptAsync($"setStatusUpdate({ToJS(title)}, {ToJS(total)})");
        }

        // Hide the support link
        public void HideSupport()
        {
            ExecuteScriptAsync($"hideSupport()");
        }

        // Localize a given selector
        private void Localize(string selector, string text)
        {
            ExecuteScriptAsync($"localizeElement('{selector}', {ToJS(text)})");
        }

        // Set update version
        public void UpdateVersion(string version, bool upToDate)
        {
            _version = version;
            _upToDate = upToDate;
            LocalizeVersion();
        }

        // Set language of the user interface
        public void SetLanguage(string languageCode)
        {
            var languageName = _languages[languageCode];
            Logging.WriteLine("Changing language to: " + languageCode + " (" + languageName + ")");
            Languages.ChangeLanguage(languageCode);

            var title = "DUAL UNIVERSE";
            if (Consts.IsPTU)
            {
                title += " PTS";
            }
            Localize(".dual-title", title);
            Localize(".welcome", Localization.WELCOME_TO);
            Localize(".label-news", Localization.TAB_NEWS);
            Localize(".label-patch", Localization.TAB_PATCH);
            Localize(".label-community", Localization.TAB_COMMUNITY);
            Localize(".label-support", Localization.SUPPORT);
            Localize(".unavail-title", Localization.UNAVAILABLE_TITLE);
            Localize(".unavail-description", Localization.UNAVAILABLE_DESCRIPTION);
            Localize(".unavail-thank-you", Localization.UNAVAILABLE_THANK_YOU);
            Localize(".current-language", Languages.ShortLanguageCode);
            LocalizeServerStatus();
            LocalizeVersion();
            LocalizeIdleStatus();
            LocalizePendingUpdate();
            LocalizeUpdateProgress();
            LocalizeReadyStatus();
            LocalizeOptions();
            UpdateViews();
        }

        public void LocalizeVersion()
        {
            if (_version != null)
            {
                if (_upToDate)
                {
                    Localize(".label-version", Localization.STATUS_LATEST_VERSION + " " + _version);
                }
                else
                {
                    Localize(".label-version", Localization.STATUS_OUTDATED_VERSION + " (" + _version + ")");
                }
            }
            else
            {
                Localize(".label-version", Localization.STATUS_NO_VERSION ?? "");
            }
        }

        public void AddOption(Option option)
        {
            _options.Add(option);
        }

        // Save the user settings before the launcher shuts down
        public void SaveUserSettings()
        {
            Settings.Default.Save();
        }

        public enum DpiType
        {
            Effective = 0,
            Angular = 1,
            Raw = 2,
        }

        [DllImport("Shcore.dll")]
        private static extern IntPtr GetDpiForMonitor(
            [In] IntPtr hmonitor,
            [In] DpiType dpiType,
            out uint dpiX,
            out uint dpiY);

        [DllImport("User32.dll")]
        private static extern IntPtr MonitorFromPoint(
            [In] Point pt,
            [In] uint dwFlags);

        public static void GetDpi(System.Windows.Forms.Screen screen, DpiType dpiType, out uint dpiX, out uint dpiY)
        {
            var point = new Point(screen.Bounds.Left + 1, screen.Bounds.Top + 1);
            var monitor = MonitorFromPoint(point, 2/*MONITOR_DEFAULTTONEAREST*/);
            GetDpiForMonitor(monitor, dpiType, out dpiX, out dpiY);
        }
    }
}
