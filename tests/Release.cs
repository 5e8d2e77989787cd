using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WELLELIN.Tests
{
    /// <summary>
    /// Lays out, at run time, the files that the release stand-in serves, and points the launcher
    /// at it: the AWS SDK through AWS_ENDPOINT_URL_S3, the archives through the URLs in the JSON.
    /// </summary>
    static class Release
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "release-" + Path.GetRandomFileName());
        public static readonly ReleaseServer.ReleaseServer Server;

        static Release()
        {
            Directory.CreateDirectory(Root);
            Server = new ReleaseServer.ReleaseServer(Root);
            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", Server.Url);
            Languages.ChangeLanguage("en-US");
            // Under Mono the registry is a file store: the prerequisites read as installed.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                key.SetValue("Release", 528040);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
                key.SetValue("Bld", 30000);
        }

        public static string Url => Server.Url;

        /// <summary>Removes the installed game and the downloaded archives.</summary>
        public static void Reset()
        {
            Downloader.CleanGameDirectory();
            Downloader.CleanArchiveDirectory();
        }

        public static void Put(string path, byte[] content)
        {
            var file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }

        public static void Put(string path, string content) => Put(path, Encoding.UTF8.GetBytes(content));

        public static void PutS3(string key, object content) => Put(Embed.AWSBucket + "/" + key, content as string ?? JsonConvert.SerializeObject(content));

        public static string Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
                return BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "").ToLower();
        }

        public static byte[] Zip(params (string Name, byte[] Data)[] entries)
        {
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                    foreach (var entry in entries)
                        using (var output = zip.CreateEntry(entry.Name).Open())
                            output.Write(entry.Data, 0, entry.Data.Length);
                return stream.ToArray();
            }
        }

        public static (string, byte[])[] Files(params string[] namesAndTexts)
        {
            return Enumerable.Range(0, namesAndTexts.Length / 2)
                .Select(i => (namesAndTexts[2 * i], Encoding.UTF8.GetBytes(namesAndTexts[2 * i + 1]))).ToArray();
        }

        /// <summary>Serves an archive on the CDN and its checksum in the bucket; gives its URL.</summary>
        public static string PublishArchive(string cdnPath, byte[] zip, string sha1Key)
        {
            Put("cdn/" + cdnPath, zip);
            PutS3(sha1Key, Sha1(zip) + "  " + Path.GetFileName(cdnPath));
            return Url + "/cdn/" + cdnPath;
        }

        public static void PublishLauncher(string version = null, string url = null, string sha1Key = null)
        {
            PutS3("launcher/windows/prod.json", new
            {
                cdn_cache_url = Url + "/cdn/launcher",
                launcher_updated = "2026-12-01",
                launcher_version = version ?? Embed.LauncherVersion,
                launcher_hashcommit = version == null ? Embed.LauncherHashcommit : "next",
                launcher_url = url ?? Url + "/cdn/launcher/Launcher.zip",
                launcher_sha1sum = sha1Key,
            });
        }

        /// <summary>
        /// Publishes a full game version: Dual.zip of the given files with its .sha1, the files'
        /// Dual.sha1.json, and client/windows/prod.json with the given patches. Gives the archive.
        /// </summary>
        public static byte[] PublishGame(string version, string hash, (string Name, byte[] Data)[] files, object patches = null)
        {
            var zip = Zip(files);
            var url = PublishArchive($"client/{hash}/Dual.zip", zip, $"client/windows/{hash}/Dual.zip.sha1");
            PutS3($"client/windows/{hash}/Dual.sha1.json", files.ToDictionary(f => f.Name.Replace("/", "\\"), f => Sha1(f.Data)));
            PutS3("client/windows/prod.json", new
            {
                cdn_cache_url = Url + "/cdn/client",
                game_updated = "2026-12-01",
                game_version = version,
                game_hashcommit = hash,
                game_url = url,
                game_sha1sum = $"client/windows/{hash}/Dual.zip.sha1",
                game_patches = patches ?? new { },
            });
            return zip;
        }
    }
}
