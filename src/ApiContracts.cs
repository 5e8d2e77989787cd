/*
 * Defines the JSON shapes exchanged with the launcher's web services: a server-status report
 * listing named services, a game release record with download URL, SHA-1 checksum and a map of
 * patch entries, a launcher release record with optional EULA and prerequisite installer links,
 * and a date-and-hash pair. The classes hold no logic. DataContract and DataMember map each member
 * to its lowercase JSON key. Members marked IsRequired make deserialization fail when their key is
 * absent.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

using WELLELIN.Classes;

namespace WELLELIN
{
    /// <summary>
    /// One named service and its status, held in ApiServerStatus.Services.
    /// </summary>
    [DataContract]
    public class ApiServiceStatus
    {
        [DataMember(Name = "name", IsRequired = true)]
        public string Name;

        [DataMember(Name = "status", IsRequired = true)]
        public ServerStatus Status;
    }

    [DataContract]
    public class ApiServerStatus
    {
        /// <summary>
        /// Kept as the raw string from the payload; no date parsing happens here.
        /// </summary>
        [DataMember(Name = "lastCheckedAt", IsRequired = true)]
        public string LastCheckedAt;

        [DataMember(Name = "services", IsRequired = true)]
        public List<ApiServiceStatus> Services;
    }

    [DataContract]
    public class ApiGame
    {
        /// <summary>
        /// Optional, so it stays null when the payload omits it, unlike the required fields below.
        /// </summary>
        [DataMember(Name = "cdn_cache_url", IsRequired = false)]
        public string CDNCacheUrl;

        [DataMember(Name = "game_updated", IsRequired = true)]
        public string GameUpdated;

        [DataMember(Name = "game_version", IsRequired = true)]
        public string GameVersion;

        [DataMember(Name = "game_hashcommit", IsRequired = true)]
        public string GameHashcommit;

        [DataMember(Name = "game_url", IsRequired = true)]
        public string GameUrl;

        [DataMember(Name = "game_sha1sum", IsRequired = true)]
        public string GameSha1Sum;
        
        /// <summary>
        /// Keyed by a string from the payload; each value carries its own download URL, commit hash
        /// and checksum.
        /// </summary>
        [DataMember(Name = "game_patches", IsRequired = true)]
        public Dictionary<string, GameVersion> GamePatches;
    }

    [DataContract]
    public class ApiLauncher
    {
        [DataMember(Name = "cdn_cache_url", IsRequired = false)]
        public string CDNCacheUrl;

        [DataMember(Name = "launcher_updated", IsRequired = true)]
        public string LauncherUpdated;

        [DataMember(Name = "launcher_version", IsRequired = true)]
        public string LauncherVersion;

        [DataMember(Name = "launcher_hashcommit", IsRequired = true)]
        public string LauncherHashcommit;

        [DataMember(Name = "launcher_url", IsRequired = true)]
        public string LauncherUrl;

        /// <summary>
        /// Unlike the game record, the checksum is optional here and may be null after
        /// deserialization.
        /// </summary>
        [DataMember(Name = "launcher_sha1sum", IsRequired = false)]
        public string LauncherSha1Sum;

        [DataMember(Name = "eula_version", IsRequired = false)]
        public string EulaVersion;

        /// <summary>
        /// String-to-string map of EULA links, null when the key is absent.
        /// </summary>
        [DataMember(Name = "eula_urls", IsRequired = false)]
        public Dictionary<string, string> EulaUrls;

        [DataMember(Name = "dotnet_installer_url", IsRequired = false)]
        public string DotNetInstallerUrl;

        [DataMember(Name = "webview2_required_version", IsRequired = false)]
        public string Webview2RequiredVersion;

        [DataMember(Name = "webview2_installer_url", IsRequired = false)]
        public string Webview2InstallerUrl;

        [DataMember(Name = "vcredist_installer_url", IsRequired = false)]
        public string VCRedistInstallerUrl;
    }

    /// <summary>
    /// One downloadable entry, used as the value type of ApiGame.GamePatches.
    /// </summary>
    [DataContract]
    public class GameVersion
    {
        [DataMember(Name = "url", IsRequired = true)]
        public string Url { get; set; }

        [DataMember(Name = "hashcommit", IsRequired = true)]
        public string Hashcommit { get; set; }

        [DataMember(Name = "sha1sum", IsRequired = true)]
        public string Sha1Sum { get; set; }

        /// <summary>
        /// Default true
        /// </summary>
        [DataMember(Name = "is_patch", IsRequired = false)]
        public bool IsPatch { get; set; } = true;
    }

    /// <summary>
    /// Inside namespace WELLELIN, this name hides System.Version.
    /// </summary>
    [DataContract]
    public class Version
    {
        [DataMember(Name = "date", IsRequired = true)]
        public string Date { get; set; }

        [DataMember(Name = "hash", IsRequired = true)]
        public string Hash { get; set; }
    }
}
