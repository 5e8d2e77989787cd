/*
 * Talks to the update servers: the server status and news feed over HTTP, and update manifests,
 * checksums and version lists read as text from an S3 bucket. GetRemoteVersionsAsync fetches the
 * launcher and game manifests for the configured stages. When a forced version is configured, it
 * replaces each manifest with one built from the versions.json list. Text reads reject XML bodies,
 * so callers get either content or an exception.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;

// ReSharper disable PossibleNullReferenceException

namespace WELLELIN.Updater
{

    /// <summary>
    /// Result of GetRemoteVersionsAsync; a field stays null when its fetch failed.
    /// </summary>
    public class ApiObjects
    {
        public ApiLauncher versionsLauncher;

        public ApiGame versionsGame;
    }

    public class ServerInterface
    {
        readonly HttpClient _httpStatus;
        readonly HttpClient _httpNews;
        private readonly AmazonS3Client _s3Client;

        public ServerInterface()
        {
            _httpStatus = new HttpClient()
            {
                Timeout = System.TimeSpan.FromSeconds(90)
            };

            _httpNews = new System.Net.Http.HttpClient()
            {
                Timeout = System.TimeSpan.FromSeconds(90)
            };
            
            // Credentials and region come from Embed, and every object read goes to the bucket
            // named there.
            _s3Client = new AmazonS3Client(Embed.AWSAccessKey, Embed.AWSAccessSecret, RegionEndpoint.GetBySystemName(Embed.AWSRegion));
        }
        
        /// <summary>
        /// Only a 200 counts as available. Network errors and timeouts, which HttpClient raises as
        /// TaskCanceledException, give false; other exceptions still propagate.
        /// </summary>
        public async Task<bool> CheckFeedAvailable(string view)
        {
            try
            {
                using (var response = await _httpNews.GetAsync(Consts.FeedUrl(view)))
                {
                    return response.StatusCode == System.Net.HttpStatusCode.OK;
                }
            }
            catch (System.Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Logging.WriteLine($"Error while checking newsfeed availability\nError: {ex}");
                return false;
            }
        }

        public async Task<ApiServerStatus> GetServerStatusAsync()
        {
            try
            {
                using (var response = await _httpStatus.GetAsync(Properties.Settings.Default.ServerStatusUrl))
                {
                    var body = await response.Content.ReadAsStringAsync();

                    // A body starting with an XML declaration is taken as an error page rather
                    // than a status.
                    if (body.StartsWith("<?xml"))
                    {
                        Logging.WriteLine("Unable to get valid json status from " + Properties.Settings.Default.ServerStatusUrl + "\nResponse: " + body);

                        return null;
                    }
                    
                    try
                    {
                        // An XML body, bad JSON and the network failures caught below all give
                        // null, so null means the status is unknown.
                        return Newtonsoft.Json.JsonConvert.DeserializeObject<ApiServerStatus>(body);
                    }
                    catch (System.Exception ex)
                    {
                        Logging.WriteLine($"Unable to get valid json status from {Properties.Settings.Default.ServerStatusUrl}\nResponse: {body}\nError: {ex}");
                        return null;
                    }
                }
            }
            catch (System.Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                Logging.WriteLine($"Error while fetching server status\nError: {ex}");

                return null;
            } 
        }

        /// <summary>
        /// Returns the raw response, which the caller owns and must dispose; the S3 client throws
        /// for missing keys and access errors.
        /// </summary>
        public async Task<GetObjectResponse> GetFromS3(string key)
        {
            var request = new GetObjectRequest()
            {
                BucketName = Embed.AWSBucket,
                Key = key,
            };

            return await _s3Client.GetObjectAsync(request);
        }
    
        public async Task<string> GetTextFromS3(string key)
        {
            using (var response = await GetFromS3(key))
            using (var responseStream = new StreamReader(response.ResponseStream))
            {
                var body = await responseStream.ReadToEndAsync();

                // A body starting with an XML declaration is treated as an S3 error document and
                // turned into RemoteException.
                if (body.StartsWith("<?xml"))
                {
                    throw new RemoteException("Unable to get valid object from S3 "+Embed.AWSBucket+":"+key+"\nResponse: " + body);
                }
                
                return body;
            }
        }

        /// <summary>
        /// Only the mydu stage has its own prefix; every other stage shares launcher/windows.
        /// </summary>
        public static string GetLauncherS3Path(string stage)
        {
            if (stage == "mydu")
            {
                return "myDU-launcher/windows";
            }
            return "launcher/windows";
        }

        public async Task<ApiLauncher> GetApiLauncherAsync()
        {
            var environment = Consts.LauncherStage;
            var bucketDirectory = GetLauncherS3Path(environment);
            // For example, stage beta reads launcher/windows/beta.json, and stage mydu reads
            // myDU-launcher/windows/mydu.json.
            return JsonConvert.DeserializeObject<ApiLauncher>(await GetTextFromS3(bucketDirectory+"/"+environment+ ".json"));
        }

        public async Task<ApiGame> GetApiGameAsync()
        {
            var environment = Consts.ClientStage;
            // The game manifest key is client/windows/ followed by the stage and .json, with no
            // special case for mydu.
            return JsonConvert.DeserializeObject<ApiGame>(await GetTextFromS3("client/windows/"+environment + ".json"));
        }

        /// <summary>
        /// Looks the version up in the stage's versions.json, keyed by stage and then version, and
        /// builds the download URL and sha1 key from its Hash. An unknown stage or version throws
        /// KeyNotFoundException. For stage beta and hash abc, the URL ends in
        /// /beta/abc/Launcher.zip and the sha1 key is launcher/windows/beta/abc/Launcher.zip.sha1.
        /// </summary>
        public async Task<ApiLauncher> CreateApiLauncherFromVersionAsync(ApiLauncher sourceApiLauncher, string version)
        {
            var apiLauncher = new ApiLauncher();
            apiLauncher.LauncherVersion = version;
            var s3Path = GetLauncherS3Path(Consts.LauncherStage);
            var response = await GetTextFromS3(s3Path+"/"+Consts.LauncherStage + "/" + "versions.json");
            var versions = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Version>>>(response)[Consts.LauncherStage];
            
            var s3LauncherPath = Consts.LauncherStage + "/" + versions[version].Hash;
            apiLauncher.LauncherHashcommit = versions[version].Hash;
            // The URL goes through the fetched manifest's CDN, while the sha1 stays an S3 key,
            // which CheckArchiveAsync reads from the bucket.
            apiLauncher.LauncherUrl = sourceApiLauncher.CDNCacheUrl + "/" + s3LauncherPath + "/" + "Launcher.zip";
            apiLauncher.LauncherSha1Sum = s3Path+"/" + s3LauncherPath + "/" + "Launcher.zip.sha1";
            
        
            return apiLauncher;
        }

        public async Task<ApiGame> CreateApiGameFromVersionAsync(ApiGame sourceApiGame, string version)
        {
            var apiGame = new ApiGame();
            apiGame.GameVersion = version;
            // Same lookup as for the launcher, but from client/windows/versions.json, with no
            // stage in the path.
            var response = await GetTextFromS3("client/windows/versions.json");
            var versions = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Version>>>(response)[Consts.ClientStage];
            
            var s3GamePath = versions[version].Hash;
            apiGame.GameHashcommit = versions[version].Hash;
            apiGame.GameUrl = sourceApiGame.CDNCacheUrl + "/" + s3GamePath + "/" + "Dual.zip";
            apiGame.GameSha1Sum = "client/windows/" + s3GamePath + "/" + "Dual.zip.sha1";
            // An empty patch map makes GetGameVersionObject always choose the full archive for a
            // forced version.
            apiGame.GamePatches = new Dictionary<string, GameVersion>();
            
            return apiGame;
        }

        public async Task<ApiObjects> GetRemoteVersionsAsync(System.Action<System.Exception, string> onException)
        {
            var versions = new ApiObjects
            {
                versionsLauncher = null,
                versionsGame = null
            };

            try
            {
                // The launcher is fetched first. If it throws, the game manifest is never tried;
                // if only the game fetch throws, the launcher result is kept.
                versions.versionsLauncher = await GetApiLauncherAsync();
                versions.versionsGame = await GetApiGameAsync();
            }
            catch (System.Exception ex)
            {
                // onException receives the exception and a localized message and must not be null;
                // the method still returns the partly filled result.
                onException.Invoke(ex, Localization.ERROR_REACH_SERVER);
            }

            // A forced version is built on the fetched one, so it is skipped when the fetch failed.
            if (!System.String.IsNullOrEmpty(Consts.ForceUpdateLauncherTo) && versions.versionsLauncher != null)
            {
                versions.versionsLauncher = await CreateApiLauncherFromVersionAsync(versions.versionsLauncher, Consts.ForceUpdateLauncherTo);
            }

            if (!System.String.IsNullOrEmpty(Consts.ForceUpdateGameTo) && versions.versionsGame != null)
            {
                versions.versionsGame = await CreateApiGameFromVersionAsync(versions.versionsGame, Consts.ForceUpdateGameTo);
            }
            
            return versions;
        }
    }
}
