/*
 * Defines the serialisable shapes for a list of channels, with elements named channels and
 * channel, each holding an id, a short name, a long name and a unit-of-measure id.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol 
{
    [DataContract(Name = "channel", Namespace = "")]
    public class Channel
    {
        /// <summary>
        /// ChannelID and ShortName have no Order, so the data-contract serializer places them
        /// before the ordered members, in alphabetical order.
        /// </summary>
        [DataMember(Name = "ChannelID")]
        public int Id { get; set; }
        [DataMember(Name = "ShortName")]
        public string ShortName { get; set; }
        [DataMember(Name = "LongName", Order = 2)]
        public string LongName { get; set; }
        [DataMember(Name = "UoM", Order = 3)]
        public int UoMId { get; set; }
    }

    [CollectionDataContract(Name = "channels", Namespace = "")]
    public class ChannelList : List<Channel>
    {
        public ChannelList() : base() { }
    }
}
