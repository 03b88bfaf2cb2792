using GalaSoft.MvvmLight.Messaging;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// Import routine to import sample points into the database
    /// </summary>
    public class SamplePointImporter : ISamplePointImport
    {
        private GasAnalyserManagerService service;
        /// <summary>
        /// Set by Initialise. Count, the duplicate check, Import and the removal methods all need
        /// it first, and they change or read that same caller-owned list.
        /// </summary>
        private List<SamplePoint> importList;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamplePointImporter"/> class.
        /// </summary>
        public SamplePointImporter() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="SamplePointImporter"/> class.
        /// </summary>
        /// <param name="service">The service to use for database access.</param>
        public SamplePointImporter(GasAnalyserManagerService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Counts the number of records to import
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return importList.Count;
        }

        /// <summary>
        /// Gets the potential duplicates
        /// </summary>
        public async Task<ObservableCollection<MergeSP>> GetPotentialDuplicatesAsync()
        {
            ObservableCollection<MergeSP> duplicates = new ObservableCollection<MergeSP>();

            int i = 0;
            // Labels are sent in batches of at most 100 per server query. For example, 250 points
            // take three calls: 100, 100 and 50.
            while (i < importList.Count)
            {
                List<string> idcheck = new List<string>();
                while (i < importList.Count && idcheck.Count < 100)
                {
                    idcheck.Add(importList[i++].Label);
                }
                
                // Every batch uses the first point's top-level group, so all imported points are
                // assumed to belong to one site.
                SamplePointCollection viewCheck = await service.GetSamplePointsForSiteByNameAsync(importList[0].ParentTopLevelGroupId, idcheck.ToArray());
                if (viewCheck != null)
                {
                    foreach (SamplePoint sp in viewCheck)
                    {
                        // Each existing server sample point found by label becomes a merge row.
                        // Any point that matches is reported as a potential duplicate.
                        duplicates.Add(new MergeSP(null, null, sp));
                    }
                }
            }

            return duplicates;
        }

        /// <summary>
        /// Import the data into the database
        /// </summary>
        /// <param name="updateProgress">Interface to allow progress when importing</param>
        public async Task ImportAsync(IProgress<string> updateProgress)
        {
            // extract slg id to allow progress to be put in place
            int slgId = importList[0].ParentSecondLevelGroupId;

            foreach (SamplePoint sp in importList)
            {
                // Id 0 means a new point. A non-zero Id comes from AssignExistingIds and turns the
                // create into an update of the existing record.
                if (sp.Id == 0)
                {
                    RequestResult result = await service.CreateSamplePointAsync(sp);
                    // Only a positive returned value is taken as the new Id and reported. A failed
                    // create is skipped without a progress message.
                    if (result.Value > 0)
                    {
                        sp.Id = result.Value;
                        updateProgress.Report(sp.Label);
                    }
                }
                else
                {
                    await service.UpdateSamplePointAsync(sp);
                    updateProgress.Report($"{sp.Label} replaced");
                }
            }

            // refresh screen show on exit
            Messenger.Default.Send(new SecondLevelGroupRefreshRequestMessage(slgId, false, true));
        }

        /// <summary>
        /// Initialise the importer with a subset of sample point
        /// </summary>
        /// <param name="samplePoints">Sample points to work with</param>
        public void Initialise(List<SamplePoint> samplePoints)
        {
            importList = samplePoints;
        }

        /// <summary>
        /// Removes the sample point asociated with the passed merge row from the list of samples to be imported
        /// </summary>
        /// <param name="duplicateList"></param>
        public void Remove(IEnumerable<MergeSP> duplicateList)
        {
            foreach (MergeSP sp in duplicateList)
            {
                try
                {
                    // Only the first point with a matching label is removed per merge row. Find
                    // returns null when there is no match, and List.Remove(null) just returns
                    // false.
                    importList.Remove(importList.Find((f) => f.Label == sp.SPName));
                }
                catch { }
            }
        }

        /// <summary>
        /// Removes the sample points whose label does not match the permitted sampling label format
        /// </summary>
        /// <param name="permittedIdFormat"></param>
        public List<SamplePoint> RemoveIdsNotMatchingIdFormat(string permittedIdFormat)
        {
            // The format is used as a raw regex anchored to the whole label. For example,
            // "SP[0-9]{3}" accepts "SP001" but not "xSP001".
            Regex r = new Regex("^" + permittedIdFormat + "$");
            List<SamplePoint> toBeRemoved = new List<SamplePoint>();

            {
                foreach (SamplePoint sp in importList)
                {
                    if (!r.IsMatch(sp.Label))
                        toBeRemoved.Add(sp);
                }
            }

            // Removal is done after the scan because changing the list while enumerating it would
            // throw.
            foreach (SamplePoint sp in toBeRemoved)
            {
                importList.Remove(sp);
            }

            return toBeRemoved;
        }

        /// <summary>
        /// Assigns the existing ids to be used for any updates required.
        /// </summary>
        /// <param name="sPToMerge">The sample points to search</param>
        public void AssignExistingIds(ObservableCollection<MergeSP> sPToMerge)
        {
            foreach (MergeSP sp in sPToMerge)
            {
                // Only the first point with each label receives the existing Id.
                SamplePoint replaceSp = importList.Find((f) => f.Label == sp.SPName);
                if (replaceSp != null)
                {
                    replaceSp.Id = sp.SP.Id;
                }
            }
        }
    }
}
