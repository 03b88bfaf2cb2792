using System;
using System.Linq;
using OBLAVIK.Instruments.Communications;
using System.Text;

namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    public class FirmwareUpdateAppIdMap
    {
        /// <summary>
        /// Builds "platform_type_brand" in lower case, for example "x_customer_peldarix" when no
        /// brand is set. The brand check below never fails because a default is always filled in.
        /// </summary>
        public static string GetAppId(InstrumentInformation instrumentInfo, bool production = false)
        {
            var type = production == true ? "production" : "customer";
            var Platform = instrumentInfo.Platform.ToString().ToLower();
            var Brand = string.IsNullOrEmpty(instrumentInfo.Brand) ? "Peldarix" : instrumentInfo.Brand;

            var sb = new StringBuilder();
            sb.Append($"{Platform}_{type}");
            if (!string.IsNullOrEmpty(Brand))
            {
                sb.Append('_');
                sb.Append(Brand.ToLower());
            }
            return sb.ToString();
        }
    }
}
