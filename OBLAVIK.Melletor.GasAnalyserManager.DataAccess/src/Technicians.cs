/*
 * Stores a technician: a string TechId, a name, a language, and created, modified and deleted UTC
 * times. It also holds an optional mapped user id, two edit flags and a TechPin string. There are
 * no navigation properties, so MappedUserId is a bare Guid.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class Technicians
    {
        public int Id { get; set; }
        public string TechId { get; set; }
        public string Name { get; set; }
        public string Language { get; set; }
        public DateTime TimeCreatedUtc { get; set; }
        public DateTime? TimeModifiedUtc { get; set; }
        public DateTime? TimeDeletedUtc { get; set; }
        public Guid? MappedUserId { get; set; }
        public bool CanEditId { get; set; }
        public bool CanEditSettings { get; set; }
        public string TechPin { get; set; }
    }
}
