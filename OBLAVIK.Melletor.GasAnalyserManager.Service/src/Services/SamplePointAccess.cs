/*
 * Reads sample points and their typed property values from the database context and creates new
 * sample point rows. The read methods drop soft-deleted rows (those with TimeDeletedUtc set),
 * order the results by Order, and run one extra query per sample point to load its property
 * values. Each property row's data type comes from the sample point configuration and decides
 * which stored column becomes the value. A special sample point found by a fixed label is loaded
 * once and cached.
 */
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class SamplePointAccess : ISamplePointAccess
    {
        private readonly ISamplePointConfiguration spCfg;
        private readonly OBLAVIKGasAnalyserManagerContext DatabaseContext;

        /// <summary>
        /// Lazily filled by GetNoID, and filled by the constructor in practice, then reused for the
        /// lifetime of this instance.
        /// </summary>
        private Data.SamplePoint noID;

        public SamplePointAccess(ISamplePointConfiguration cfg, OBLAVIKGasAnalyserManagerContext context)
        {
            spCfg = cfg;
            this.DatabaseContext = context;
            // Loading here makes construction query the database, and it throws if no sample point
            // carries the special label.
            GetNoID();
        }

        public async Task<SamplePointCollection> GetSamplePointsAsync(int? siteId, int? groupId)
        {
            // A null siteId or groupId drops that filter; for example siteId 3 with a null groupId
            // returns every undeleted point under top-level group 3, whatever its second-level
            // group.
            var samplePoints = DatabaseContext.SamplePoints.Where(
                sp => sp.TimeDeletedUtc.HasValue == false &&
                ((siteId.HasValue == false || (siteId.HasValue && sp.ParentTopLevelGroupId == siteId)) &&
                (groupId.HasValue == false || (groupId.HasValue && sp.ParentSecondLevelGroupId == groupId)))).OrderBy(x => x.Order);

            var resultList = new SamplePointCollection();

            var list = await samplePoints.ToListAsync();

            foreach (DataAccess.SamplePoints dbsp in list)
            {
                var sp = dbsp.CreateSamplePoint();
                resultList.Add(sp);

                // Property values are loaded with a separate query for each sample point, after
                // the points themselves are materialized.
                var props = DatabaseContext.SamplePointPropertyValues.Where(prop => prop.SamplePointId == dbsp.Id);
                foreach (DataAccess.SamplePointPropertyValues dbpv in props.ToList())
                {
                    // The configured property type supplies the data type id that
                    // CreateSamplePointPropertyValue uses to pick the value column.
                    var type = spCfg.GetSamplePointPropertyType(dbpv.SamplePointPropertyTypeId).TypeId;
                    var sppv = CreateSamplePointPropertyValue(dbsp.Id, dbpv, type);
                    sp.PropertyList.Add(sppv);
                }
            }

            return resultList;
        }


        public async Task<bool> IsExistsSamplePointsAsync(int? siteId, int? groupId)
        {
            // Uses the same filter as GetSamplePointsAsync(siteId, groupId), but it only checks
            // whether a row exists and materializes nothing.
            var ret = await DatabaseContext.SamplePoints.AnyAsync(sp => !sp.TimeDeletedUtc.HasValue &&

      (!siteId.HasValue || sp.ParentTopLevelGroupId == siteId) &&
          (!groupId.HasValue || sp.ParentSecondLevelGroupId == groupId));
            return ret;
        }

        public async Task<SamplePointCollection> GetSamplePointsAsync(int? siteId, string[] labels)
        {
            var samplePoints = DatabaseContext.SamplePoints.Where(
                sp => sp.TimeDeletedUtc.HasValue == false &&
                ((siteId.HasValue == false || (siteId.HasValue && sp.ParentTopLevelGroupId == siteId)) &&
                (labels == null || labels.Contains(sp.Label)))).OrderBy(x => x.Order);

            var resultList = new SamplePointCollection();

            var list = await samplePoints.ToListAsync();

            foreach (DataAccess.SamplePoints dbsp in list)
            {
                var sp = dbsp.CreateSamplePoint();
                resultList.Add(sp);

                var props = DatabaseContext.SamplePointPropertyValues.Where(prop => prop.SamplePointId == dbsp.Id);
                foreach (DataAccess.SamplePointPropertyValues dbpv in props.ToList())
                {
                    var type = spCfg.GetSamplePointPropertyType(dbpv.SamplePointPropertyTypeId).TypeId;
                    var sppv = CreateSamplePointPropertyValue(dbsp.Id, dbpv, type);
                    sp.PropertyList.Add(sppv);
                }
            }

            return resultList;
        }

        public Data.SamplePoint GetNoID()
        {
            if (noID is null)
            {
                // Cached after the first lookup, so later database changes to that sample point
                // are not reflected.
                noID = GetNoIDSamplePoint();
            }
            return noID;
        }

        private Data.SamplePoint GetNoIDSamplePoint()
        {
            // Unlike the list queries, this lookup does not exclude deleted rows, and First throws
            // InvalidOperationException when no row has the label.
            var noIDSamplePoint = DatabaseContext.SamplePoints.Where(p => p.Label == "********").First();
            var props = DatabaseContext.SamplePointPropertyValues.Where(prop => prop.SamplePointId == noIDSamplePoint.Id);
            var sp = noIDSamplePoint.CreateSamplePoint();
            foreach (DataAccess.SamplePointPropertyValues dbpv in props.ToList())
            {
                var type = spCfg.GetSamplePointPropertyType(dbpv.SamplePointPropertyTypeId).TypeId;
                var sppv = CreateSamplePointPropertyValue(sp.Id, dbpv, type);
                sp.PropertyList.Add(sppv);
            }
            return sp;
        }

        public async Task<SamplePointCollection> GetSamplePointsAsync(int[] samplePointIds)
        {
            // Ids with no matching row, or whose row is deleted, are simply absent from the
            // result, which follows Order rather than the order of the array.
            var samplePoints = DatabaseContext.SamplePoints.Where(sp => sp.TimeDeletedUtc.HasValue== false &&
                                                            samplePointIds.Contains(sp.Id)).OrderBy(x => x.Order);

            var list = await samplePoints.ToListAsync();

            var resultList = new SamplePointCollection();

            foreach (DataAccess.SamplePoints dbsp in list)
            {
                var sp = dbsp.CreateSamplePoint();
                resultList.Add(sp);

                // Get the sample points property list...
                var props = DatabaseContext.SamplePointPropertyValues.Where(prop => prop.SamplePointId == dbsp.Id);
                foreach (DataAccess.SamplePointPropertyValues dbpv in props.ToList())
                {
                    var type = spCfg.GetSamplePointPropertyType(dbpv.SamplePointPropertyTypeId).TypeId;
                    var sppv = CreateSamplePointPropertyValue(dbsp.Id, dbpv, type);
                    sp.PropertyList.Add(sppv);
                }
            }
            return resultList;
        }

        public async Task<DataAccess.SamplePoints> CreateSamplePointAsync(Data.SamplePoint newSamplePoint)
        {
            DataAccess.SamplePoints dbRec = new DataAccess.SamplePoints()
            {
                Order = newSamplePoint.Order,
                Label = newSamplePoint.Label,
                TimeCreatedUtc = DateTime.UtcNow,
                CreationMethod = newSamplePoint.CreationMethod,
                ParentTopLevelGroupId = newSamplePoint.ParentTopLevelGroupId == -1 ? 1 : newSamplePoint.ParentTopLevelGroupId,
                ParentSecondLevelGroupId = newSamplePoint.ParentSecondLevelGroupId == -1 ? 1 : newSamplePoint.ParentSecondLevelGroupId
            };

            DatabaseContext.SamplePoints.Add(dbRec);
            int v1 = await DatabaseContext.SaveChangesAsync();
            // After a successful save the returned entity carries its database-generated Id; null
            // is returned when no row was written.
            return v1 > 0 ? dbRec : null;
        }

        private Data.SamplePointPropertyValue CreateSamplePointPropertyValue(int samplePointId, DataAccess.SamplePointPropertyValues dbpv, int type)
        {
            var val = new Data.SamplePointPropertyValue
            {
                Id = dbpv.Id,
                PropertyTypeId = dbpv.SamplePointPropertyTypeId,
                PropertyDataTypeId = type,
            };

            // Int32, Option and FlowDeviceType read IntValue with null as 0, and Float reads
            // NumberValue with null as 0.
            switch ((DataType)type)
            {
                case DataType.Int32:
                case DataType.Option:
                case DataType.FlowDeviceType:
                    val.Value = dbpv.IntValue.GetValueOrDefault();
                    break;
                case DataType.Float:
                    val.Value = dbpv.NumberValue.GetValueOrDefault();
                    break;
                case DataType.Flag:
                    // A flag is true only when IntValue is exactly 1, so 0, 2 and null all give
                    // false.
                    val.Value = dbpv.IntValue.GetValueOrDefault() == 1;
                    break;
                default:
                    // Every other data type takes StringValue as it is, which may be null.
                    val.Value = dbpv.StringValue;
                    break;
            }
            return val;
        }
    }
}
