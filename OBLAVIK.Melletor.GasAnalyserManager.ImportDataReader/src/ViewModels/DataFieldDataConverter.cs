/*
 * Runs a data-file import on a background task and reports its state through bindable properties.
 * Import loads the file named in DataFieldFilename, together with the optional CommentsFilename,
 * through DF3Importer. It hands the sample points to ISamplePointImport, drops IDs that do not
 * match the top-level group's IdFormat, and then asks for potential duplicates. With no duplicates
 * it imports straight away and raises Completed. Otherwise it switches CurrentTab to "CONFLICTS"
 * and sets Merge, and the import finishes only when StartMergeData runs. Progress reaches the base
 * class through IProgress<string>.Report.
 */
using System;
using System.Text;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models;
using System.Windows.Threading;
using System.Windows;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.ViewModels
{
    public class DataFieldDataConverter : ImportDataConverter, IProgress<string>
    {
        /// <summary>
        /// One importer instance is reused, and the file names are copied into it at the start of
        /// every import.
        /// </summary>
        private DF3Importer df3Importer = new DF3Importer();
        private string siteName;
        private string groupName;
        private string df3Filename;
        private string commentsFilename;
        private object currentTab;
        private string statusMessage;
        /// <summary>
        /// Set only by the four-argument constructor; it stays null when the parameterless
        /// constructor is used.
        /// </summary>
        private readonly TopLevelGroup topLevelGroup;
        private ISamplePointImport samplePointImport;

        public string SiteName
        {
            get => this.siteName;

            set
            {
                this.Set(ref this.siteName, value);
            }
        }

        public string GroupName
        {
            get => this.groupName;

            set
            {
                this.Set(ref this.groupName, value);
            }
        }

        public string DataFieldFilename
        {
            get => this.df3Filename;

            set
            {
                this.Set(ref this.df3Filename, value);
                // Importing is enabled as soon as a data file name is present; the comments file
                // is not required.
                this.ReadyToImport = !string.IsNullOrWhiteSpace(value);
            }
        }

        public string CommentsFilename
        {
            get => this.commentsFilename;

            set
            {
                this.Set(ref this.commentsFilename, value);
            }
        }

        public object CurrentTab
        {
            get => this.currentTab;

            set
            {
                this.Set(ref this.currentTab, value);
            }
        }

        public string ImportStatusMessage
        {
            get => this.statusMessage;

            set
            {
                this.Set(ref this.statusMessage, value);
            }
        }

        public SecondLevelGroup SecondLevelGroup { get; }

        /// <summary>
        /// Sets only CurrentTab, so SecondLevelGroup, the sample point importer and SPToMerge all
        /// stay null.
        /// </summary>
        public DataFieldDataConverter()
        {          
            this.CurrentTab = "SELECT";
        }

        public DataFieldDataConverter(TopLevelGroup topLevelGroup, SecondLevelGroup secondLevelGroup, ChannelCollection channels, ISamplePointImport samplePointImport)
        {
            this.topLevelGroup = topLevelGroup;
            this.SecondLevelGroup = secondLevelGroup;
            this.samplePointImport = samplePointImport;
            this.CurrentTab = "SELECT";
            this.SPToMerge = new ObservableCollection<MergeSP>();
        }

        /// <summary>
        /// Starts Import on the thread pool and returns (null, null) at once. The caller learns the
        /// outcome through Completed, the status properties or the tab change, not through the
        /// tuple.
        /// </summary>
        public override (List<TopLevelGroup>, Dictionary<string, Dictionary<string, SamplePointCollection>>) StartSiteImport()
        {
            Task.Run(() => this.Import());
            return (null, null);
        }

        /// <summary>
        /// Declared async void, so callers cannot await it. Any exception thrown inside is caught
        /// below and shown as the status "Finished with errors.".
        /// </summary>
        private async void Import()
        {
            try
            {
            this.ImportMessages = string.Empty;
            this.ImportStatusMessage = "Starting...";
            // The log must exist before ImportAsync reports progress, because ImportProgressUpdate
            // appends to it.
            this.ImportLog = new StringBuilder();

            this.df3Importer.ReferenceCommentsFile = this.CommentsFilename;
            this.df3Importer.ImportDF3File = this.DataFieldFilename;  

            // A failure comes back in result.Exception rather than being thrown, and in that case
            // nothing has been stored.
            DF3ImportResult result = await this.df3Importer.ImportFileAsync(this.SecondLevelGroup.ParentId, this.SecondLevelGroup.Id, System.Threading.CancellationToken.None);
            if (result.Exception != null)
            {
                this.ImportMessages = result.Exception.Message;
                this.ImportStatusMessage = "Finished with errors, no changes made.";
                return;
            }

            if (result.SamplePoints.Count == 0)
            {
                this.ImportMessages = $"The file contains no records that can be imported. {result.RecordsFailedToImport} records have problems.";
                return;
            }

            this.ImportStatusMessage = "Checking compatiblity...";            
            // The importer must be initialised with the sample points before the format filter and
            // the duplicate check use it.
            this.samplePointImport.Initialise(result.SamplePoints);
            StringBuilder initialWarnings = new StringBuilder();

            // The ID format filter runs only when at least one record was read and the group
            // defines a non-blank IdFormat.
            if(result.RecordsImportedSuccessfully > 0 && !string.IsNullOrWhiteSpace(this.topLevelGroup.IdFormat))
            {
                var idsNotMatchingFormat = this.samplePointImport.RemoveIdsNotMatchingIdFormat(topLevelGroup.IdFormat);
                if (idsNotMatchingFormat.Count > 0)
                {
                    initialWarnings.Append($"{idsNotMatchingFormat.Count} IDs do not have a matching Id format and won't be imported.\n");
                }
            }

            if (result.RecordsFailedToImport > 0)
            {
                initialWarnings.Append($"{result.RecordsFailedToImport} records have problems and won't be imported.");
            }

            // Checks result.SamplePoints again after filtering and, if it is empty, puts the
            // gathered warnings in the status message.
            if (result.SamplePoints.Count == 0)
            {
                this.ImportStatusMessage = "There are no IDs to import. " + initialWarnings.ToString();
                return;
            }

            this.ImportMessages += initialWarnings.ToString();
            this.ImportStatusMessage = "Checking for duplicates...";

            var duplicates = await this.samplePointImport.GetPotentialDuplicatesAsync();

            if (duplicates != null)
            {
                // The additions run on the application's dispatcher thread. Invoke blocks until
                // they finish, so the count check below already sees the added items.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    foreach (MergeSP sp in duplicates)
                    {
                        this.SPToMerge.Add(sp);
                    }
                }));
                

                if (this.SPToMerge == null || this.SPToMerge.Count == 0)
                {
                    this.ImportStatusMessage = "Importing...";
                    // Each Report call advances the progress counter by one, up to the number of
                    // sample points.
                    this.ProgressMax = result.SamplePoints.Count;
                    this.ShowProgress = true;

                    await this.samplePointImport.ImportAsync(this);
                    this.ImportStatusMessage = "Completed";
                    this.RaiseCompleted();
                }
                else
                {
                    // Duplicates were found, so the import pauses here and continues in
                    // StartMergeData once the user has chosen which entries to keep.
                    this.CurrentTab = "CONFLICTS";
                    this.Merge = true;
                }
            }

            ShowProgress = true;
            }
            catch (Exception ex)
            {
                this.ImportMessages = ex.Message;
                this.ImportStatusMessage = "Finished with errors.";
            }
        }

        /// <summary>
        /// Removes the duplicates the user did not select, maps the selected ones to their existing
        /// IDs, and imports what remains on a background task. It returns (null, null) immediately.
        /// </summary>
        public override (List<TopLevelGroup>, List<SamplePoint>) StartMergeData()
        {
            Task.Run(async () =>
            {
                this.ImportStatusMessage = "Removing...";
                this.samplePointImport.Remove(this.SPToMerge.Where(sp => !sp.IsSelected));
                this.samplePointImport.AssignExistingIds(this.SPToMerge);
                this.ImportStatusMessage = "Importing...";
                // The progress maximum is taken after the removal, so it counts only the entries
                // that will actually be imported.
                this.ProgressMax = this.samplePointImport.Count();
                this.ShowProgress = true;                

                await this.samplePointImport.ImportAsync(this);
                this.ImportStatusMessage = "Completed";
                this.RaiseCompleted();
            });

            return (null, null);
        }

        /// <summary>
        /// IProgress callback. Each message advances the progress counter, becomes CurrentItem and
        /// is written to the log.
        /// </summary>
        public void Report(string value)
        {
            this.ImportProgressUpdate(value);
        }
    }
}
