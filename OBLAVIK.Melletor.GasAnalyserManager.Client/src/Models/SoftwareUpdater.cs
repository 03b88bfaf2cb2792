using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Software.Update.Data;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
	public class SoftwareUpdater
    {
		public static readonly string Bootstrapper_UpgradeCode = "{638AB189-5BFB-4057-A16E-5FE72AF0D0B0}";
		public static readonly string MSI_UpgradeCode = "{5A6BBEF0-C3D0-4E32-9651-3D3606EF1C84}";

		private Version ourVersion;
        private Version onlineVersion;
        private ApplicationUpdateInfo ourAppInfo;

        public IObservable<DownloadProgress> UpdateProgress { get { return updateProgressSubject.AsObservable(); } }

        public string CurrentVersion { get; internal set; }
        public string OnlineVersion { get; internal set; }

        public ReleaseChannels ReleaseChannel { get; private set; }

        // The download host is the setting OBLAVIKSoftwareDownloadServer.
        readonly string manifesturi;
        readonly string updateuri;

        readonly Subject<DownloadProgress> updateProgressSubject = new Subject<DownloadProgress>();

        public SoftwareUpdater(IConfiguration configuration)
        {
            var host = configuration.GetValue<string>("OBLAVIKSoftwareDownloadServer");
            manifesturi = host + "files/gamsoft-latest-version/";
            updateuri = host + "files/gamsoft-download/";
			var relProd = ProductInstallation.GetRelatedProducts(MSI_UpgradeCode).FirstOrDefault();
			if (relProd != null)
			{
				CurrentVersion = relProd.ProductVersion.ToString();
				ourVersion = relProd.ProductVersion;
			}
			else
			{
				//Gather information about our version of the application
				CurrentVersion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;//version number with commit
				ourVersion = new Version(CurrentVersion.Split('+')[0]);
			}
        }

        /// <summary>
        /// If there is an update available returns true otherwise returns false; a failed check
        /// throws, so it is not taken for "up to date".
        /// </summary>
        public bool CheckForUpdates()
        {
				//download latest-version.txt to a temp file
				var tempFile = Path.GetTempFileName();
				using (var wc = new WebClient())
				{
					wc.DownloadFile(manifesturi, tempFile);

					//Gather information about what is available online

					var onlineVersionStr = File.ReadAllText(tempFile).Trim().Replace("\n", "").Replace("\r", "");
					onlineVersion = new Version(onlineVersionStr);
					OnlineVersion = onlineVersion.ToString();
				}

				//Compare current app version to one on the server
				if (onlineVersion.CompareTo(ourVersion) == 1)
				{
					return true;
				}

            return false;
        }


		public bool DownloadUpdate()
		{
			string path = "";
			string fileName = "GAMSoft_" + OnlineVersion + ".zip";
			using (var dialog = new FolderBrowserDialog())
			{
				if(dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
				{
					path = dialog.SelectedPath + "\\" + fileName;

					using (var wc = new WebClient())
					{
						wc.DownloadFile(updateuri, path);
					}
					return true;
				}
			}

			return false;
		}
    }
}
