/*
 * Unit systems, matched in XML by the lowercase words imperial and metric.
 */
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Models
{
    public enum LSGAMUnits
    {
        [XmlEnum("imperial")]
        Imperial,
        [XmlEnum("metric")]
        Metric
    }
}
