/*
 * Abstract base for calibration records that convert to and from fixed-length byte images.
 * XmlInclude lets XmlSerializer write and read the listed subclasses wherever a CalSet is
 * declared.
 */
using OBLAVIK.Melletor.Modules.Communications.Data;
using System.Xml.Serialization;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    [XmlInclude(typeof(DefaultCalSet))]
    [XmlInclude(typeof(TwoZoneCalSet))]
    [XmlInclude(typeof(Series5CalSet))]
    [XmlInclude(typeof(CommonCalSet))]
    [XmlInclude(typeof(TableCalSet))]
    [XmlInclude(typeof(LookupTableCalSet))]
    [XmlInclude(typeof(GainCalSet))]
    public abstract class CalSet
    {
        /// <summary>
        /// Left out of XML; each subclass's parameterless constructor, which XmlSerializer calls
        /// when reading, sets it again.
        /// </summary>
        [XmlIgnore]
        public int DataLength { get; protected set; }

        public abstract void SetData(byte[] data);
        public abstract byte[] GetBytes();
    }
}
