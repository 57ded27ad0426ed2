/*
 * Downloads a file from a URL to a local path, making up to three attempts. DownloadFile rewrites
 * the URL, hands the transfer to DownloadFileWeb, logs every failure through SQLiteUtils, and
 * after a 404 escapes the file name before the next try. DownloadFileWeb uses MyWebClient with the
 * default system proxy when one exists. The class also holds an MD5 hex helper and a request probe
 * whose outcome is discarded.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.Util {
    internal static class StaticFileDownloader {
        /// <summary>
        /// Downloads the file.
        /// </summary>
        /// <param name="sourceURL">Source URL.</param>
        /// <param name="destinationPath">Destination path.</param>
        /// <param name="ignoreHash">if set to <c>true</c> [ignore hash].</param>
        public static void DownloadFile(string sourceURL, string destinationPath, bool ignoreHash = true) {
            var maxRetry = 3;
            var originalSourceURL = sourceURL;
            for (var attempt = 0; attempt < maxRetry; attempt++) {
                try {
                    // Each of the three checks finds its fixed fragment case-insensitively, by
                    // lowercasing with the invariant culture, and removes its first occurrence
                    // from the original-case URL; these rewrites run again on every attempt.
                    if (sourceURL.ToLower(CultureInfo.InvariantCulture).Contains("/netsource/cyrorel/v4/ellalixw2pfiles2/")) sourceURL = sourceURL.Remove(sourceURL.ToLower(CultureInfo.InvariantCulture).IndexOf("/netsource/cyrorel/v4/ellalixw2pfiles2/", StringComparison.Ordinal), "/netsource/cyrorel/v4/ellalixw2pfiles2/".Length);
                    if (sourceURL.ToLower(CultureInfo.InvariantCulture).Contains("http://storefront.example/files/")) sourceURL = sourceURL.Remove(sourceURL.ToLower(CultureInfo.InvariantCulture).IndexOf("http://storefront.example/files/", StringComparison.Ordinal), "http://storefront.example/files/".Length);
                    if (sourceURL.ToLower(CultureInfo.InvariantCulture).Contains("http:/storefront.example/files/")) sourceURL = sourceURL.Remove(sourceURL.ToLower(CultureInfo.InvariantCulture).IndexOf("http:/storefront.example/files/", StringComparison.Ordinal), "http:/storefront.example/files/".Length);
                    DownloadFileWeb(sourceURL, destinationPath);
                    // Setting attempt to maxRetry ends the loop after a success.
                    attempt = maxRetry;
                }
                catch (Exception ex) {
                    // Every failed attempt is logged, including the last one, before deciding
                    // whether to retry.
                    SQLiteUtils.GetInstance().Insert(new Error(ex));
                    // On the third failure (attempt 2, so 2 + 1 >= 3) the error is rethrown
                    // wrapping the original exception, reporting the URL as the caller passed it.
                    if (attempt + 1 >= maxRetry) throw new Exception("Failed Download file original URL: " + originalSourceURL + " " + ex.Message, ex);
                    // For example, a file name "a b.pdf" becomes "a%20b.pdf"; Replace swaps every
                    // occurrence of that name anywhere in the URL.
                    if (ex.Message.Contains("(404)")) {
                        var fileName = Path.GetFileName(sourceURL);
                        var encodedFileName = Uri.EscapeUriString(fileName);
                        sourceURL = sourceURL.Replace(fileName, encodedFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads the file web.
        /// </summary>
        /// <param name="sourceURL">Source URL.</param>
        /// <param name="destinationPath">Destination path.</param>
        private static void DownloadFileWeb(string sourceURL, string destinationPath) {
            var myUri = new Uri(sourceURL);
            using (var client = new MyWebClient()) {
                // The client's proxy is replaced only when a default proxy is configured.
                var proxy = WebRequest.DefaultWebProxy;
                if (proxy != null) client.Proxy = proxy;
                client.DownloadFile(myUri, destinationPath);
            }
        }

        /// <summary>
        /// Calculates the file hash.
        /// </summary>
        /// <returns>The file hash.</returns>
        /// <param name="filePath">File path.</param>
        private static string CalculateFileHash(string filePath) {
            using (var md5 = MD5.Create()) {
                // Produces uppercase hex, two characters per byte, so 32 characters for MD5's 16
                // bytes.
                using (var stream = File.OpenRead(filePath)) return string.Join("", MD5.Create().ComputeHash(stream).Select(a => a.ToString("X2")));
            }
        }

        /// <summary>
        /// Any exception is caught and ignored, so this returns normally whether or not the request
        /// succeeds.
        /// </summary>
        public static void TestRequest() {
            try {
                var webRequest = WebRequest.Create("http://www.google.com");
                using (var response = webRequest.GetResponse()) { }
            }
            catch (Exception ex) {

            }
        }
    }
}
