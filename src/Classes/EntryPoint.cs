/*
 * Picks a run mode from command-line flags: print the launcher or game version and exit, run a
 * standalone or equ8 update, run the update daemon, or start the UI. Each flag must match a whole
 * argument, so "--update-equ8" does not trigger "--update", and the first matching branch wins.
 * The update and daemon modes wrap their work in App.InitOutput and App.CloseOutput. They log any
 * exception instead of letting it escape.
 */
using System.Threading;
using System;
using System.Linq;
using WELLELIN.View;

namespace WELLELIN.Classes
{
	public class EntryPoint
	{
		/// <summary>
		/// Entry point for the launcher UI and updater
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			if (args != null && args.Contains("--version"))
			{
				Console.WriteLine(Embed.LauncherVersion ?? "");
				// Exit code 0 ends the process right after printing.
				Environment.Exit(0);
			}
			else if (args != null && args.Contains("--game-version"))
			{
				var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
				Console.WriteLine(versionManager.GetGameVersion() ?? "");
				Environment.Exit(0);
			}
			else if (args != null && args.Contains("--update"))
			{
				App.InitOutput(args.Contains("--relaunch"), false);
				// Standalone updates always use en-US, and this also saves en-US as the language
				// setting.
				Languages.ChangeLanguage("en-US");

				var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);

				try
				{
					versionManager.RunStandalone();
				}
				catch (Exception ex)
				{
					Logging.WriteLine(string.Format("Uncaught Error:\n{0}", ex));
				}

				App.CloseOutput();
			}
			else if (args != null && args.Contains("--update-equ8"))
			{
				App.InitOutput(args.Contains("--relaunch"), false);
				Languages.ChangeLanguage("en-US");

				var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);

				try
				{
					versionManager.RunUpdateEQU8();
				}
				catch (Exception ex)
				{
					Logging.WriteLine(string.Format("Uncaught Error:\n{0}", ex));
				}

				App.CloseOutput();
			}
			else if (args != null && args.Contains("--daemon"))
			{
				App.InitOutput(args.Contains("--relaunch"), true);

				Logging.WriteLine("Daemon running");

				// The arguments are parsed before the updater VersionManager is built.
				Consts.ParseArguments(args);

				var versionManager = new VersionManager(VersionManager.ProcessType.Updater);
				try
				{
					versionManager.RunDaemon();
				}
				catch (Exception ex)
				{
					Logging.WriteLine(string.Format("Uncaught Error:\n{0}", ex));
				}

				Logging.WriteLine("Daemon closing");

				App.CloseOutput();
			}
			else
			{
				// When WebView2 is missing, this run only installs it and relaunches the launcher,
				// logging as the other branches do. The remote versions are fetched first, ahead
				// of the install.
				if (!VersionManager.IsWebview2Installed())
				{
					App.InitOutput(args.Contains("--relaunch"));
					var token = new CancellationTokenSource();
					var versionManager = new VersionManager(VersionManager.ProcessType.Standalone);
					// Wait rethrows a task failure as an AggregateException, and nothing here
					// catches it.
					versionManager.GetRemoteVersionsAsync().Wait();
					versionManager.InstallWebview2Async(token.Token).Wait();
				} else App.Main();
			}
		}
	}
}
