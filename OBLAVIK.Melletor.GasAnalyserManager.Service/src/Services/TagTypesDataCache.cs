/*
 * Reads every tag type row once, when constructed, and turns each into a ReadingTagType held in a
 * ReadingTagTypeCollection that later calls read from. Each row's Data column holds a JSON array
 * of ReadingTagOption objects. The row's unit id is cast to short and its data type number to the
 * ReadingTagDataType enum.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class TagTypesDataCache: ITagTypes
    {
        private readonly OBLAVIKGasAnalyserManagerContext db;
        
        private ReadingTagTypeCollection tagTypes;

        public TagTypesDataCache(ISaveableConfiguration configuration)
        {
            string connectionString = (string)configuration.Settings["GAMDBContext"];
            var options = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<OBLAVIKGasAnalyserManagerContext>();
            options.UseSqlServer(connectionString);
            db = new OBLAVIKGasAnalyserManagerContext(options.Options);
            this.CacheProperties();
        }
        
        private void CacheProperties()
        {
            tagTypes = new ReadingTagTypeCollection();
            
            var dbtagTypes = db.TagTypes.Select(i => i).ToList();

            foreach (DataAccess.TagTypes tt in dbtagTypes)
            {
                // A null, empty or whitespace Data value gives an empty option list rather than
                // null. JSON properties set to null are skipped while parsing, and malformed JSON
                // throws and aborts construction.
                List<ReadingTagOption> dlist = string.IsNullOrWhiteSpace(tt.Data)
                    ? new List<ReadingTagOption>()
                    : JsonConvert.DeserializeObject<List<ReadingTagOption>>(tt.Data, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                tagTypes.Add(new ReadingTagType()
                {
                    Id = tt.Id,
                    isRequired = tt.IsRequired,
                    Name = tt.Name,
                    Prompt = tt.Prompt, 
                    UoM = (short)tt.UoMid,
                    Data = dlist,
                    Type = (ReadingTagDataType)tt.DataType
                });
            }
        }
        
        public ReadingTagTypeCollection GetAllTagTypes()
        {
            return tagTypes;
        }

        public ReadingTagType GetTagType(int id)
        {
            // Returns the default value when no tag type has the given id.
            return tagTypes.Where(x => x.Id == id).FirstOrDefault();
        }
    }
}
