/*
 * Base view model shared by the import converters. It holds the import log, user messages,
 * progress counters, readiness flags and the lists of conflicting sites and sample points.
 * Commands send Messenger requests for file or folder selection. Derived classes override
 * StartSiteImport and StartMergeData, which return the data to store. The expected sequence is
 * StartSiteImport, ImportProgressUpdate for each item, optionally SetMergeConflictMenu followed by
 * StartMergeData, and finally ImportComplete, which writes the log. Close raises a closing flag,
 * after which progress, merge and completion calls return without doing anything.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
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
    public class ImportDataConverter : ViewModelBase
    {
        /// <summary>
        /// Must be non-null before ImportProgressUpdate receives non-blank text or ImportComplete
        /// runs. Close sets it back to null.
        /// </summary>
        public StringBuilder ImportLog;
        bool closing = false;
        private string importMessages;
        /// <summary>
        /// These lists are created by the derived constructors and stay null unless a subclass sets
        /// them.
        /// </summary>
        public ObservableCollection<MergeTLG> TLGToMerge { get; set; }
        public ObservableCollection<MergeSP> SPToMerge { get; set; }

        public event EventHandler<EventArgs> Completed;

        public string ImportMessages
        {
            get => importMessages;

            set
            {
                Set(ref importMessages, value);
            }
        }        

        private RelayCommand _loadFile;
        /// <summary>
        /// Created on first access. Executing it sends an empty string under the FileSearch token.
        /// </summary>
        public RelayCommand LoadFile
        {
            get
            {
                if (_loadFile == null)
                    _loadFile = new RelayCommand(() =>
                    {
                        Messenger.Default.Send<String>("", UCMessengerTokens.FileSearch);
                    }, false);
                return _loadFile;
            }
        }

        
        private RelayCommand _loadFolder;
        public RelayCommand LoadFolder
        {
            get
            {
                if (_loadFolder == null)
                    _loadFolder = new RelayCommand(() =>
                    {
                        Messenger.Default.Send<String>("", UCMessengerTokens.FolderSearch);
                    }, false);
                return _loadFolder;
            }
        }

        public bool selectAll = false;
        /// <summary>
        /// Setting this copies the value to IsSelected on every entry in both merge lists.
        /// </summary>
        public bool SelectAll
        {
            get { return this.selectAll; }
            set
            {                
                Set(ref selectAll, value);
                OnSelectAll();
            }
        }

        #region Global Process Events
        bool _readyToImport = false;
        public bool ReadyToImport
        {
            get { return _readyToImport; }
            set { Set(() => ReadyToImport, ref _readyToImport, value); }
        }
        
        bool _showProgress = false;
        public bool ShowProgress
        {
            get { return _showProgress; }
            set { Set(() => ShowProgress, ref _showProgress, value); }
        }

        int _progressMax = 0;
        public int ProgressMax
        {
            get { return _progressMax; }
            set { Set(() => ProgressMax, ref _progressMax, value); }
        }
        int _progressCurrent = 0;
        public int ProgressCurrent
        {
            get { return _progressCurrent; }
            set { Set(() => ProgressCurrent, ref _progressCurrent, value); }
        }

        string _currentItem = "";
        public string CurrentItem
        {
            get { return _currentItem; }
            set { Set(() => CurrentItem, ref _currentItem, value); }
        }
        #endregion

        public bool _merge=false;
        public bool Merge
        {
            get { return _merge; }
            set { Set(() => Merge, ref _merge, value); }
        }

        public void RaiseCompleted()
        {
            Completed?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Creates a folder with a random name under the user's temp path on every call and returns
        /// its path.
        /// </summary>
        public string GetTemporaryDirectory()
        {
            string tempDirectory = Path.Combine(System.IO.Path.GetTempPath(), Path.GetRandomFileName());
            System.IO.Directory.CreateDirectory(tempDirectory);

            return tempDirectory;
        }

        /// <summary>
        /// The default implementation returns empty collections, so nothing gets stored.
        /// </summary>
        public virtual (List<TopLevelGroup>, Dictionary<string, Dictionary<string, SamplePointCollection>>) StartSiteImport()
        {
            return (new List<TopLevelGroup>(), new Dictionary<string, Dictionary<string, SamplePointCollection>>());
        }

        /// <summary>
        /// The counter stops at ProgressMax. With ProgressMax 3 and four reports it stays at 3,
        /// while CurrentItem still shows the latest text. Blank text updates CurrentItem but is not
        /// written to the log.
        /// </summary>
        public void ImportProgressUpdate(String i)
        {
            if (closing)
                return;
                        
            if (ProgressCurrent < ProgressMax)
                ProgressCurrent ++;
            
            CurrentItem = i;
            if(!string.IsNullOrWhiteSpace(i))
                ImportLog.Append("[" + DateTime.Now.ToLongTimeString() + "] " + i + " " + Environment.NewLine);
        }

        /// <summary>
        /// Resets progress and returns only the selected entries. ProgressMax counts them, so two
        /// selected sites and one selected point give 3.
        /// </summary>
        public virtual (List<TopLevelGroup>, List<SamplePoint>) StartMergeData()
        {
            if (ImportLog == null)
                ImportLog = new StringBuilder();
            ProgressCurrent = 0;
            ProgressMax = 0;
            List<TopLevelGroup> nodesToStore = new List<TopLevelGroup>();
            List<SamplePoint> idsToStore = new List<SamplePoint>();

            foreach (MergeTLG i in TLGToMerge)
            {
                if (i.IsSelected == true)
                {
                    nodesToStore.Add(i.Tlg);
                    ProgressMax++;
                }
            }

            foreach (MergeSP i in SPToMerge)
            {
                if (i.IsSelected == true)
                {
                    idsToStore.Add(i.SP);
                    ProgressMax++;
                }
            }

            return (nodesToStore, idsToStore);
        }

        /// <summary>
        /// Appends to the merge lists without clearing them first. OnSearchComplete and
        /// ImportComplete are the calls that empty them.
        /// </summary>
        public void SetMergeConflictMenu(List<OBLAVIK.Melletor.GasAnalyserManager.Data.TopLevelGroup> ExistingSites, List<(string,string,SamplePoint)> ExistingPoints)
        {
            if (closing)
                return;
            Merge = true;
            Messenger.Default.Send<String>("Merge", UCMessengerTokens.ChangeTab);

            foreach (TopLevelGroup tlg in ExistingSites)
            {
                TLGToMerge.Add(new MergeTLG(tlg));
            }
            foreach (var i in ExistingPoints)
            {
                SPToMerge.Add(new MergeSP(i.Item1, i.Item2, i.Item3));
            }
        }

        /// <summary>
        /// Clears the merge state, returns to the "Load" tab and writes the log to a file in a temp
        /// subfolder. The file name's time stamp puts the day before the month and does not
        /// zero-pad the month.
        /// </summary>
        public void ImportComplete()
        {
            if (closing)
                return;

            SPToMerge.Clear();
            TLGToMerge.Clear();
            Merge = false;

            CurrentItem = "Import Complete";
            Messenger.Default.Send<String>("Load", UCMessengerTokens.ChangeTab);

            string logPath = Path.GetTempPath() + "\\OBLAVIK GAMSoft Logs\\Import";
            if (!Directory.Exists(logPath))
                Directory.CreateDirectory(logPath);
            File.WriteAllText(logPath + "\\DataImport_" + DateTime.Now.ToString("yyyy_dd_M__HH_mm_ss") + ".txt", ImportLog.ToString());            
        }

        public void OnSelectAll()
        {
            if (null != TLGToMerge)
            {
                foreach (MergeTLG i in TLGToMerge)
                {
                    i.IsSelected = this.SelectAll;
                }
            }
            if (null != SPToMerge)
            {
                foreach (MergeSP i in SPToMerge)
                {
                    i.IsSelected = this.SelectAll;
                }
            }
        }

        /// <summary>
        /// The closing flag is set first so callbacks that arrive afterwards are ignored. SPToMerge
        /// is cleared without a null check, so it must already exist.
        /// </summary>
        public void Close()
        {
            closing = true;
            ImportLog = null;            
            SPToMerge.Clear();
            if (null != TLGToMerge)
            {
                TLGToMerge.Clear();
            }
            Messenger.Default.Send<String>("", UCMessengerTokens.Close);
        }
    }
}
