/*
 * Computes a file's SHA-1 as a lowercase hex string by streaming the file through the hash in 4
 * MiB chunks, optionally reporting percent progress, and returns an empty string on any failure.
 */
using System;
using System.Threading.Tasks;

namespace WELLELIN.Classes {
    /// <summary>
    /// Helper class to compute the Sha1 of a file.
    /// </summary>
    static class Sha1 {

        /// <summary>
        /// Asynchronous method to compute the Sha1 of a file.
        /// Progress reporting is optional.
        /// </summary>
        public static async Task<string> GetFileSha1Async(string fullFileName, Action<int> onProgress = default(Action<int>)) {
            try {
                byte[] buffer = new byte[4 * 1024 * 1024];
                using (var sha1 = System.Security.Cryptography.SHA1.Create()) {
                    using (var fs = new System.IO.FileStream(fullFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 8192, true)) {
                        var totalBytes = fs.Length;
                        var bytesRead = 0L;

                        int i;
                        while ((i = await fs.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0) {
                            sha1.TransformBlock(buffer, 0, i, null, 0);

                            bytesRead += i;

                            if (onProgress != null) {
                                // Percent of bytes read so far, e.g. 6 MiB of 8 MiB gives 600/8 =
                                // 75; an empty file never enters the loop, so zero length is never
                                // divided by.
                                int p = System.Convert.ToInt32((bytesRead * 100) / totalBytes);
                                onProgress(p);
                            }
                        }

                        // Closes the hash with a zero-length final block; Hash is only readable
                        // after this call.
                        sha1.TransformFinalBlock(buffer, 0, 0);

                        if (onProgress != null) {
                            onProgress(100);
                        }
                    }

                    return BitConverter.ToString(sha1.Hash).ToLower().Replace("-", string.Empty);
                }
            }
            catch (Exception exc) {
                Logging.WriteLine("Could not compute '" + fullFileName + "' sha1: " + exc.ToString());
                // Callers get an empty string instead of an exception when the file is missing or
                // unreadable.
                return "";
            }
        }
    }
}
