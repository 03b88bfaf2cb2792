using System;
using System.Collections.Generic;

using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader
{
    /// <summary>
    /// A class that defines an import result when importing an DF3/E file.
    /// </summary>
    public class DF3ImportResult
    {
        /// <summary>
        /// The number of successfully imported records
        /// </summary>
        public int RecordsImportedSuccessfully { get; set; }

        /// <summary>
        /// The number of records that failed to import.
        /// </summary>
        public int RecordsFailedToImport
        {
            get
            {
                // Counts error entries, which is one per failed row.
                if (RowErrors != null)
                    return RowErrors.Count;

                return 0;
            }
        }

        /// <summary>
        /// The full list of errors.
        /// </summary>
        public List<DF3RowError> RowErrors { get; set; }

        /// <summary>
        /// List of successfully imported Sample Points.
        /// </summary>
        public List<SamplePoint> SamplePoints { get; internal set; }

        /// <summary>
        /// The exception that occurred.
        /// </summary>
        public Exception Exception { get; internal set; }
    }
}
