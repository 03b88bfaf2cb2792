/*
 * Compares an instrument's firmware version with the latest version published in an online
 * manifest, and downloads the firmware zip into a local folder. CheckIfUpdateAvailable must run
 * first, because it sets OnlineVersion, which DownloadUpdate uses to build the file name.
 */
using Semver;
using System;
using System.IO;
using System.Net;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Services
{
    public class UpdateDownloadService
    {
        public static string LocalFolder = "%APPDATA%/OBLAVIK/GAM2/";

        private const string manifesturi = "https://firmware-downloads.example/files/i-q-firmware-latest-version/";
        private const string updateuri = "https://firmware-downloads.example/files/i-q-firmware/";
        public string OnlineVersion { get; internal set; }

        public UpdateDownloadService()
        {      
        }

        /// <summary>
        /// Returns true only when the manifest URL answers and instrumentVersion has lower
        /// semantic-version precedence; for example, 1.2.0 against 1.3.0 gives true. Parse errors
        /// are not caught.
        /// </summary>
        public bool CheckIfUpdateAvailable(string instrumentVersion, out string version)
        {
            //if no Internet or inaccessible website, then just return no update
            if(!(IsUrlAvailable(manifesturi)))
            {
                version = String.Empty;
                return false;
            }

                SemVersion clientVersion = SemVersion.Parse(instrumentVersion);
            SemVersion webVersion = new SemVersion(0);
            string tempfile = Path.GetTempFileName();
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(manifesturi, tempfile);
                version = File.ReadAllText(tempfile);
                // Surrounding whitespace and line breaks are removed so that manifest text such as
                // "1.3.0\r\n" parses.
                version = version.Trim().Replace("\n", "").Replace("\r","");
                webVersion = SemVersion.Parse(version);
                OnlineVersion = webVersion.ToString();
            }


            return clientVersion.ComparePrecedenceTo(webVersion) < 0;
        }

        /// <summary>
        /// Sends a HEAD request; any exception, including one for a non-success response, makes
        /// this return false.
        /// </summary>
        private bool IsUrlAvailable(string url)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "HEAD";

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        public void DownloadUpdate(out string updatepath)
        {
            // With OnlineVersion 1.3.0 the path is the expanded folder followed by IQFW_1.3.0.zip.
            updatepath = Environment.ExpandEnvironmentVariables(LocalFolder) + "IQFW_" + OnlineVersion + ".zip";
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(updateuri, updatepath);
            }
        }
    }
}
