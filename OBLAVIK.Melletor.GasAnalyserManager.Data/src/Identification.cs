/*
 * Holds record, service and creating-user identifiers, together with support contact name, email
 * and phone text.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class Identification
    {
        public Guid Id { get; set; }
        public Guid ServiceId { get; set; }
        public Guid CreatedByUserId { get; set; }
        public string SupportName { get; set; }
        public string SupportEmail { get; set; }
        public string SupportPhone { get; set; }
    }
}
