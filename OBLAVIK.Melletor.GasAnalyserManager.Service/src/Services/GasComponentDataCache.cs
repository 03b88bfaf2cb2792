/*
 * Loads all gas components from the SQL Server database once, at construction, and answers lookups
 * from that in-memory list. Its own database context is built from the "GAMDBContext" connection
 * string in configuration. Rows added or changed in the database later are not seen by this
 * instance.
 */
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using OBLAVIK.Melletor.GasAnalyserManager.Service.Services;
using System.Collections.Generic;
using System.Linq;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class GasComponentDataCache : IGasComponents
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        private List<GasComponent> gasComponents;

        public GasComponentDataCache(ISaveableConfiguration configuration)
        {
            var connString = (string)configuration.Settings["GAMDBContext"];
            var options = new DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>().UseSqlServer(connString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
            // The query runs inside the constructor, so a database that cannot be reached makes
            // creating the cache throw.
            CacheProperties();
        }

        private void CacheProperties()
        {
            gasComponents = new List<GasComponent>();
            var dbGasComponents = db.Gases.Select(comp => comp).ToList();
            foreach (OBLAVIK.Melletor.GasAnalyserManager.DataAccess.Gases gasComp in dbGasComponents)
            {
                gasComponents.Add(new GasComponent()
                {
                    Id = gasComp.Id,
                    Name = gasComp.GasName
                });
            }
        }

        public List<GasComponent> GetAllGasComponents()
        {
            // Returns the cached list itself, so changes a caller makes to it alter what later
            // calls see.
            return gasComponents;
        }

        public GasComponent GetGasComponent (int id)
        {
            // List.Find gives null when no cached component has that id.
            return gasComponents.Find(x => x.Id == id);
        }

    }
}
