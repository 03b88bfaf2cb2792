using System;

namespace OBLAVIK.Melletor.GasAnalyserManager.Data 
{
    /// <summary>
    /// A person who takes readings on an instrument.
    /// </summary>
    public class Technician
    {
        /// <summary>
        /// Gets or Sets the Id of the Technician
        /// </summary>
        public Int32 Id { get; set; }

        /// <summary>
        /// Gets or Sets the Technician Identifier (For Example: the Inspector's Badge Number or ID)
        /// </summary>
        public String TechID { get; set; }

        /// <summary>
        /// Gets or Sets the name of the Technician
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Gets or Sets the 4 digit Pin number the Technician uses
        /// </summary>
        public String TechPin { get; set; }

        /// <summary>
        /// Gets or Sets the Id number for the language which the Technician uses
        /// </summary>
        public String Language { get; set; }

        /// <summary>
        /// Gets or Sets whether the Technician can change the reading ID (Session ID)
        /// </summary>
        public Int32 CanEditId { get; set; }

        /// <summary>
        /// Gets or Sets whether the Technician can access the settings on the Instrument
        /// </summary>
        public Int32 CanEditSettings { get; set; }

        /// <summary>
        /// Gets or Sets the UTC time that the Technician record was captured at.
        /// </summary>
        public DateTime TimeCreatedUTC { get; set; }

        /// <summary>
        /// Gets or Sets the UTC time that the Technician record was modified at.
        /// </summary>
        public DateTime? TimeModifiedUTC { get; set; }

        /// <summary>
        /// Gets the UTC time that the Technician record was deleted at.
        /// </summary>
        public DateTime? TimeDeletedUTC { get; set;}

        /// <summary>
        /// Guid mapping to user account details if available
        /// </summary>
        public Guid? MappedUserId { get; set; }

        public Technician()
        {
            // By default a new technician may change the reading id but may not change instrument
            // settings.
            CanEditId = 1;
            CanEditSettings = 0;
        }

        /// <summary>
        /// For example, Id 5 with TechID "A12" gives "5:A12".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", Id.ToString(), TechID);
        }

        /// <summary>
        /// Validates 
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                // A technician needs a TechID and a name. The pin may be blank, but if it is given
                // it must be exactly 4 characters; digits are not checked.
                return !String.IsNullOrWhiteSpace(TechID) && !String.IsNullOrWhiteSpace(Name) && (String.IsNullOrWhiteSpace(TechPin) || TechPin.Length == 4);
            }
        }
    }
}
