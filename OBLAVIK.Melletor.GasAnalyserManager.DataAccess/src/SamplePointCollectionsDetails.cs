/*
 * One entry in a sample point collection. It always names a top level group, and the second level
 * group and sample point ids are nullable, so either may be absent.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointCollectionsDetails
    {
        public int Id { get; set; }
        public int CollectionId { get; set; }
        /// <summary>
        /// Order is a plain int; this class neither sorts entries by it nor rejects duplicate
        /// values.
        /// </summary>
        public int Order { get; set; }
        public int TopLevelGroupId { get; set; }
        public int? SecondLevelGroupId { get; set; }
        public int? SamplePointId { get; set; }

        public virtual SamplePointCollectionsMaster Collection { get; set; }
        public virtual SamplePoints SamplePoint { get; set; }
        public virtual SecondLevelGroups SecondLevelGroup { get; set; }
        public virtual TopLevelGroups TopLevelGroup { get; set; }
    }
}
