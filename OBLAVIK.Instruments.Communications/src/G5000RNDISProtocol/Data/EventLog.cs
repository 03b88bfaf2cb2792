using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data
{
    #region EventLog

    /// <summary>
    /// Serialized as an "events" element with an empty namespace, so each EventItem is written
    /// straight under it with no namespace prefix.
    /// </summary>
    [CollectionDataContract(Name = "events", Namespace = "")]
    public class EventLog :  List<EventItem>
    {
        #region Construction

        #region EventLog()

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLog"/> class.
        /// </summary>
        public EventLog() { }

        #endregion

        #endregion        
    }

    #endregion
}
