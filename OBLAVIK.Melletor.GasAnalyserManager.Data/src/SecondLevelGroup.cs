/*
 * A second-level group under a top-level group, with ParentId naming that parent, holding its
 * sample points. Clone makes a copy whose CanEdit is reset and whose points are cloned one at a
 * time.
 */
using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class SecondLevelGroup
    {
        /// <summary>
        /// Static, so one pair of display names is shared by every SecondLevelGroup.
        /// </summary>
        public static string NameOfGroup { get; set; }
        public static string PluralNameOfGroup { get; set; }

        public int Id { get; set; }

        public int ParentId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Indicates whether the current record user has access to modify this record.
        /// </summary>
        public bool CanEdit { get; set; }

        public DateTime DateCreatedUTC { get; set; }

        public DateTime? DateModifiedUTC { get; set; }

        /// <summary>
        /// Gets and Sets the collection of SamplePoints for this group.
        /// </summary>
        public SamplePointCollection SamplePoints { get; set; }

        public SecondLevelGroup()
        {
            CanEdit = true;
        }

        public SecondLevelGroup Clone(bool thisItemOnly = false)
        {
            // CanEdit is set to true on the copy, whatever the source's value.
            SecondLevelGroup slg = new SecondLevelGroup
            {
                Id = this.Id,
                CanEdit = true,
                Name = this.Name,
                ParentId = this.ParentId,
                DateCreatedUTC = this.DateCreatedUTC,
                DateModifiedUTC = this.DateModifiedUTC,
            };

            // With thisItemOnly true, or with no source points, SamplePoints on the copy stays
            // null; otherwise the copy gets its own collection, so adding or removing points
            // leaves the source's list alone.
            if (!thisItemOnly && this.SamplePoints != null)
            {
                slg.SamplePoints = new SamplePointCollection();

                foreach (SamplePoint sp in SamplePoints)
                {
                    SamplePoint clonedSP = sp.Clone();
                    slg.SamplePoints.Add(clonedSP);
                }
            }

            return slg;
        }

        public override string ToString()
        {
            // Example: Name "North" and Id 4 give "North (4)".
            return String.Format("{0} ({1})", Name, Id);
        }
    }
}
