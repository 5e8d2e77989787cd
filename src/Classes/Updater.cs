/*
 * Gathers the launcher's download, verification, extraction, patch-cleanup and backup operations
 * behind one ServerInterface subclass. The instance operations forward to a single Downloader that
 * the constructor builds with this updater passed in. The backup and directory-cleaning methods
 * call static Downloader members and use no instance state. GetHttpClient is the only member with
 * its own logic.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WELLELIN.Classes
{
    /// <summary>
    /// Joins the release servers' interface and the downloader for VersionManager.
    /// </summary>
    public class Updater : ServerInterface
    {
        /// <summary>
        /// Built once in the constructor and never replaced; every instance download, check,
        /// extraction and deletion call below goes through it.
        /// </summary>
        private readonly Downloader _downloader;

        public Updater()
        {
            _downloader = new Downloader(this);
        }

        public HttpClient GetHttpClient()
        {
            // Returns a new client on every call with a 90 second timeout; nothing here keeps or
            // disposes it, so the caller owns it.
            return new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(90)
            };
        }

        public Task DownloadArchiveAsync(string url, string filePath, CancellationToken cancellationToken, Action<DownloadStats> onDownloadProgress = null)
        {
            return _downloader.DownloadArchiveAsync(url, filePath, cancellationToken, onDownloadProgress);
        }

        public Task DownloadAndCheckArchiveAsync(string url, string filePath, string sha1Sum, CancellationToken cancellationToken, Action<DownloadStats> onDownloadProgress = null, Action<int> onIntegrityProgress = null)
        {
            return _downloader.DownloadAndCheckArchiveAsync(url, filePath, sha1Sum, cancellationToken, onDownloadProgress, onIntegrityProgress);
        }

        public Task<long> GetArchiveSizeAsync(string url)
        {
            return _downloader.GetArchiveSizeAsync(url);
        }

        public void ExtractArchive(string archivePath, string outputPath, Action<int> onProgress)
        {
            _downloader.ExtractArchive(archivePath, outputPath, onProgress);
        }

        public Task DeletePatchRemovedFilesAsync(string nextHashcommit, string currentHashcommit, Action<int> onProgress)
        {
            return _downloader.DeletePatchRemovedFilesAsync(nextHashcommit, currentHashcommit, onProgress);
        }

        public Task<bool> CheckFilesIntegrityAsync(string outputDir, string hashcommit, IProgress<int> progressReporter)
        {
            return _downloader.CheckFilesIntegrityAsync(outputDir, hashcommit, progressReporter);
        }

        /// <summary>
        /// From here down the methods call static Downloader members, so they behave the same
        /// whatever state this updater's Downloader is in.
        /// </summary>
        public bool CheckBackup(string sourcePath)
        {
            return Downloader.CheckBackup(sourcePath);
        }

        public void CleanBackup(string sourcePath)
        {
            Downloader.CleanBackup(sourcePath);
        }

        public void BackupLauncherBinary(string sourcePath)
        {
            Downloader.BackupLauncherBinary(sourcePath);
        }

        public void CleanArchiveDirectory()
        {
            Downloader.CleanArchiveDirectory();
        }

        public void CleanGameDirectory()
        {
            Downloader.CleanGameDirectory();
        }
    }
}
