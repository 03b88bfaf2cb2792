using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    /// <summary>
    /// Grants a permitted object (such as a security group) write access to a secured object.
    /// </summary>
    public class ObjectPermissions
    {
        public Guid ObjectId { get; set; }
        public Guid PermittedObjectId { get; set; }
        public bool Write { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeModifiedUtc { get; set; }

        public virtual SecuredObjects Object { get; set; }
    }
}
