/*
 * Contract for a sample point import: Initialise takes the points, GetPotentialDuplicatesAsync
 * yields merge candidates that can be removed or given existing ids, RemoveIdsNotMatchingIdFormat
 * filters by an id format, and ImportAsync runs with string progress reports.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    public interface ISamplePointImport
    {
        void Remove(IEnumerable<MergeSP> duplicateList);

        int Count();

        Task ImportAsync(IProgress<String> updateProgress);

        void Initialise(List<SamplePoint> samplePoints);

        Task<ObservableCollection<MergeSP>> GetPotentialDuplicatesAsync();

        List<SamplePoint> RemoveIdsNotMatchingIdFormat(String permittedIdFormat);

        void AssignExistingIds(ObservableCollection<MergeSP> sPToMerge);
    }
}
