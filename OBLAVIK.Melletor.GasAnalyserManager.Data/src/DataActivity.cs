/*
 * Logs one user action: the user, the kind of activity, the object targeted by id, type and item
 * text, and when the action happened.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class DataActivity
    {
        public Guid User { get; set; }
        public int TargetId { get; set; }
        public ObjectType TargetType { get; set; }
        public DataActivityType ActivityTipe { get; set; }
        public DateTime Timestamp { get; set; }
        public string TargetItem { get; set; }
    }
   
}
