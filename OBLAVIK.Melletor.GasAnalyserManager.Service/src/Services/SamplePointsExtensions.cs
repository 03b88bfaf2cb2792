/*
 * Converts a SamplePoints database row into the Data.SamplePoint model. It copies the id, order,
 * label, the UTC created, modified and deleted times, and both parent group ids.
 */
using OBLAVIK.Melletor.GasAnalyserManager.DataAccess;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public static class SamplePointsExtensions
    {

        public static Data.SamplePoint CreateSamplePoint(this SamplePoints dbsp)
        {

            // Only scalar fields are copied; no related rows are carried across.
            var sp = new Data.SamplePoint()
            {
                Id = dbsp.Id,
                Order = dbsp.Order,
                Label = dbsp.Label,
                TimeCreatedUTC = dbsp.TimeCreatedUtc,
                TimeModifiedUTC = dbsp.TimeModifiedUtc,
                TimeDeletedUTC = dbsp.TimeDeletedUtc,
                ParentTopLevelGroupId = dbsp.ParentTopLevelGroupId,
                ParentSecondLevelGroupId = dbsp.ParentSecondLevelGroupId,
            };
            return sp;
        }
    }
}
