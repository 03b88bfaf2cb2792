/*
 * Records a database version number with the UTC time of creation and the nullable time the schema
 * was last updated.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SystemData
    {
        public int Id { get; set; }
        /// <summary>
        /// Dbversion is separate from Settings.DatabaseVersion, and nothing here keeps the two
        /// equal.
        /// </summary>
        public int Dbversion { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeSchemaLastUpdatedUtc { get; set; }
    }
}
