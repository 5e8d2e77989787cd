/*
 * Static helpers for the updater. They wait asynchronously for a process to exit, choose between a
 * full game download and a patch from the installed version, read the installed game's version
 * files, and build versioned archive names.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WELLELIN.Updater
{
    public static class Common
    {
        /// <summary>
        /// Polls HasExited every 100 ms. Cancelling the token makes Task.Delay throw, so the task
        /// ends cancelled instead of returning an exit code.
        /// </summary>
        public static async Task<int> WaitForExitAsync(this System.Diagnostics.Process process, CancellationToken cancellationToken)
        {
            while (!process.HasExited)
            {
                await Task.Delay(100, cancellationToken);
            }

            return process.ExitCode;
        }

        /// <summary>
        /// A patch from the installed version takes precedence over the full archive. The full
        /// version object is built in every case but returned only when no patch matches.
        /// </summary>
        public static GameVersion GetGameVersionObject(ApiGame versionsGame)
        {
            GameVersion fullVersion = new GameVersion
            {
                Hashcommit = versionsGame.GameHashcommit,
                Sha1Sum = versionsGame.GameSha1Sum,
                Url = versionsGame.GameUrl,
                IsPatch = false
            };

            var gamePatchVersion = GetGamePatchVersionObject(versionsGame);
            if (gamePatchVersion != null)
            {
                Logging.WriteLine($"Target game version update is a patch {versionsGame.GameVersion} (from={gamePatchVersion.Hashcommit} to={versionsGame.GameHashcommit})");
                return gamePatchVersion;
            }
            
            Logging.WriteLine($"Target game version update is a full version {versionsGame.GameVersion} (sha1={versionsGame.GameHashcommit})");
            return fullVersion;
        }

        /// <summary>
        /// Matches a patch whose key equals either the installed sha1 or the installed version
        /// text. With no game installed both are null, so no key matches, and FirstOrDefault yields
        /// a default pair whose Value is null, meaning no patch.
        /// </summary>
        public static GameVersion GetGamePatchVersionObject(ApiGame versionGame)
        {
            var gameSha1 = GetGameSha1();
            var gameVersion = GetGameVersion();
            return versionGame.GamePatches
                .Where((p) => p.Key == gameSha1 || p.Key == gameVersion)
                .FirstOrDefault().Value;
        }

        public static string GetGameSha1()
        {
            // A missing or empty game directory counts as no install, whether or not the sha1 file
            // exists.
            if (!System.IO.Directory.Exists(Consts.GameDirectory()) || System.IO.Directory.EnumerateFileSystemEntries(Consts.GameDirectory()).Count() == 0)
            {
                return null;
            }
            
            var file = Consts.GameSha1Filepath();
            return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file).Trim() : null;
        }

        public static string GetGameVersion()
        {
            if (!System.IO.Directory.Exists(Consts.GameDirectory()) || System.IO.Directory.EnumerateFileSystemEntries(Consts.GameDirectory()).Count() == 0)
            {
                return null;
            }
            
            var file = Consts.GameVersionFilepath();
            return System.IO.File.Exists(file) ? System.IO.File.ReadAllText(file).Trim() : null;
        }

        public static void LogGameVersion()
        {
            if(string.IsNullOrEmpty(GetGameVersion()))
            {
                Logging.WriteLine("No current Client version found");
            }
            else
            {
                Logging.WriteLine($"Current Client version is {GetGameVersion()} (sha1={GetGameSha1()})");
            }
        }

        /// <summary>
        /// Inserts the version before every .zip in the name, so Launcher.zip with 1.2 becomes
        /// Launcher-1.2.zip; a name without .zip comes back unchanged.
        /// </summary>
        public static string ArchiveVersionName(string name, string version)
        {
            return name.Replace(".zip", $"-{version}.zip");
        }
    }
}
