/*
 * Describes an event task for XML serialization: Name and Id are attributes, and each entry of
 * Events is written as a repeated Event child element with its own Id and Description attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public class MelletorEventTask
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Id")]
        public int Id { get; set; }

        [XmlElement("Event")]
        public List<MelletorEventTaskData> Events { get; set; }
    }

    [XmlRoot("Event")]
    public class MelletorEventTaskData
    {
        [XmlAttribute("Id")]
        public int Id { get; set; }

        [XmlAttribute("Description")]
        public string Description { get; set; }
    }
}
