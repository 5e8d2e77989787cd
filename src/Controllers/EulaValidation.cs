/*
 * Decides whether the user must accept the current end-user licence agreement before going on. The
 * version of the agreement is taken from the Last-Modified header of the English document and
 * compared with the version stored in settings after the last acceptance. When they differ, the
 * document for the current UI language is downloaded and shown, and acceptance stores the new
 * version.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using WELLELIN.View;

namespace WELLELIN.Controllers
{
    class EulaValidation
    {
        private readonly HttpClient _httpEula;
        /// <summary>
        /// Maps culture codes to agreement URLs from settings; any language code not listed here
        /// falls back to the English URL in CheckValidatedEulaAsync.
        /// </summary>
        static Dictionary<String, String> _eulaUrls = new Dictionary<string, string>
        {
            { "en-US", Properties.Settings.Default.EULA_en },
            { "fr-FR", Properties.Settings.Default.EULA_fr },
            { "de-DE", Properties.Settings.Default.EULA_de },
        };

        public EulaValidation()
        {
            _httpEula = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(90),
            };
        }

        /// <summary>
        /// Returns the document's Last-Modified time in UTC as a version string, or defaultValue
        /// when the status is not OK, when the header is absent, or when an HttpRequestException is
        /// thrown; other exceptions, such as the timeout from the 90-second client, reach the
        /// caller.
        /// </summary>
        public async Task<string> GetLastModifiedDate(string url, string defaultValue = "")
        {
            try
            {
                using (var httpResponse = await _httpEula.GetAsync(url))
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Write how Unity defines the EULA version (yyyy.mm.dd)
                        if (httpResponse.Content.Headers.LastModified.HasValue)
                        {
                            DateTime dt = httpResponse.Content.Headers.LastModified.Value.UtcDateTime;
                            // Month and day are not zero-padded, so month 3 and day 5 end the
                            // string with ".3.5"; the stored version is compared with this exact
                            // text.
                            return $"{dt.Year}.{dt.Month}.{dt.Day}";
                        }
                    }
                    Logging.WriteLine($"Error while checking last modified date from {url}\nStatusCode: {httpResponse.StatusCode}");
                    return defaultValue;
                }
            }
            catch (HttpRequestException e)
            {
                Logging.WriteLine($"Error while checking last modified date from {url}\nError: {e}");
                return defaultValue;
            }
        }

        public async Task<bool> CheckValidatedEulaAsync()
        {
            // Will return empty string on error
            string EULAVersion = await GetLastModifiedDate(Properties.Settings.Default.EULA_en, "");
            // If no version can be read, the check passes without showing anything.
            if (string.IsNullOrEmpty(EULAVersion))
            {
                return true;
            }

            if (Properties.Settings.Default.ValidatedEula == EULAVersion)
            {
                return true;
            }

            // Only the displayed document is localized; the version always comes from the English
            // URL.
            string url = Properties.Settings.Default.EULA_en;
            if (_eulaUrls.ContainsKey(Languages.CurrentLanguageCode))
            {
                url = _eulaUrls[Languages.CurrentLanguageCode];
            }
            Logging.WriteLine("Checking EULA validated at url " + url);
            // Download errors here are not caught and propagate to the caller; the stream stays
            // open while the dialog shows it.
            using (var stream = await _httpEula.GetStreamAsync(url))
            if (EULAMessageBox.ShowRichTextStream("Confirm Eula", stream) == MessageBoxResult.Yes)
            {
                Logging.WriteLine("User accepted updated EULA, proceeding");
                Properties.Settings.Default.ValidatedEula = EULAVersion;
                Properties.Settings.Default.Save();
                return true;
            }
            Logging.WriteLine("User declined updated EULA, canceling");
            return false;
        }
    }
}
