/*
 * Imports sites from a folder, or from a cabinet archive that is first extracted into a new
 * temporary folder. The constructor registers Messenger handlers. A completed file or folder
 * search loads the path, and a readiness check recomputes ReadyToImport. Loading a path resets any
 * merge state. StartSiteImport collects the selected sites and, for each of their groups, the
 * sample points, and returns them for the caller to store.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.Xml.Serialization;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Utilities.CabinetExtractor;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels
{
    public class GAMV1DataConverter : ImportDataConverter
    {
        private SiteImport _import;
        private ChannelCollection channels;
        public SiteImport Import
        {
            get { return _import; }
            // Uses the expression-based Set overload so bindings are told that Import changed.
            set { Set(() => Import, ref _import, value); }
        }

        public GAMV1DataConverter(ChannelCollection ch)
        {
            // Both handlers are registered with this instance as recipient. The tokens keep search
            // results apart from readiness checks.
            Messenger.Default.Register<String>(this, UCMessengerTokens.FileFolderSearchComplete, i => OnSearchComplete(i));
            Messenger.Default.Register<String>(this, UCMessengerTokens.CheckReadyToImport, i => OnCheckReadyToImport());
            TLGToMerge = new ObservableCollection<MergeTLG>();
            SPToMerge = new ObservableCollection<MergeSP>();
            channels = ch;
        }

        private void OnCheckReadyToImport()
        {
            // In merge mode, importing is possible once any conflicting site or point is selected.
            // Otherwise it needs a loaded import with at least one site selected.
            if (Merge == true)
            {
                ReadyToImport = (TLGToMerge.Any(x => x.IsSelected == true)) || (SPToMerge.Any(x => x.IsSelected == true));
            }
            else
            {
                ReadyToImport = Import != null && (Import.SiteGroup.SiteList.Any(x => x.IsSelected == true));
            }
        }

        private void OnSearchComplete(String path)
        {
            // An existing file is treated as a cabinet archive and extracted before reading. A
            // path that is neither a file nor a folder leaves Import unchanged.
            if (File.Exists(path))
            {
                CabinetFile file = CabinetFile.Open(path);
                string tempPath = this.GetTemporaryDirectory();
                file.ExtractToFolder(tempPath);
                Import = new SiteImport(tempPath, channels);
                ImportMessages = Import.errormessage;
            }
            else if (Directory.Exists(path))
            {
                Import = new SiteImport(path, channels);
                ImportMessages = Import.errormessage;
            }
            // The merge state is cleared whichever branch ran, so old conflicts never carry over
            // to a newly loaded source.
            Merge = false;
            SPToMerge.Clear();
            TLGToMerge.Clear();
        }
        
        public void LoadData(string path)
        {
            OnSearchComplete(path);
        }

        /// <summary>
        /// Requires Import to be non-null. Site names and group names become dictionary keys, so a
        /// repeated name makes Dictionary.Add throw an ArgumentException.
        /// </summary>
        public override (List<TopLevelGroup>, Dictionary<string, Dictionary<string, SamplePointCollection>>) StartSiteImport()
        {
            ImportLog = new StringBuilder();
            List <TopLevelGroup> sitesToStore = new List<TopLevelGroup>();
            Dictionary<string, Dictionary<string, SamplePointCollection>> sitesAndIdsToStore = new Dictionary<string, Dictionary<string, SamplePointCollection>>();

            List<Models.Site> sitesToRead = Import.SiteGroup.SiteList.FindAll(x => x.IsSelected == true);

            this.ProgressMax = 0;
            foreach (Models.Site s in sitesToRead)
            {
                sitesAndIdsToStore.Add(s.name, new Dictionary<string, SamplePointCollection>());
                // The progress maximum is the sum of ElementsNo over the selected sites, for
                // example 10 + 5 = 15 for two sites.
                this.ProgressMax += s.ElementsNo;
                sitesToStore.Add(s.ConvertToData());

                //Read ids in that site
                foreach (Models.Group g in s.SiteBoreHoleGroups.Groups)
                {
                    sitesAndIdsToStore[s.name].Add(g.gname, Import.GetSPForSitesGroup(s.name, g.gname));
                }
            }

            this.ShowProgress = true;
            return (sitesToStore, sitesAndIdsToStore);
        }
    }
}
