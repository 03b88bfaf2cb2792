/*
 * Pairs a RouteItem with the top-level and second-level groups it belongs to and with its sample
 * point, and renders them as a slash-separated path.
 */
using GalaSoft.MvvmLight;
using OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Linq;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class RouteItemModel : ModelBase
    {
        private RouteItem data;
        private TopLevelGroupModel topLevel;
        private SecondLevelGroupModel secondLevel;
        private string samplePoint;

        public RouteItem Data
        {
            get
            {
                return data;
            }
            set
            {
                Set(ref data, value);
            }
        }

        public TopLevelGroupModel TopLevelParent
        {
            get
            {
                return topLevel;
            }
            set
            {
                Set(ref topLevel, value);
            }
        }

        public SecondLevelGroupModel SecondLevelParent
        {
            get
            {
                return secondLevel;
            }
            set
            {
                Set(ref secondLevel, value);
            }
        }

        public string SamplePoint
        {
            get
            {
                return samplePoint;
            }
            set
            {
                Set(ref samplePoint, value);
            }
        }

        /// <summary>
        /// Builds the path from the group names and the sample point, skipping absent parts. "Site"
        /// with no second level and "Inlet" gives "Site/Inlet"; with second level "Boiler" it gives
        /// "Site/Boiler/Inlet".
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            // topLevel must be set before ToString is called; a null Name only yields an empty
            // start.
            sb.Append(topLevel.Name ?? "");
            if (secondLevel != null)
            {
                // Appends secondLevel.Name even when it is null, which leaves a trailing "/".
                sb.Append("/" + secondLevel.Name);
            }
            if (SamplePoint != null)
            {
                sb.Append("/" + SamplePoint);
            }
            return sb.ToString();
        }
    }
}
