/*
 * Models a top-level group in the sampling hierarchy: contact and location details, an optional
 * question list and its second-level groups. Clone copies it with or without the child groups, and
 * RemoveAllGroups empties it.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    public class TopLevelGroup
    {
        /// <summary>
        /// Public static fields, so both display names are shared by every instance.
        /// </summary>
        public static string NameOfGroup;
        public static string PluralNameOfGroup;
        
        public int Id { get; set; }
        
        public string Name { get; set; }
        
        public string IdFormat { get; set; }
        
        public string Address { get; set; }
        
        public string Email { get; set; }
        
        public string ContactName { get; set; }
        
        public string Phone { get; set; }

        public double? Latitude { get; set; }
        
        public double? Longitude { get; set; }

        public bool CanEdit { get; set; }

        public DateTime DateCreatedUTC { get; set; }
        
        public DateTime? DateModifiedUTC { get; set; }

        public List<Question> Questions { get; set; }

        public SecondLevelGroupList Groups { get; set; }
    
        public TopLevelGroup()
        {
            CanEdit = true;
        }

        public TopLevelGroup Clone(bool thisItemOnly = false)
        {
            // CanEdit is not copied, so the copy gets true from the constructor; Questions is
            // assigned, so copy and source share one list object.
            TopLevelGroup tlg = new TopLevelGroup
            {
                Id = this.Id,
                Name = this.Name,
                IdFormat = this.IdFormat,
                Address = this.Address,
                Email = this.Email,
                ContactName = this.ContactName,
                Phone = this.Phone,
                Latitude = this.Latitude,
                Longitude = this.Longitude,
                DateCreatedUTC = this.DateCreatedUTC,
                DateModifiedUTC = this.DateModifiedUTC,
                Questions = this.Questions,
            };

            // With thisItemOnly false, each child is cloned with false too, so its sample points
            // are cloned as well; with true, or a null Groups, the copy's Groups stays null.
            if (!thisItemOnly && Groups != null)
            {
                tlg.Groups = new SecondLevelGroupList();

                foreach (SecondLevelGroup slg in Groups)
                {
                    tlg.Groups.Add(slg.Clone(thisItemOnly));
                }
            }

            return tlg;
        }

        public void RemoveAllGroups()
        {
            // Groups and every group's SamplePoints must be non-null or this throws; clearing the
            // points first empties the point collections of those group objects, not only this
            // list.
            foreach (var group in Groups)
            {
                group.SamplePoints.Clear();
            }
            Groups.Clear();
        }
    
        public override string ToString()
        {
            return String.Format("{0} ({1})", Name, Id);
        }
    }
}
