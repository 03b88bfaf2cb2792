/*
 * The constructor starts both related collections as empty HashSets, so a new technician's
 * collections are non-null until reassigned.
 */
using System.Collections.Generic;
using OBLAVIK.Instruments.Melletor.Models;

namespace OBLAVIK.Instruments.Melletor.Models
{
    public partial class Technicians
    {
        public Technicians()
        {
            CalHistory = new HashSet<CalHistory>();
            ReadingMaster = new HashSet<ReadingMaster>();
        }
    }
}
