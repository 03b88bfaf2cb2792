/*
 * Drives an import: it reacts when a file or folder search finishes, loads projects through a
 * ProjectImport, tracks whether any project is selected, and converts the selected projects into
 * top-level groups plus a lookup of their sample points. The constructor registers both message
 * handlers on the default Messenger. Because of this, IsSelected changes on projects and merge
 * entries reach OnCheckReadyToImport. OnSearchComplete must have filled LSImport.Projects before
 * StartSiteImport has anything to convert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels
{
    public class LSGAMDataConverter : ImportDataConverter
    {
        private ProjectImport _import;
        private bool useOBLAVIKPlates;
        private ChannelCollection channels;

        public ProjectImport LSImport
        {
            get => _import;
            set => Set(() => LSImport, ref _import, value);
        }

        public bool UseOBLAVIKPlates
        {
            get => useOBLAVIKPlates;
            set => Set(() => UseOBLAVIKPlates, ref useOBLAVIKPlates, value);
        }
    
        public LSGAMDataConverter(ChannelCollection ch)
        {
            Messenger.Default.Register<string>(this, UCMessengerTokens.FileFolderSearchComplete, (i) => OnSearchComplete(i), false);
            Messenger.Default.Register<string>(this, UCMessengerTokens.CheckReadyToImport, (i) => OnCheckReadyToImport(), false);
            TLGToMerge = new System.Collections.ObjectModel.ObservableCollection<MergeTLG>();
            SPToMerge = new System.Collections.ObjectModel.ObservableCollection<MergeSP>();
            LSImport = new ProjectImport(channels);
            channels = ch;
        }

        private void OnCheckReadyToImport()
        {
            // True when at least one loaded project is selected. Selection on the MergeTLG and
            // MergeSP entries triggers this check, but it does not affect the result.
            ReadyToImport = LSImport != null && LSImport.Projects.Any(x => x.IsSelected);
        }

        /// <summary>
        /// Retrieve the data from the selected file or folder and decompress if needed
        /// </summary>
        /// <param name="i"></param>
        private void OnSearchComplete(string i)
        {
            // This is cleared first, so a path that is neither a file nor a folder leaves no
            // message and keeps the previous Projects.
            ImportMessages = string.Empty;

            // A file path is opened as a zip archive and extracted to a fresh temporary directory.
            // The extracted "Project.*" files are then loaded from there.
            if (File.Exists(i))
            {
                ZipArchive zip = ZipFile.Open(i, ZipArchiveMode.Read);
                string dir = GetTemporaryDirectory();
                zip.ExtractToDirectory(dir);
                ImportMessages = LSImport.LoadfromFile(dir);
            }

            else if (Directory.Exists(i))
            {
                ImportMessages = LSImport.LoadFromDir(i);
            }

            // Each new search discards any pending merge choices, whichever branch ran.
            Merge = false;
            TLGToMerge.Clear();
            SPToMerge.Clear();
        }

        /// <summary>
        /// Converts the imported data into a data format that can be displayed in the GAMU, and returns a list of TXE data, a dictionary of site -> samplePointCollection
        /// </summary>
        /// <returns></returns>
        public override (List<TopLevelGroup>, Dictionary<string, Dictionary<string, SamplePointCollection>>) StartSiteImport()
        {
            ImportLog = new StringBuilder();
            List<TopLevelGroup> tlgs = new List<TopLevelGroup>();
            Dictionary<string, Dictionary<string, SamplePointCollection>> newSPs = new Dictionary<string, Dictionary<string, SamplePointCollection>>();
            // The filter is lazy. It is evaluated once by the foreach below, using the selection
            // state at that moment.
            IEnumerable<LSGAMProjectFile> lsgamProjectFiles = LSImport.Projects.Where(x => x.IsSelected);
            
            #region Import Each File
            ProgressMax = 0;
            foreach (LSGAMProjectFile proj in lsgamProjectFiles)
            {
                // Projects are keyed by name, so two selected projects with the same name make Add
                // throw an ArgumentException.
                newSPs.Add(proj.Name, new Dictionary<string, SamplePointCollection>());
                // Accumulates the device count across projects: for example, projects with 3 and 5
                // devices give a ProgressMax of 8.
                ProgressMax += proj.Ids.Count();
                TopLevelGroup tlg = proj.ConvertToData(channels, UseOBLAVIKPlates);
                tlgs.Add(tlg);
                // The inner key is the shared group name. The value is the same
                // SamplePointCollection object held by the group just returned, not a separate
                // list.
                newSPs[proj.Name].Add(LSGAMProjectFile.GroupName, tlg.Groups.First().SamplePoints);
            }
            #endregion
            // Progress display is switched on only after every selected project has been
            // converted.
            ShowProgress = true;
            return (tlgs, newSPs);
        }
    }
}
