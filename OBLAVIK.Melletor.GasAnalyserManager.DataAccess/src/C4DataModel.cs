/*
 * Plain entity classes for a data-access layer: each class is a set of mapped properties, and rows
 * refer to each other through scalar id properties paired with virtual navigation properties.
 * Constructors of classes that own a one-to-many relation fill their collection properties with
 * empty HashSets, so a new instance can be added to without a null check. ActivityCodes and
 * ObjectTypes also carry short constants that classify ChangesLog entries through
 * ChangesLog.ActivityCode and ChangesLog.ObjectTypeId. No class here holds logic beyond property
 * storage and collection setup.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    /// <summary>
    /// The four constants, 1 to 4, are shorts like Id and ChangesLog.ActivityCode, so they can be
    /// compared with either without a cast.
    /// </summary>
    public class ActivityCodes
    {
        public const short Create = 1;
        public const short Update = 2;
        public const short Delete = 3;
        public const short Access = 4;
        public short Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<ChangesLog> ChangesLog { get; set; }

        public ActivityCodes()
        {
            // The set compares by reference, as these classes do not override Equals, so adding
            // the same ChangesLog instance twice keeps one copy while two equal-looking instances
            // are both kept.
            this.ChangesLog = new HashSet<ChangesLog>();
        }
    }

    public class ChangesLog
    {
        public long Id { get; set; }
        public Guid UserId { get; set; }
        public DateTime TimeStamp { get; set; }
        /// <summary>
        /// Both classification codes are nullable, so an entry may have no activity or object type,
        /// and then its matching navigation property has nothing to load.
        /// </summary>
        public short? ActivityCode { get; set; }
        public short? ObjectTypeId { get; set; }
        /// <summary>
        /// The logged object's identifier has a Guid slot and an integer slot, both nullable; this
        /// class does not require that either one is set.
        /// </summary>
        public Guid? GuidObjectId { get; set; }
        public long? IntObjectId { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// ChangeData is an unconstrained string; nothing here fixes its format or length.
        /// </summary>
        public string ChangeData { get; set; }

        /// <summary>
        /// Navigation properties are virtual so a generated subclass, such as a lazy-loading proxy,
        /// can override them.
        /// </summary>
        public virtual ActivityCodes ActivityCodeNavigation { get; set; }

        public virtual ObjectTypes ObjectType { get; set; }

        public ChangesLog()
        {
        }
    }

    public class ChannelCategories
    {
        public int Id { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// PhraseId is a plain int with no navigation property, so nothing in this model ties it to
        /// a Phrases row.
        /// </summary>
        public int PhraseId { get; set; }

        public virtual ICollection<Channels> Channels { get; set; }

        public ChannelCategories()
        {
            this.Channels = new HashSet<Channels>();
        }
    }

    public class Channels
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// UoM holds the unit's key as a short, and UoMNavigation is the related unit object.
        /// </summary>
        public short UoM { get; set; }
        public int? CategoryId { get; set; }
        public bool CanAlarmTarget { get; set; }
        /// <summary>
        /// These two ids are nullable ints with no navigation properties, so only the code that
        /// reads them gives them meaning.
        /// </summary>
        public int? Gam1channelId { get; set; }
        public int? IncachannelId { get; set; }
        public int SortOrder { get; set; }
        public string G5kname { get; set; }

        public virtual ChannelCategories Category { get; set; }

        public virtual UoM UoMNavigation { get; set; }

        public Channels()
        {
        }
    }

    /// <summary>
    /// Each row pairs two channel ids, but only the Gam2channelId side has a navigation property to
    /// a Channels object.
    /// </summary>
    public class ChannelsGam1map
    {
        public int Gam2channelId { get; set; }
        public int Gam1channelId { get; set; }

        public virtual Channels Gam2channel { get; set; }

        public ChannelsGam1map()
        {
        }
    }

    public class ChannelValueStatus
    {
        /// <summary>
        /// Id is a byte, the same type as DataLogValues.ValueStatus, which points back to it.
        /// </summary>
        public byte Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<DataLogValues> DataLogValues { get; set; }
        public virtual ICollection<ReadingValues> ReadingValues { get; set; }

        public ChannelValueStatus()
        {
            this.DataLogValues = new HashSet<DataLogValues>();
            this.ReadingValues = new HashSet<ReadingValues>();
        }
    }

    /// <summary>
    /// Clients has no navigation properties; its time fields are named as UTC, and Status is an int
    /// with no constants defined here.
    /// </summary>
    public class Clients
    {
        public System.Guid InstallationId { get; set; }
        public string ApplicationId { get; set; }
        public System.Guid? ServiceId { get; set; }
        public System.DateTime InstallTimeUtc { get; set; }
        public System.DateTime LastAccessedUtc { get; set; }
        public string Os { get; set; }
        public string DeviceName { get; set; }
        public string ClientVersion { get; set; }
        public int Status { get; set; }

        public Clients()
        {
        }
    }

    /// <summary>
    /// Each setting has a name and three nullable value slots of different types; which slot is
    /// filled is left to the callers.
    /// </summary>
    public class Configuration
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Nullable<bool> BooleanValue { get; set; }
        public Nullable<double> NumberValue { get; set; }
        public string StringValue { get; set; }

        public Configuration()
        {
        }
    }
    public class ObjectTypes
    {
        /// <summary>
        /// Fourteen constants, 0 to 13, stored as shorts for comparison with
        /// ChangesLog.ObjectTypeId.
        /// </summary>
        public const short System = 0;
        public const short UserGroup = 1;
        public const short User = 2;
        public const short TLG = 3;
        public const short SLG = 4;
        public const short SamplePoint = 5;
        public const short Route = 6;
        public const short Configuration = 7;
        public const short Technician = 8;
        public const short Instrument = 9;
        public const short Reading = 10;
        public const short Client = 11;
        public const short GasMix = 12;
        public const short ModuleHistory = 13;
        public short Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<ChangesLog> ChangesLog { get; set; }

        public ObjectTypes()
        {
            this.ChangesLog = new HashSet<ChangesLog>();
        }
    }

    public class CreatedChannels
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public short UoM { get; set; }
        /// <summary>
        /// Three independent bool flags, so a created channel can be marked for any combination of
        /// them.
        /// </summary>
        public bool Melletor { get; set; }
        public bool _5k { get; set; }
        public bool Inca { get; set; }
        /// <summary>
        /// ChannelId is nullable and has no navigation property, so a created channel may stand
        /// without a Channels row.
        /// </summary>
        public int? ChannelId { get; set; }

        public virtual UoM UoMNavigation { get; set; }

        public CreatedChannels()
        {
        }
    }

    public class DataLogMaster
    {
        public long Id { get; set; }

        /// <summary>
        /// When LoggingSessionId is null the record belongs to no logging session and
        /// LoggingSession stays empty.
        /// </summary>
        public Nullable<long> LoggingSessionId { get; set; }

        public Nullable<System.DateTime> TimeStamp { get; set; }

        public virtual ReadingLoggingSession LoggingSession { get; set; }

        public virtual ICollection<DataLogValues> DataLogValues { get; set; }
        public DataLogMaster()
        {
            this.DataLogValues = new HashSet<DataLogValues>();
        }
    }

    public class DataLogValues
    {
        public long Id { get; set; }
        /// <summary>
        /// ReadingId links to a DataLogMaster through the Reading navigation, not to ReadingValues.
        /// </summary>
        public Nullable<long> ReadingId { get; set; }

        public Nullable<int> ChannelId { get; set; }
        public Nullable<byte> ValueType { get; set; }
        public Nullable<float> Value { get; set; }
        /// <summary>
        /// ValueStatus is a nullable byte keyed to ChannelValueStatus.Id through
        /// ValueStatusNavigation.
        /// </summary>
        public Nullable<byte> ValueStatus { get; set; }
        public Nullable<int> DeviceChannelId { get; set; }
        public Nullable<int> InstrumentId { get; set; }

        public virtual Instruments Instrument { get; set; }
        public virtual DataLogMaster Reading { get; set; }
        public virtual ChannelValueStatus ValueStatusNavigation { get; set; }

        public DataLogValues()
        {
        }
    }

    public class Gases
    {
        public int Id { get; set; }
        public string GasName { get; set; }

        public virtual ICollection<GasMixesComponents> GasMixesComponents { get; set; }

        public Gases()
        {
            this.GasMixesComponents = new HashSet<GasMixesComponents>();
        }
    }

    public class GasMixes
    {
        public int Id { get; set; }
        public string MixName { get; set; }
        public string BottleSerial { get; set; }
        public Nullable<System.DateTime> ExpiryDate { get; set; }
        public string SamplePointLabel { get; set; }
        public string Description { get; set; }
        public bool PumpEnabled { get; set; }

        public virtual ICollection<GasMixesComponents> GasMixesComponents { get; set; }

        public GasMixes()
        {
            this.GasMixesComponents = new HashSet<GasMixesComponents>();
        }
    }

    /// <summary>
    /// Join entity between GasMixes and Gases, carrying a concentration per gas; its UoM is an int
    /// with no navigation, unlike the short UoM in Channels.
    /// </summary>
    public class GasMixesComponents
    {
        public int GasMixId { get; set; }
        public int GasId { get; set; }
        public double Concentration { get; set; }
        public int UoM { get; set; }

        public virtual Gases Gas { get; set; }
        public virtual GasMixes GasMix { get; set; }

        public GasMixesComponents()
        {
        }
    }

    public class GroupMembers
    {
        public int Id { get; set; }
        public System.Guid GroupId { get; set; }
        /// <summary>
        /// MemberId has no navigation property, so the table it refers to is not fixed by this
        /// class and depends on MemberType.
        /// </summary>
        public byte MemberType { get; set; }
        public System.Guid MemberId { get; set; }

        public virtual Groups Group { get; set; }

        public GroupMembers()
        {
        }
    }

    public class Groups
    {
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public System.DateTime TimeCreatedUtc { get; set; }
        public Nullable<System.DateTime> TimeModifiedUtc { get; set; }

        public virtual ICollection<GroupMembers> GroupMembers { get; set; }

        public Groups()
        {
            this.GroupMembers = new HashSet<GroupMembers>();
        }
    }

    /// <summary>
    /// Modules are tied to instruments by serial-number strings, not by Instruments.Id, so history
    /// rows do not depend on an Instruments row existing.
    /// </summary>
    public class InstrumentModulesHistory
    {
        public int Id { get; set; }
        public string InstrumentSerial { get; set; }
        public byte Position { get; set; }
        public string ModuleSerial { get; set; }
        public bool CurrentlyFitted { get; set; }
        public Nullable<System.DateTime> TimeFitted { get; set; }

        public InstrumentModulesHistory()
        {
        }
    }

    public class Instruments
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; }
        public Nullable<System.DateTime> TimeFirstConnected { get; set; }
        public Nullable<System.DateTime> TimeMostRecentConnection { get; set; }
        public string FirmwareVersion { get; set; }
        public Nullable<System.DateTime> NextServiceDueDate { get; set; }
        public Nullable<short> ModelCode { get; set; }
        public string ModelName { get; set; }

        /// <summary>
        /// DefaultAlarms is a single string; any structure inside it is not defined here.
        /// </summary>
        public string DefaultAlarms { get; set; }
        public virtual ICollection<DataLogValues> DataLogValues { get; set; }
        public virtual ICollection<ReadingDownloadActivity> ReadingDownloadActivity { get; set; }
        public virtual ICollection<ReadingLoggingSessionInstruments> ReadingLoggingSessionInstruments { get; set; }
        public virtual ICollection<TagActivities> TagActivities { get; set; }

        public Instruments()
        {
            this.DataLogValues = new HashSet<DataLogValues>();
            this.ReadingDownloadActivity = new HashSet<ReadingDownloadActivity>();
            this.ReadingLoggingSessionInstruments = new HashSet<ReadingLoggingSessionInstruments>();
            this.TagActivities = new HashSet<TagActivities>();
        }
    }

    public class Permissions
    {
        /// <summary>
        /// MemberType is an int here but a byte in GroupMembers, so comparing the two needs a
        /// conversion.
        /// </summary>
        public int MemberType { get; set; }
        public System.Guid MemberId { get; set; }
        public int PermissionTypeId { get; set; }

        public Permissions()
        {
        }
    }

    public class PermissionTypes
    {
        public int Id { get; set; }
        public string Description { get; set; }

        public PermissionTypes()
        {
        }
    }

    public class Phrases
    {
        public int Id { get; set; }
        /// <summary>
        /// Each phrase is identified by its Id together with a language and sub-language code, both
        /// shorts.
        /// </summary>
        public short LanguageCode { get; set; }
        public short SubLangCode { get; set; }
        public string Text { get; set; }

        public Phrases()
        {
        }
    }
}
