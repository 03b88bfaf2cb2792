/*
 * Holds a user role: its Guid, name and permission list, plus the identity-provider enum with
 * fixed integer values.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class UserGroup
    {
        public Guid GroupId { get; set; }
        public string GroupName { get; set; }
        public List<UserPermission> UserPermissions { get; set; }
    }

    public enum IdentityProvider { GAM = 0, AD = 1, QEDPORTAL = 2, LSGAM = 3, DATAFIELD = 4, SCS = 5, WM = 6 }
}
