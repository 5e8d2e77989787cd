/*
 * Starts the launcher process. It redirects console output to a log file, optionally upgrades
 * saved settings, applies the saved language, parses command-line switches, and runs the WPF
 * application under a process mutex. Restart spawns a fresh copy of the executable with the
 * current arguments plus --relaunch. That switch makes the new instance's InitOutput append to the
 * existing log rather than truncate it.
 */
using WELLELIN.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace WELLELIN
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held so CloseOutput can close the log file that InitOutput opened.
        /// </summary>
        private static FileStream _outputFile;

        [STAThread]
        public static void Main()
        {
            string[] args = Environment.GetCommandLineArgs();
            bool isRelaunch = args.Contains("--relaunch");
            // Redirection happens first, so console output from every later step, including
            // argument parsing, lands in the file.
            InitOutput(isRelaunch);

            if (args.Contains("--upgrade"))
            {
                Logging.WriteLine("Upgrading settings from previous version");
                // Upgrade pulls values stored by a previous application version into the current
                // settings, and Save persists them.
                WELLELIN.Properties.Settings.Default.Upgrade();
                WELLELIN.Properties.Settings.Default.Save();
            }

            Languages.ChangeLanguage(WELLELIN.Properties.Settings.Default.Language);
            string type = Consts.IsElevated() ? " (ADMIN)" : "";
            string mode = "";

            Consts.ParseArguments(args);
            Launcher.ParseArguments(args);
            Consts.SetupConsts();

            Logging.WriteLine("Dual-Launcher " + type + " - " + Embed.LauncherVersion + " " + mode + " (rev " + Embed.LauncherHashcommit + ")");
            try
            {
                Init();
            }
            catch (Exception ex)
            {
                Logging.WriteLine(string.Format("Uncaught Error: {0}", ex));
                // After logging the failure, this blocks on a line of standard input before Main
                // returns.
                Console.ReadLine();
            }
        }

        public static void InitOutput(bool isRelaunch, bool isDaemon = false)
        {
            string outFilename = isDaemon ? "out-daemon.txt" : "out.txt";
            outFilename = Consts.AppDataPath() + "\\" + outFilename;
            // A relaunch appends to the previous instance's log; a normal start creates or
            // truncates the file.
            _outputFile = isRelaunch ? new FileStream(outFilename, FileMode.Append, FileAccess.Write) : new FileStream(outFilename, FileMode.Create);
            // AutoFlush writes each line straight to disk, so the log stays complete even if the
            // process dies.
            StreamWriter newOutput = new StreamWriter(_outputFile) { AutoFlush = true };
            Console.SetOut(newOutput);
            Console.SetError(newOutput);
        }

        public static void CloseOutput()
        {
            _outputFile.Close();
            StreamWriter standardOutput = new StreamWriter(Console.OpenStandardOutput());
            StreamWriter standardError = new StreamWriter(Console.OpenStandardError());
            Console.SetOut(standardOutput);
            Console.SetError(standardError);
        }

        public static void Init()
        {
            Processes.LockMutex();
            // The hardware check runs only when the variable is unset; any value, even an empty
            // one, skips it.
            string skipHWTest = Environment.GetEnvironmentVariable("NQNOHWTEST");
            if (skipHWTest == null)
            {
                try
                {
                    HardwareTest.Check();
                }
                catch (Exception e)
                {
                    Logging.WriteLine(string.Format("Error while performing hardware check: {0}", e));
                    Console.ReadLine();
                }
            }

            App app = new App();
            app.InitializeComponent();
            try
            {
                app.Run();
            }
            catch (Exception e)
            {
                Logging.WriteLine(string.Format("Uncaught Error: {0}", e));
                Console.ReadLine();
            }
            // Reached even when app.Run throws, because that exception is caught above.
            Processes.ReleaseMutex();
        }

        public static void Restart(string[] args = null)
        {
            // Closes this process's log handle before the new instance opens the same file for
            // appending.
            CloseOutput();
            Logging.WriteLine("Restarting...");
            // The first command-line entry is this program's path, not an argument.
            List<string> argsAsList = new List<string>(Environment.GetCommandLineArgs().Skip(1));
            argsAsList.Add("--relaunch");
            if (args != null)
            {
                argsAsList.AddRange(args);
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName)
            {
                Arguments = Processes.JoinArguments(argsAsList)
            });

            Application.Current?.Shutdown();
        }
    }
}
