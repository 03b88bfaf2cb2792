/*
 * Holds settings: a Guid id, a database version number, the creation time and the creating user
 * id. It also holds the organisation name, three address lines, a postal code and an int country
 * ISO code.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class Settings
    {
        public Guid Id { get; set; }
        public int DatabaseVersion { get; set; }
        /// <summary>
        /// TimeCreated has no Utc suffix, unlike the creation times on the other classes here.
        /// </summary>
        public DateTime TimeCreated { get; set; }
        public Guid CreatedByUserId { get; set; }
        public string OrganisationName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string PostalCode { get; set; }
        public int CountryIsocode { get; set; }
    }
}
