/*
 * A secured object is keyed by a Guid, identified by a short ObjectType plus a string ObjectId,
 * and lists the ObjectPermissions rows attached to it.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SecuredObjects
    {
        public SecuredObjects()
        {
            // Starts empty so permissions can be added right after construction.
            ObjectPermissions = new HashSet<ObjectPermissions>();
        }

        public Guid Id { get; set; }
        public short ObjectType { get; set; }
        public string ObjectId { get; set; }

        public virtual ICollection<ObjectPermissions> ObjectPermissions { get; set; }
    }
}
