/*
 * Loads all UoM rows with their Channels eagerly included and keeps new UoM objects that carry
 * only Id, Name and Channels for lookups. The context does not track these copies, but their
 * Channels collections are the same instances loaded from the database.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class UoMComponentDataCache: IUoMComponents
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;

        private List<DataAccess.UoM> uomComponents;

        public UoMComponentDataCache(ISaveableConfiguration configuration)
        {
            string connectionString = (string)configuration.Settings["GAMDBContext"];
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            options.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
            this.CacheProperties();
        }

        private void CacheProperties()
        {
            uomComponents = new List<DataAccess.UoM>();

            // Without Include, this query would not fill the Channels navigation, so the copies
            // would carry no channels.
            var dbstuff = db.UoM.Include(u => u.Channels).ToList();

            foreach (DataAccess.UoM uc in dbstuff)
            {
                uomComponents.Add(new DataAccess.UoM()
                {
                    Id = uc.Id,
                    Name = uc.Name,
                    Channels = uc.Channels,
                });
            }
        }

        public List<DataAccess.UoM> GetAllUoMComponents()
        {
            return uomComponents;
        }

        public DataAccess.UoM GetUoMComponent(int id)
        {
            // Does a linear search and returns null when no unit has that id.
            return uomComponents.Find(x => x.Id == id);
        }
    }
}
