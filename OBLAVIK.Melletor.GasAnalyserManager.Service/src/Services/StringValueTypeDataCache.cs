/*
 * Keeps an in-memory copy of all string value type rows and returns the one whose name matches.
 * When no name matches, it adds a new row to the database.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class StringValueTypeDataCache : IStringValueTypeCache
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private List<ReadingStringValueTypes> cachedList = new List<ReadingStringValueTypes>();

        public StringValueTypeDataCache(ISaveableConfiguration configuration)
        {
            string connectionString = (string)configuration.Settings["GAMDBContext"];
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            options.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
            this.CacheProperties();
        }

        public ReadingStringValueTypes GetOrCreate(string valueTypeName)
        {
            // Names are compared ignoring case. For example, with "Temp" cached,
            // GetOrCreate("TEMP") returns that entry without touching the database.
            var vt = this.cachedList.FirstOrDefault(rt => string.Compare(rt.Name, valueTypeName, true) == 0);
            if (vt != null)
            {
                return vt;
            }

            vt = new ReadingStringValueTypes {Name = valueTypeName, Type = 1};
            this.db.ReadingStringValueTypes.Add(vt);
            // The row is saved before it is cached, so a failed insert throws and leaves the cache
            // unchanged. New entries always get Type 1.
            this.db.SaveChanges();
            this.cachedList.Add(vt);
            return vt;
        }

        private void CacheProperties()
        {
            this.cachedList = db.ReadingStringValueTypes.ToList();
        }
    }
}
