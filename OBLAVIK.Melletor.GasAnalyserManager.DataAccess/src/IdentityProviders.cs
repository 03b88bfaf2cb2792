/*
 * Holds an identity provider row with its users; the constructor starts Users as an empty HashSet,
 * so a new object's collection isn't null.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class IdentityProviders
    {
        public IdentityProviders()
        {
            Users = new HashSet<Users>();
        }

        public int Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<Users> Users { get; set; }
    }
}
