using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Security.Principal;

namespace WELLELIN.Classes
{
    /// <summary>
    /// Provides the read-only constants that are used throughout this project.
    /// </summary>
    static class Consts
    {
        /// <summary>
        /// Directory where the launcher is installed/executed.
        /// </summary>
        public static readonly string InstallDir = AppDomain.CurrentDomain.BaseDirectory;

        // Internal parameters

        public static readonly string GameSubfolder = @"Game\";
        /// <summary>
        /// BaseDirectory ends with a separator, so simple concatenation produces a valid path.
        /// </summary>
        public static readonly string GameFolder = InstallDir + GameSubfolder;

        /// <summary>
        /// Launcher release stage, by default embedded within the packaging process.
        /// </summary>
        public static string LauncherStage = Embed.ReleaseStage;


        /// <summary>
        /// Game client release stage: by default set to the launcher release stage.
        /// </summary>
        public static string ClientStage = Embed.ReleaseStage;
        /// <summary>
        /// These are computed once from the embedded stage at type initialisation, so later changes
        /// to LauncherStage do not affect them.
        /// </summary>
        public static readonly bool IsAtv = LauncherStage.EndsWith("atv");
        public static readonly bool IsPTU = LauncherStage.EndsWith("ptu");
        public static readonly bool IsDUALNR = LauncherStage.EndsWith("dualnr");

        /// <summary>
        /// Load Balancer URL
        /// Prod server when null, Test Server when set
        /// </summary>
        public static string ServerUrl = null;
        public static string PTUServerUrl = "https://test-server.example";

        public static string ProfileSuffix = null;

        public static string ForceUpdateLauncherTo = null;
        public static string ForceUpdateGameTo = null;

        public static bool SingleProcess = false;


        /// <summary>
        /// Resolves a command-line argument's value.
        /// </summary>
        private static string GetArgument(IEnumerable<string> args, string option) {
            // This returns the token that follows the option, or null when the option is missing
            // or is the last argument; only the first occurrence is used. The form "--opt=value"
            // is not recognised.
            return args.SkipWhile(i => i != option).Skip(1).Take(1).FirstOrDefault();
        }

        /// <summary>
        /// Updates internal parameters based on the command-line arguments specified when the player
        /// executed the launcher.
        /// </summary>
        public static void ParseArguments(string[] args) {
            Logging.WriteLine("Running on launcher stage embedded in binary: " + Embed.ReleaseStage);

            var value = GetArgument(args, "--serverurl");
            if (value != null) {
                Logging.WriteLine("Overriding server url from command line option --serverurl=" + value);
                ServerUrl = value;
            }

            value = GetArgument(args, "--update-launcher-to");
            if (value != null) {
                Logging.WriteLine("Force update Launcher to version " + value);
                ForceUpdateLauncherTo = value;
            }

            value = GetArgument(args, "--update-game-to");
            if (value != null) {
                Logging.WriteLine("Force update Game to version " + value);
                ForceUpdateGameTo = value;
            }
        }

        /// <summary>
        /// Updates internal parameters (such as the server URL) based on the command-line arguments and
        /// release stage both being taken into account.
        /// </summary>
        public static void SetupConsts() {
            // This runs after ParseArguments, so on a PTU stage it overrides any server URL given
            // with --serverurl.
            if (IsPTU) {
                ProfileSuffix = "PTS";
                ServerUrl = PTUServerUrl;
            }
       }

        public static bool IsProdServer() {
            // An empty string counts as production, the same as null.
            return String.IsNullOrEmpty(ServerUrl);
        }

        public static bool IsPTUServer() {
            return ServerUrl == PTUServerUrl;
        }

