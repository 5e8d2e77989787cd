using System.Runtime.InteropServices;

namespace WELLELIN.Classes
{
    /// <summary>
    /// JSCallbacks exposes methods in C# to allow calling them from JavaScript
    /// through a hidden object made available through the browser's 'window'
    /// in the ShellView. The object has to be annotated so that it becomes
    /// visible in the JavaScript world. COM interop allows us to do this.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class JSCallbacks
    {
        /// <summary>
        /// Method: StartUpdate
        /// Starts the update of the game.
        /// </summary>
        public void StartUpdate()
        {
            // Every method on this class is reachable from script in the embedded page, so each
            // one simply forwards to Launcher and adds no checks of its own.
            Launcher.StartUpdate();
        }

        /// <summary>
        /// Method: StartGame
        /// Launch the game.
        /// </summary>
        public void StartGame()
        {
            Launcher.StartGame();
        }

        /// <summary>
        /// Method: SetOption
        /// Enable or disable an option.
        /// </summary>
        public void SetOption(Option option, bool enabled)
        {
            // The option value crosses the COM boundary as the Option enum, so the page passes its
            // underlying integer, for example 0 for CheckFileIntegrity.
            Launcher.SetOption(option, enabled);
        }

        /// <summary>
        /// Method: SelectLanguage
        /// Select a language in the box to display the associated localization.
        /// </summary>
        public void SelectLanguage(string code)
        {
            // The code is handed on unchanged; nothing here checks that it names a known language.
            Launcher.SetLanguage(code);
        }

        /// <summary>
        /// Method: SelectTab
        /// Executed when the player has clicked on one of the tab list header.
        /// </summary>
        public void SelectTab(string tab)
        {
            Launcher.SelectTab(tab);
        }

        /// <summary>
        /// Method: CloseApplication
        /// Close launcher application.
        /// </summary>
        public void CloseApplication()
        {
            // Script can close the whole launcher through this call, not just the page.
            Launcher.Close();
        }

        /// <summary>
        /// Method: NavigateToSupport
        /// Open the support website to directly open the tutorial portal article.
        /// </summary>
        public void NavigateToSupport()
        {
            Launcher.NavigateToSupport();
        }
    }
}
