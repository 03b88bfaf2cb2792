/*
 * One line of a sample point profile, holding a profile id and a property id. Only the profile
 * side has a navigation property.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointProfileDetail
    {
        public int Id { get; set; }
        public int SamplePointProfileId { get; set; }
        public int SamplePointPropertyId { get; set; }

        public virtual SamplePointProfileMaster SamplePointProfile { get; set; }
    }
}
