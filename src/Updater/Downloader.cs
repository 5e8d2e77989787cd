/*
 * Downloads update archives over HTTP with resume, checks them against sha1 files kept on S3,
 * extracts them into the game directory, and handles the backups and clean-ups around an install.
 * A download first reads the full size, then asks only for the bytes after any partial file
 * already on disk, appending when the server honours the range. DownloadProgress turns chunk sizes
 * into totals, a rate and a percentage for the caller's callback. Integrity checks fetch reference
 * hashes through ServerInterface, and a failed archive check wipes the temp folder so the next try
 * starts from zero. Static helpers keep the lua folder through a clean game install and manage the
 * .old copy of the launcher binary.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

// ReSharper disable PossibleNullReferenceException

namespace WELLELIN.Updater
{
    /// <summary>
    /// Marked Serializable so it can travel inside a binary-formatted object. Percent runs from 0
    /// to 100, and BytesPerSecond is measured over the last sample of more than one second.
    /// </summary>
    [Serializable]
    public class DownloadStats
    {
        public long DownloadedBytes;
        public long TotalBytes;
        public long BytesPerSecond;
        public long Percent;
    }

    public class DownloadProgress
    {
        /// <summary>
        /// Start of the current rate sample and the byte total at that moment; both move only when
        /// a rate is computed.
        /// </summary>
        private DateTime _lastUpdateTime = DateTime.Now;
        private long _lastBytesUpdate;
        public DownloadStats Stats = new DownloadStats();

        /// <summary>
        /// A resumed download starts counted at the bytes already on disk. These add to the
        /// percentage but, being the base of the first rate sample, not to the speed.
        /// </summary>
        public DownloadProgress(long bytesDownloaded, long totalBytes)
        {
            Stats.DownloadedBytes = _lastBytesUpdate = bytesDownloaded;
            Stats.TotalBytes = totalBytes;
        }

        /// <summary>
        /// byteReceived is the size of one read, not a running total, so each chunk must be passed
        /// exactly once.
        /// </summary>
        public void SetProgress(long byteReceived, long totalBytes)
        {
            var now = DateTime.Now;
            var timeDelta = now - _lastUpdateTime;
            Stats.DownloadedBytes += byteReceived;

            // Percent is recomputed on any call more than 300 ms after the last rate sample, and
            // the rate only after more than a second. For example, resuming at 40 MB of 100 MB and
            // reading 15 MB over 1.5 s gives 10 MB/s and Percent 55.
            if (timeDelta.TotalMilliseconds > 300)
            {
                if (timeDelta.TotalSeconds > 1)
                {
                    Stats.BytesPerSecond = Convert.ToInt64((Stats.DownloadedBytes - _lastBytesUpdate) / timeDelta.TotalSeconds);
                    _lastUpdateTime = now;
                    _lastBytesUpdate = Stats.DownloadedBytes;
                }

                // Integer division truncates, so 99.9 percent shows as 99 until the last bytes
                // arrive.
                Stats.Percent = Stats.DownloadedBytes * 100 / totalBytes;
            }
        }
    }

    public class Downloader
    {
        /// <summary>
        /// A single client serves all archive requests, and ranges are set on individual requests
        /// rather than on its default headers.
        /// </summary>
        readonly HttpClient _httpClient;
        private ServerInterface _serverInterface;
        

        public Downloader(ServerInterface serverInterface)
        {
            _httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(90)
            };
            _serverInterface = serverInterface;
        }

        /// <summary>
        /// Try to download an archive and verify the result validity.
        /// </summary>
        /// <param name="url">The URL of the file to download</param>
        /// <param name="filePath">The local path to store the downloaded file</param>
        /// <param name="sha1Sum">The sha1 of the first corresponding .zip.sha1 file on S3 (e.g: client/windows/1234/Dual.zip.sha1)</param>
        /// <param name="cancellationToken">Token used to cancel the download</param>
        /// <exception cref="BusinessException"></exception>
        /// <exception cref="RemoteException"></exception>
        public async Task DownloadAndCheckArchiveAsync(string url, string filePath, string sha1Sum, CancellationToken cancellationToken, Action<DownloadStats> onDownloadProgress = null, Action<int> onIntegrityProgress = null)
        {
            await DownloadArchiveAsync(url, filePath, cancellationToken, onDownloadProgress);

            if (sha1Sum == null)
            {
                Logging.WriteLine($"Missing sha1 sum key, skipping archive validation.");
                return;
            }

            var archiveValid = await CheckArchiveAsync(filePath, sha1Sum, onIntegrityProgress);
            if (!archiveValid)
            {
                Logging.WriteLine("Archive is corrupted. Delete all archives to restart a clean install.");
                // Wiping the whole temp folder removes the bad archive, so the next download finds
                // no partial file and begins at byte 0.
                CleanArchiveDirectory();
                throw new BusinessException(Localization.ERROR_ARCHIVE_INTEGRITY);
            }
        }

        /// <summary>
        /// Reads only the headers; a missing Content-Length gives 0, and the status code is not
        /// checked.
        /// </summary>
        public async Task<long> GetArchiveSizeAsync(string url)
        {
            var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            var totalBytes = response.Content.Headers.ContentLength ?? 0L;
            response.Dispose();
            
            return totalBytes;
        }

        public async Task DownloadArchiveAsync(string url, string filePath, CancellationToken cancellationToken, Action<DownloadStats> onDownloadProgress = null)
        {
            // The length of any partial file already at filePath is the resume offset.
            var startingByte = GetStartingByte(filePath);

            Logging.WriteLine($"Getting archive headers for download from url: {url}");
            // This first request carries no range, so Content-Length is the full file size.
            var startResponse = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            var totalBytes = startResponse.Content.Headers.ContentLength ?? 0L;

            if (startResponse.StatusCode != HttpStatusCode.OK)
            {
                var bodyError = await startResponse.Content.ReadAsStringAsync();
                Logging.WriteLine("Error while downloading archive from url " + url + " got response: " + bodyError);
                throw new RemoteException("Unable to get archive from url " + url+ ".");
            }

            startResponse.Dispose();
            
            Logging.WriteLine($"Downloading archive from url: {url} range: {startingByte} to {totalBytes}");

            // This also covers a server that sent no Content-Length: totalBytes is then 0 and the
            // method returns without downloading anything.
            if (startingByte >= totalBytes)
            {
                Logging.WriteLine("File already downloaded at " + filePath + ".");
                return;
            }

            var progress = new DownloadProgress(startingByte, totalBytes);
            // The range goes with this request only, so that no later request of the shared client asks for a part.
            using (var request = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(startingByte, totalBytes) } })
            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            using (var remoteStream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
            // A server that ignores the range sends the whole file, which replaces the partial one.
            using (Stream localStream = new FileStream(filePath, response.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[1048576];
                var read = 0;
                var iteration = 0;

                while ((read = await remoteStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked only after a read returns data, and the token is not
                    // passed to ReadAsync, so a stalled read is not interrupted.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        localStream.Dispose();
                        remoteStream.Dispose();
                        // Ends the step with the partial file kept, so that the next try resumes it.
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // The chunk is counted before it is written, so the stats can run one chunk
                    // ahead of the file on disk.
                    progress.SetProgress(read, totalBytes);
                        
                    // iteration starts at 0, so the first chunk is reported and then every
                    // hundredth; with reads of up to 1 MiB, that is at most one report per 100
                    // MiB.
                    if (iteration++ % 100 == 0)
                    {
                         onDownloadProgress?.Invoke(progress.Stats);
                    }
                        
                    await localStream.WriteAsync(buffer, 0, read);
                }
                
                localStream.Dispose();
                remoteStream.Dispose();
            }
        }

        /// <summary>
        /// sha1SumKey is an S3 key. The first space-separated token of the remote file is taken as
        /// the hash, as in a sha1sum "hash  name" line, and the comparison is an exact string
        /// match, so letter case must agree.
        /// </summary>
        public async Task<bool> CheckArchiveAsync(string archivePath, string sha1SumKey, Action<int> onProgress)
        {
            Logging.WriteLine("Checking archive");

            var sha1SumData = await _serverInterface.GetTextFromS3(sha1SumKey);
            // An empty checksum file throws instead of returning false, so
            // DownloadAndCheckArchiveAsync leaves the archive in place rather than wiping it.
            if (String.IsNullOrEmpty(sha1SumData))
            {
                throw new RemoteException("Unable to check the archive checksum");
            }

            var remoteChecksum = sha1SumData.Split(' ').FirstOrDefault();
            var localChecksum = await Sha1.GetFileSha1Async(archivePath, onProgress);

            Logging.WriteLine($"Comparing checksums: local '{localChecksum}' vs. remote '{remoteChecksum}'.");

            return localChecksum == remoteChecksum;
        }

        /// <summary>
        /// Download a json file containing the list of file to delete before installing the patch.
        /// Then delete the files.
        /// </summary>
        /// <param name="nextHashcommit">The target patch version</param>
        /// <param name="currentHashcommit">The installed game version</param>
        public async Task DeletePatchRemovedFilesAsync(string nextHashcommit, string currentHashcommit, Action<int> onProgress)
        {
            Logging.WriteLine($"Deleting Files removed for Patch {currentHashcommit} -> {nextHashcommit}");

            // The key is built from the target and installed hashes; for example, target abc and
            // installed def give client/windows/abc/patches/def/deletion-list.
            var fileListUrl = $"client/windows/{nextHashcommit}/patches/{currentHashcommit}/deletion-list";
            Logging.WriteLine($"Fetching deletion list from {fileListUrl}");

            var fromS3 = await _serverInterface.GetTextFromS3(fileListUrl);
            // One path per line, and Trim also drops a trailing carriage return. Split always
            // returns at least one element, so totalItems is never 0. Blank lines are skipped for
            // deletion but still count toward progress, so the last entry always reports 100.
            var entries = fromS3.Split('\n').ToList();
            int totalItems = entries.Count;
            int currentItem = 0;

            foreach (var fileListKey in entries)
            {
                var key = fileListKey.Trim();
                if (key.Length != 0)
                {
                    Logging.WriteLine("Deleting " + key);
                    
                    // Every Dual\ is removed and the rest is appended to GameDirectory without a
                    // separator, so GameDirectory must end with one.
                    key = Consts.GameDirectory() + key.Replace("Dual\\", "");
                    // An entry can name either a folder or a file, and each goes to the matching
                    // delete.
                    if (Directory.Exists(key))
                    {
                        Archive.TryDeleteDirectory(key);
                    }
                    else
                    {
                        Archive.TryDelete(key);
                    }
                }

                ++currentItem;
                var percent = currentItem * 100 / totalItems;
                // onProgress is invoked without a null check, so callers must pass one.
                onProgress.Invoke(percent);
            }

            Logging.WriteLine($"Deleted {entries.Count} Files for Patch {currentHashcommit} -> {nextHashcommit}");
        }

        /// <summary>
        /// Removes every archive in the temp folder, partial downloads included, so every later
        /// download restarts from zero.
        /// </summary>
        public static void CleanArchiveDirectory()
        {
            if (Directory.Exists(Consts.TempFolder()))
            {
                Logging.WriteLine($"Cleaning up the Archive directory ({Consts.TempFolder()})");
                Archive.TryDeleteDirectory(Consts.TempFolder());
            }
        }

        /// <summary>
        /// Returns a temp copy path when there were files to copy, an empty string when the folder
        /// was missing or empty, and null when a step failed. Excluded files are deleted from disk
        /// before the copy, not merely left out of it.
        /// </summary>
        static string BackupFiles(string directory, List<string> excludedFiles)
        {
            var tmpBackupPath = "";

            try
            {
                foreach (var excludedFile in excludedFiles)
                {
                    Archive.TryDelete(excludedFile);
                }
                
                if (Directory.Exists(directory) && Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length > 0)
                {
                    // A random name under the system temp folder keeps the copy outside the game
                    // directory that is about to be deleted.
                    tmpBackupPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    if (!Archive.CopyFolder(directory, tmpBackupPath))
                    {
                        throw new IOException($"Could not copy {directory} to {tmpBackupPath}");
                    }
                }
            }
            catch (Exception e)
            {
                Logging.WriteLine($"Failed to backup Lua directory ({directory}) : {e}");
                return null;
            }

            return tmpBackupPath;
        }
        
        public static void CleanGameBinaryDirectory()
        {
            if (Directory.Exists(Consts.GameBinaryDirectory()))
            {
                Logging.WriteLine($"Cleaning up the Game Binary directory ({Consts.GameBinaryDirectory()})");
                Archive.TryDeleteDirectory(Consts.GameBinaryDirectory());
            }
        }

        /// <summary>
        /// Wipes the game directory but keeps data\lua: it copies that folder out, deletes
        /// everything, then copies it back.
        /// </summary>
        public static void CleanGameDirectory()
        {
            var gameDirectory = Consts.GameDirectory();

            if (System.IO.Directory.Exists(gameDirectory))
            {
                // Concatenated without a separator, so this also relies on GameDirectory ending
                // with one.
                var luaDirectory = gameDirectory + @"data\lua";
                var backupTempPath = BackupFiles(luaDirectory, new List<string>());
                if (backupTempPath == null)
                {
                    // The game directory, and the user's lua files in it, stay when they could not be saved.
                    return;
                }

                Logging.WriteLine("Cleaning up the Game directory (" + gameDirectory + ")");
                Archive.TryDeleteDirectory(Consts.GameDirectory());
                
                // An empty path means there was nothing to back up, so nothing is restored.
                if (backupTempPath.Length > 0)
                {
                    Archive.CopyFolder(backupTempPath, luaDirectory);
                }
            }
        }

        /// <summary>
        /// For example, Launcher.exe becomes Launcher.exe.old in the same folder.
        /// </summary>
        public static string BackupName(string sourcePath)
        {
            return sourcePath + ".old";
        }

        /// <summary>
        /// True only when both the live file and its .old copy exist.
        /// </summary>
        public static bool CheckBackup(string sourcePath)
        {
            var backupPath = BackupName(sourcePath);
            return System.IO.File.Exists(sourcePath) && System.IO.File.Exists(backupPath);
        }

        public static void CleanBackup(string sourcePath)
        {
            var backupPath = BackupName(sourcePath);
            // The backup is removed only while the live file exists, so it is never deleted while
            // it is the only copy.
            if (System.IO.File.Exists(sourcePath) && System.IO.File.Exists(backupPath))
            {
                Archive.TryDelete(backupPath);
            }
        }

        /// <summary>
        /// Moves the live binary to its .old name so a new one can take its place. Failures are
        /// logged, not thrown, so the caller carries on even if the file stayed where it was.
        /// </summary>
        public static void BackupLauncherBinary(string sourcePath)
        {
            var backupPath = BackupName(sourcePath);
            Logging.WriteLine($"Moving {sourcePath} to {backupPath}.");
            if (System.IO.File.Exists(backupPath))
            {
                try
                {
                    Archive.TryDelete(backupPath, 50);
                }
                catch (Exception e)
                {
                    Logging.WriteLine($"Unable to remove the previous backup of {sourcePath}. Will try to override it anyway. Exception: {e}");
                }
            }

            try
            {
                File.Move(sourcePath, backupPath);
            }
            catch (Exception e)
            {
                Logging.WriteLine($"Error while moving {sourcePath} to the backup path. Exception: {e}");
            }
        }

        /// <summary>
        /// Extracts every entry with up to three tries each, creating folders as needed and
        /// overwriting existing files; progress advances one step per entry, files and folders
        /// alike.
        /// </summary>
        public void ExtractArchive(string archivePath, string outputPath, Action<int> onProgress)
        {
            Logging.WriteLine("Extracting archive " + archivePath + " to " + outputPath);

            using (var archive = ZipFile.OpenRead(archivePath))
            {
                var currentItem = 0;
                var totalItems = archive.Entries.Count;
                var createdPaths = new HashSet<string>();
                
                foreach (var entry in archive.Entries)
                {
                    int tries = 0;
                    while (true)
                    {
                        // Every Dual/ and cache/ in the path is removed, so Dual/cache/data/a.bin
                        // lands at data/a.bin under outputPath.
                        var key = entry.FullName.Replace("Dual/", "").Replace("cache/", "");
                        var file = Path.Combine(outputPath, key);
                        
                        try
                        {
                            // An entry with an empty name is a folder entry, since its full name
                            // ends in a slash.
                            if (String.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(file);
                                if (!createdPaths.Contains(file))
                                {
                                    createdPaths.Add(file);
                                }

                                break;
                            }

                            var directory = Path.GetDirectoryName(file);
                            // createdPaths saves a CreateDirectory call for each further file in a
                            // folder already seen.
                            if (!String.IsNullOrEmpty(directory) && !createdPaths.Contains(directory))
                            {
                                Directory.CreateDirectory(directory);
                                createdPaths.Add(directory);
                            }
                            
                            entry.ExtractToFile(file, true);
                            break;
                        }
                        catch (Exception ex)
                        {
                            // tries goes 0, 1, 2: the third failure logs and rethrows, while
                            // earlier ones wait 100 ms and retry the same entry.
                            if (tries == 2)
                            {
                                Logging.WriteLine("Could not extract file " + key + " to " + file + ": " + ex.ToString());
                                throw ex;
                            }
                            Thread.Sleep(100);
                        }

                        ++tries;
                    }

                    ++currentItem;
                    
                    if (onProgress != null)
                    {
                        // An empty archive never reaches this line, so totalItems is at least 1
                        // here.
                        var percent = currentItem * 100 / totalItems;
                        onProgress.Invoke(percent);
                    }
                }
            }
        }

        /// <summary>
        /// Checks every file listed in the build's Dual.sha1.json, a map from relative path to
        /// sha1, and returns false at the first missing or mismatched file. An empty map returns
        /// true. Progress is reported only for files that pass.
        /// </summary>
        public async Task<bool> CheckFilesIntegrityAsync(string outputDir, string hashcommit, IProgress<int> progressReporter)
        {
            Logging.WriteLine("Checking files integrity");

            var key = $"client/windows/{hashcommit}/Dual.sha1.json";
            Logging.WriteLine($"Verifying files integrity against checksums in {Embed.AWSBucket}:{key}");
            var remoteReferences = JsonConvert.DeserializeObject<Dictionary<string, string>>(await _serverInterface.GetTextFromS3(key));

            var currentItem = 0;
            var totalItems = remoteReferences.Count;
            Logging.WriteLine($"{totalItems} files to check.");

            foreach (var reference in remoteReferences)
            {
                // Keys carry a Dual\ prefix that the extracted layout leaves out, matching how
                // ExtractArchive strips Dual/.
                var filepath = Path.Combine(outputDir, reference.Key.Replace("Dual\\", ""));
                if (!File.Exists(filepath))
                {
                    Logging.WriteLine($"Missing file {filepath}");
                    return false;
                }

                var localChecksum = await Sha1.GetFileSha1Async(filepath);
                if (localChecksum != reference.Value)
                {
                    Logging.WriteLine($"{reference.Key}: Invalid checksum. local: {localChecksum} vs remote: {reference.Value}");
                    return false;
                }

                ++currentItem;
                var percent = currentItem * 100 / totalItems;
                progressReporter.Report(percent);
            }

            return true;
        }

        /// <summary>
        /// With no partial file the download starts at byte 0, and the temp folder is created
        /// first.
        /// </summary>
        private static long GetStartingByte(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Directory.CreateDirectory(Consts.TempFolder());
                return 0;
            }

            return new FileInfo(filePath).Length;
        }
    }
}
