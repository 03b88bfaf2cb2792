using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    /// <summary>
    /// The row of System.Identification: the Data contract's fields and the organisation's
    /// address that the installer writes.
    /// </summary>
    public class Identification : OBLAVIK.Melletor.GasAnalyserManager.Data.Identification
    {
        public DateTime TimeCreated { get; set; }
        public string OrganisationName { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string Address3 { get; set; }
        public string PostalCode { get; set; }
        public int CountryIsocode { get; set; }
        public bool IsRegistered { get; set; }
    }
}
