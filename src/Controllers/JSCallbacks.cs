/*
 * Exposes launcher actions to COM callers. Each public method forwards straight to the matching
 * static Launcher method and holds no logic or state of its own.
 */
using System.Runtime.InteropServices;

namespace WELLELIN.Controllers
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisibleAttribute(true)]
    public class JSCallbacks
    {
        /// <summary>
        /// Runs the update the window currently holds as pending.
        /// </summary>
        public void StartUpdate()
        {
            Launcher.StartUpdate();
        }

        public void StartGame()
        {
            Launcher.StartGame();
        }

        public void SetOption(Option option, bool enabled)
        {
            Launcher.SetOption(option, enabled);
        }

        public void SelectLanguage(string code)
        {
            Launcher.SetLanguage(code);
        }

        public void SelectTab(string tab)
        {
            Launcher.SelectTab(tab);
        }

        public void CloseApplication()
        {
            // Cancels polling and closes the main window.
            Launcher.Close();
        }

        public void NavigateToSupport()
        {
            Launcher.NavigateToSupport();
        }
    }
}
