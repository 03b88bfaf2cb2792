/*
 * One step of a sampling route: its Order, the ids it points at, and the object references that
 * SamplingRoute.ResolveReferences fills in from those ids.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class RouteItem
    {
        public int Id { get; set; }

        public int Order { get; set; }

        public int TopLevelGroupId { get; set; }

        /// <summary>
        /// A null SecondLevelGroupId makes the step cover the whole top-level group when
        /// SamplePointsManager builds its list; a null SamplePointId does the same for the whole
        /// second-level group.
        /// </summary>
        public int? SecondLevelGroupId { get; set; }

        public int? SamplePointId { get; set; }

        public TopLevelGroup TopLevelGroup { get; set; }

        public SecondLevelGroup SecondLevelGroup { get; set; }

        public SamplePoint SamplePoint { get; set; }
    }
}
