/*
 * Header of a sample point profile with a description, created and modified UTC dates, a nullable
 * read-only flag and its detail lines.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    public class SamplePointProfileMaster
    {
        public SamplePointProfileMaster()
        {
            // Starts empty so detail lines can be added right after construction.
            SamplePointProfileDetail = new HashSet<SamplePointProfileDetail>();
        }

        public int Id { get; set; }
        public string Description { get; set; }
        public DateTime DateCreatedUtc { get; set; }
        public DateTime? DateModifiedUtc { get; set; }
        /// <summary>
        /// IsReadOnly is a nullable bool, so code reading it has to decide how to treat null as
        /// well as true and false.
        /// </summary>
        public bool? IsReadOnly { get; set; }

        public virtual ICollection<SamplePointProfileDetail> SamplePointProfileDetail { get; set; }
    }
}
