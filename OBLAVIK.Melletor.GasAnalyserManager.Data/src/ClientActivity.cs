using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    /// <summary>
    /// Links a per-connection client id to a user and a time.
    /// </summary>
    public class ClientActivity
    {
        // this is the unique ID assigned to the client when it connects to the service
        public Guid ClientId { get; set; }

        public Guid UserId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