        /// <summary>
        /// Retrieves whether the current process has administrative privileges
        /// needed to enable launcher self update.
        /// </summary>
        public static bool IsElevated() {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Returns folder path where we store everthing inside appdata
        /// </summary>
        public static string AppDataPath() {
            var appdatainstallpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // With ProfileSuffix "PTS" this gives ...\WELLELIN\DualUniverse-PTS, keeping test data
            // separate from production data.
            appdatainstallpath = appdatainstallpath + @"\WELLELIN\DualUniverse";
            if (ProfileSuffix != null) {
                appdatainstallpath = appdatainstallpath + "-" + ProfileSuffix;
            }

            // Every path helper below depends on this call, so calling any of them creates the
            // folder as a side effect.
            if (!System.IO.Directory.Exists(appdatainstallpath)) {
                System.IO.Directory.CreateDirectory(appdatainstallpath);
            }

            return appdatainstallpath;
        }

        /// <summary>
        /// Gets the filename (without directory) of the package file for the game.
        /// </summary>
        public const string GameArchiveFilename = @"Game.zip";

        /// <summary>
        /// Gets the filename (without directory) of the package file for the launcher.
        /// </summary>
        public const string LauncherArchiveFilename = @"Launcher.zip";

        /// <summary>
        /// Gets the filename (without directory) of the launcher executable.
        /// </summary>
        public const string LauncherFilename = @"dual-launcher.exe";

        /// <summary>
        /// Gets the filename (without directory) of the PDB symbols file.
        /// </summary>
        public const string LauncherPDBFilename = @"dual-launcher.pdb";

        /// <summary>
        /// Gets the filename of the manifest file.
        /// </summary>
        public const string ManifestFilename = @"dual-launcher.exe.manifest";

        /// <summary>
        /// Gets the filename of the .NET Framework 4.8 installer.
        /// </summary>
        public const string DotnetInstallerFilename = @"ndp48-web.exe";

        /// <summary>
        /// Gets the filename of the Microsoft Edge WebView2 Runtime installer.
        /// </summary>
        public const string Webview2InstallerFilename = @"MicrosoftEdgeWebview2Setup.exe";

        /// <summary>
        /// Gets the filename of the Visual Studio 2017/2019 x64 C++ Redistributable installer.
        /// </summary>
        public const string VCRedistInstallerFilename = @"vc_redist.x64.exe";


        /// <summary>
        /// Gets the dialog title.
        /// </summary>
        public static string DialogTitle() {
            return @"Dual Universe Launcher";
        }

        /// <summary>
        /// Gets the temporary folder fullpath.
        /// </summary>
        public static string TempFolder() {
            return AppDataPath() + @"\Temp\";
        }

        /// <summary>
        /// Gets the .NET installer fullpath.
        /// </summary>
        public static string DotNetInstallerFilepath() {
            return TempFolder() + DotnetInstallerFilename;
        }

        /// <summary>
        /// Gets the WebView2 Runtime installer fullpath.
        /// </summary>
        public static string Webview2InstallerFilepath() {
            return TempFolder() + Webview2InstallerFilename;
        }

        /// <summary>
        /// Gets the VC++ 2017/2019 x64 Redistributable installer fullpath.
        /// </summary>
        public static string VCRedistInstallerFilepath() {
            return TempFolder() + VCRedistInstallerFilename;
        }

        /// <summary>
        /// Gets the launcher archive fullpath.
        /// </summary>
        public static string LauncherArchiveFilepath() {
            return TempFolder() + LauncherArchiveFilename;
        }
        public static string GameArchiveFilepath() {
            return TempFolder() + GameArchiveFilename;
        }

        /// <summary>
        /// Gets the array of binaries fullpaths relative to the executable directory.
        /// </summary>
        public static string[] LauncherBinariesFilepaths() {
            // The order matters: it must match the packaging metadata files.
            return new[] {
                // NOTE: Keep this in the same order as in the .nuspec and file_metadata.json files.
                InstallDir + LauncherFilename,
                InstallDir + LauncherPDBFilename,

                InstallDir + @"fr-FR\dual-launcher.resources.dll",
                InstallDir + @"de-DE\dual-launcher.resources.dll",

                InstallDir + @"AWSSDK.Core.dll",
                InstallDir + @"AWSSDK.S3.dll",
                InstallDir + @"Newtonsoft.Json.dll",
                InstallDir + @"SharpRaven.dll",
                InstallDir + @"Microsoft.Web.WebView2.Core.dll",
                InstallDir + @"Microsoft.Web.WebView2.WinForms.dll",
                InstallDir + @"Microsoft.Web.WebView2.Wpf.dll",
                InstallDir + @"x64\WebView2Loader.dll",
                InstallDir + @"x86\WebView2Loader.dll",
                InstallDir + @"updater.x64.equ8.dll",
            };
        }

        /// <summary>
        /// Gets the EQU8 development environment configuration file fullpath.
        /// </summary>
        public static string Equ8ConfDevFilepath() {
            return InstallDir + @"equ8_conf_dev.json";
        }

        /// <summary>
        /// Gets the EQU8 production environment configuration file fullpath.
        /// </summary>
        public static string Equ8ConfProdFilepath() {
            return InstallDir + @"equ8_conf_prod.json";
        }

        /// <summary>
        /// Gets the EQU8 configuration file fullpath.
        /// This file is intended to be loaded by the EQU8 native module.
        /// </summary>
        public static string Equ8ConfFilepath() {
            return InstallDir + @"equ8_conf.json";
        }

        /// <summary>
        /// Gets the game binary directory.
        /// </summary>
        public static string GameBinaryDirectory() {
            return GameFolder + @"Bin\";
        }

        /// <summary>
        /// Gets the game binary fullpath.
        /// </summary>
        public static string GameBinaryFilepath() {
            return GameBinaryDirectory() + @"Dual.exe";
        }

        /// <summary>
        /// Gets the game version file fullpath.
        /// This file stores what the game client version is.
        /// </summary>
        public static string GameVersionFilepath() {
            return GameBinaryDirectory() + @"version.txt";
        }
        public static string GameSha1Filepath() {
            return GameBinaryDirectory() + @"sha1.txt";
        }

        /// <summary>
        /// Gets the game data directory.
        /// </summary>
        public static string GameDataDirectory() {
            return GameFolder + @"data\";
        }

        public static string GameDirectory() {
            return GameFolder;
        }

        /// <summary>
        /// Gets the HTML view file relative path (from executable).
        /// </summary>
        public static string HtmlPage() {
            return @"Html\index.html";
        }

        /// <summary>
        /// Returns the feed url for a specific view.
        /// </summary>
        public static string FeedUrl(string view)
        {
            // English feeds have no language segment. Other languages give, for example, FeedHost
            // + "/fr/launcher/news".
            if (Languages.ShortLanguageCode == "en")
            {
                return FeedHost + "/launcher/" + view;
            }

            return FeedHost + "/" + Languages.ShortLanguageCode + "/launcher/" + view;
        }

        /// <summary>
        /// This field is read at call time, so changing it later affects FeedUrl.
        /// </summary>
        public static string FeedHost = @"https://www.feed.example";
    }
}
