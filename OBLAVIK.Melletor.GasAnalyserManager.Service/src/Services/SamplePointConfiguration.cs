/*
 * Loads every sample point property type row once, when constructed, into a list of
 * SamplePointProperty objects, and answers all later lookups from that list. The database context
 * is built for SQL Server from the "GAMDBContext" connection string in the saved settings. Rows
 * added to the database afterwards are not seen by an existing instance.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class SamplePointConfiguration : ISamplePointConfiguration
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private List<SamplePointProperty> PropertyList = new List<SamplePointProperty>();

        public SamplePointConfiguration(ISaveableConfiguration configuration)
        {
            // The dictionary indexer throws KeyNotFoundException if the settings lack this key, so
            // construction fails instead of producing an empty cache.
            string connectionString = (string)configuration.Settings["GAMDBContext"];
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            options.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
            this.CacheProperties();
        }

        private void CacheProperties()
        {
            var dbtypes = db.SamplePointPropertyTypes.Select(pt => pt).ToList();
            var dbdatatypes = db.SamplePointPropertyDataTypes.Select(pdt => pdt).ToList();
            foreach (DataAccess.SamplePointPropertyTypes type in dbtypes)
            {
                // Description and Tooltip hold the phrase id numbers as text, not the phrase
                // wording. For example, a DescriptionPhraseId of 12 becomes "12".
                var prop = new SamplePointProperty()
                {
                    Id = type.Id,
                    Description = type.DescriptionPhraseId.ToString(),
                    Name = type.Name,
                    TypeId = type.DataType, 
                    UomId = type.UoMid,
                    Max = type.Maximum,
                    Minimum = type.Minimum,
                    Data = type.Data,
                    MaxWidth = type.Width,
                    Tooltip = type.TooltipPhraseId.ToString()
                };
                PropertyList.Add(prop);
            }
        }

        public SamplePointProperty GetSamplePointPropertyType(int id)
        {
            // Does a linear search over the cached list and returns the default value when no id
            // matches.
            return PropertyList.Find(p => p.Id == id);
        }

        public List<SamplePointProperty> GetAllSamplePointProperties()
        {
            // Returns the cached list itself, not a copy, so a caller that adds or removes items
            // changes what later lookups see.
            return PropertyList;
        }
    }
}
