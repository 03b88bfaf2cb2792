/*
 * Maps a relational database of instruments, readings, logging sessions, sample points, gas mixes,
 * users and permissions onto Entity Framework Core entity types. Each DbSet exposes one table.
 * OnModelCreating gives every entity its schema-qualified table in one of four schemas (System,
 * Data, Config, Security) and, where needed, its column names, sizes, keys, unique indexes,
 * database defaults and foreign-key relationships. Options come either from the caller through the
 * options constructor or, when none select a provider, from the fallback in OnConfiguring. EF Core
 * builds the model once per context type and reuses it, so any change below affects every query
 * and every SaveChanges made through this context.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace OBLAVIK.Melletor.GasAnalyserManager.DataAccess
{
    /// <summary>
    /// One instance tracks the entities loaded or added through its DbSets and writes their changes
    /// back on SaveChanges. Like any DbContext it is not meant to be used from several threads at
    /// once.
    /// </summary>
    public class OBLAVIKGasAnalyserManagerContext : DbContext
    {
        /// <summary>
        /// Used when no options object is supplied. OnConfiguring then sees an unconfigured builder
        /// and applies its built-in SQL Server connection.
        /// </summary>
        public OBLAVIKGasAnalyserManagerContext()
        {
        }

        /// <summary>
        /// Takes options built elsewhere, such as a dependency-injection registration. If those
        /// options already select a provider, OnConfiguring leaves them untouched.
        /// </summary>
        public OBLAVIKGasAnalyserManagerContext(DbContextOptions<OBLAVIKGasAnalyserManagerContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each set below queries one mapped table and stages inserts, updates and deletes for it.
        /// The sets are virtual, so a subclass or mocking library can replace them.
        /// </summary>
        public virtual DbSet<ActivityCodes> ActivityCodes { get; set; }
        public virtual DbSet<ChangesLog> ChangesLog { get; set; }
        public virtual DbSet<ChannelCategories> ChannelCategories { get; set; }
        public virtual DbSet<ChannelValueStatus> ChannelValueStatus { get; set; }
        public virtual DbSet<Channels> Channels { get; set; }
        public virtual DbSet<Clients> Clients { get; set; }
        public virtual DbSet<Configuration> Configuration { get; set; }
        public virtual DbSet<CreatedChannels> CreatedChannels { get; set; }
        public virtual DbSet<CsvImportMappings> CsvImportMappings { get; set; }
        public virtual DbSet<DataLogMaster> DataLogMaster { get; set; }
        public virtual DbSet<DataLogValues> DataLogValues { get; set; }
        public virtual DbSet<GasMixes> GasMixes { get; set; }
        public virtual DbSet<GasMixesComponents> GasMixesComponents { get; set; }
        public virtual DbSet<Gases> Gases { get; set; }
        public virtual DbSet<GroupMembers> GroupMembers { get; set; }
        public virtual DbSet<Groups> Groups { get; set; }
        public virtual DbSet<Identification> Identification { get; set; }
        public virtual DbSet<IdentityProviders> IdentityProviders { get; set; }
        public virtual DbSet<InstrumentModulesHistory> InstrumentModulesHistory { get; set; }
        public virtual DbSet<Instruments> Instruments { get; set; }
        public virtual DbSet<ObjectPermissions> ObjectPermissions { get; set; }
        public virtual DbSet<ObjectTypes> ObjectTypes { get; set; }
        public virtual DbSet<PermissionTypes> PermissionTypes { get; set; }
        /// <summary>
        /// Permissions is mapped as keyless in OnModelCreating, so this set can be queried but its
        /// rows cannot be tracked, updated or deleted through SaveChanges.
        /// </summary>
        public virtual DbSet<Permissions> Permissions { get; set; }
        public virtual DbSet<Phrases> Phrases { get; set; }
        public virtual DbSet<ReadingDownloadActivity> ReadingDownloadActivity { get; set; }
        public virtual DbSet<ReadingLoggingSession> ReadingLoggingSession { get; set; }
        public virtual DbSet<ReadingLoggingSessionInstruments> ReadingLoggingSessionInstruments { get; set; }
        public virtual DbSet<ReadingMaster> ReadingMaster { get; set; }
        public virtual DbSet<ReadingStringValueTypes> ReadingStringValueTypes { get; set; }
        public virtual DbSet<ReadingStrings> ReadingStrings { get; set; }
        public virtual DbSet<ReadingValues> ReadingValues { get; set; }
        public virtual DbSet<ReadingsExportMappings> ReadingsExportMappings { get; set; }
        public virtual DbSet<SamplePointCollectionsDetails> SamplePointCollectionsDetails { get; set; }
        public virtual DbSet<SamplePointCollectionsMaster> SamplePointCollectionsMaster { get; set; }
        public virtual DbSet<SamplePointProfileDetail> SamplePointProfileDetail { get; set; }
        public virtual DbSet<SamplePointProfileMaster> SamplePointProfileMaster { get; set; }
        public virtual DbSet<SamplePointPropertyDataTypes> SamplePointPropertyDataTypes { get; set; }
        public virtual DbSet<SamplePointPropertyTypes> SamplePointPropertyTypes { get; set; }
        public virtual DbSet<SamplePointPropertyValues> SamplePointPropertyValues { get; set; }
        public virtual DbSet<SamplePoints> SamplePoints { get; set; }
        public virtual DbSet<SecondLevelGroups> SecondLevelGroups { get; set; }
        public virtual DbSet<SecuredObjects> SecuredObjects { get; set; }
        public virtual DbSet<SystemData> SystemData { get; set; }
        public virtual DbSet<TagActivities> TagActivities { get; set; }
        public virtual DbSet<TagDataTypes> TagDataTypes { get; set; }
        public virtual DbSet<TagTypes> TagTypes { get; set; }
        public virtual DbSet<Tags> Tags { get; set; }
        public virtual DbSet<Technicians> Technicians { get; set; }
        public virtual DbSet<TopLevelGroups> TopLevelGroups { get; set; }
        public virtual DbSet<UoM> UoM { get; set; }
        public virtual DbSet<Users> Users { get; set; }

        /// <summary>
        /// EF Core calls this for every instance, whichever constructor was used. The IsConfigured
        /// check below is what stops injected settings from being replaced.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // IsConfigured becomes true once a provider has been chosen, for example by
            // UseSqlServer in injected options. Only a builder with no provider gets the fallback.
            if (!optionsBuilder.IsConfigured)
            {
                // Fallback connection to a local named SQL Server instance using Windows
                // integrated authentication. The string is fixed here, so pointing at another
                // server or database means either editing this line or passing options through the
                // other constructor.
                optionsBuilder.UseSqlServer("Server=.\\ID10223;Database=GAMDB5;Trusted_Connection=True;");
            }
        }

        /// <summary>
        /// Each Entity&lt;T&gt; block maps one type to its table and declares what EF conventions
        /// would not infer on their own: explicit keys, column names that differ from property
        /// names, lengths, defaults and relationships. HasMaxLength and IsRequired shape the column
        /// types. EF itself does not check string lengths before saving, so an overlong value only
        /// fails when SQL Server rejects the statement.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<ActivityCodes>(entity =>
            {
                // Without ToTable, the table name would come from the DbSet name in the default
                // schema, not from the System schema.
                entity.ToTable("ActivityCodes", "System");

                // ValueGeneratedNever means the caller must set Id before inserting. EF sends the
                // value as given and never expects the database to produce one, so two new rows
                // with the same Id fail on the primary key.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name).HasMaxLength(50);
            });

            modelBuilder.Entity<ChangesLog>(entity =>
            {
                entity.ToTable("ChangesLog", "System");

                // A message longer than 200 characters makes the save fail, so callers building
                // log text must shorten it first.
                entity.Property(e => e.Message).HasMaxLength(200);

                // ActivityCode holds the foreign-key value itself, so the related row is reached
                // through ActivityCodeNavigation. No OnDelete is given for this relationship or
                // the next one, so EF's convention decides: cascade when the key is required,
                // ClientSetNull when it is nullable.
                entity.HasOne(d => d.ActivityCodeNavigation)
                    .WithMany(p => p.ChangesLog)
                    .HasForeignKey(d => d.ActivityCode)
                    .HasConstraintName("FK_AuditLog_To_ActivityCodes");

                entity.HasOne(d => d.ObjectType)
                    .WithMany(p => p.ChangesLog)
                    .HasForeignKey(d => d.ObjectTypeId)
                    .HasConstraintName("FK_AuditLog_To_ObjectTypes");
            });

            modelBuilder.Entity<ChannelCategories>(entity =>
            {
                entity.ToTable("ChannelCategories", "Data");

                // Category ids are chosen by the application, as in the other lookup tables here
                // that use ValueGeneratedNever, not by the database.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // Description is NOT NULL and limited to 20 characters, so a category without a
                // description cannot be inserted.
                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasMaxLength(20);
            });

            // No ValueGeneratedNever is set for this entity, so its key follows EF conventions: an
            // integer key named Id is treated as database-generated.
            modelBuilder.Entity<ChannelValueStatus>(entity =>
            {
                entity.ToTable("ChannelValueStatus", "Data");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(20);
            });

            modelBuilder.Entity<Channels>(entity =>
            {
                entity.ToTable("Channels", "Data");

                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Description).HasMaxLength(30);

                // The properties G5kname, Gam1channelId and IncachannelId differ in casing from
                // their columns, so each one is mapped to its exact column name.
                entity.Property(e => e.G5kname)
                    .HasColumnName("G5KName")
                    .HasMaxLength(25);

                entity.Property(e => e.Gam1channelId).HasColumnName("GAM1ChannelId");

                entity.Property(e => e.IncachannelId).HasColumnName("INCAChannelId");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(25);

                // If SortOrder still holds its type's default value when a channel is inserted, EF
                // leaves the column out of the INSERT and SQL Server stores 1000. For example, a
                // new channel whose SortOrder is left unset gets 1000. For a non-nullable int, an
                // explicit 0 is treated the same way.
                entity.Property(e => e.SortOrder).HasDefaultValueSql("((1000))");

                // CategoryId has no explicit delete behavior, so what happens to channels when a
                // category is deleted follows the convention for the key's nullability.
                entity.HasOne(d => d.Category)
                    .WithMany(p => p.Channels)
                    .HasForeignKey(d => d.CategoryId)
                    .HasConstraintName("FK_Channels_to_Category");

                // ClientSetNull means the database does not cascade. When a UoM is deleted, EF
                // sets UoM to null only on channels it is tracking, and the delete fails with a
                // foreign-key error if an untracked channel row still refers to it.
                entity.HasOne(d => d.UoMNavigation)
                    .WithMany(p => p.Channels)
                    .HasForeignKey(d => d.UoM)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_Channels_to_UoM");
            });

            modelBuilder.Entity<Clients>(entity =>
            {
                // The primary key is InstallationId rather than Id, so it must be declared here.
                // Its constraint name is set explicitly so that generated scripts use exactly this
                // name instead of one chosen by EF.
                entity.HasKey(e => e.InstallationId)
                    .HasName("PK__Clients__5F69B6F457B33852");

                entity.ToTable("Clients", "System");

                // InstallationId must be supplied by client code. EF never asks the database for
                // it, so inserting a client with an InstallationId already stored fails on the
                // key.
                entity.Property(e => e.InstallationId).ValueGeneratedNever();

                entity.Property(e => e.ApplicationId)
                    .IsRequired()
                    .HasMaxLength(36);

                entity.Property(e => e.ClientVersion)
                    .IsRequired()
                    .HasMaxLength(50);

                entity.Property(e => e.DeviceName)
                    .IsRequired()
                    .HasMaxLength(50);

                // These UTC columns are plain mappings with no value converter, so nothing in this
                // context turns local times into UTC. Callers must store UTC values themselves.
                entity.Property(e => e.InstallTimeUtc)
                    .HasColumnName("InstallTimeUTC");

                entity.Property(e => e.LastAccessedUtc)
                    .HasColumnName("LastAccessedUTC");

                // Os maps to the upper-case OS column. Like ApplicationId, ClientVersion and
                // DeviceName, it is required, so a client row cannot be saved without it.
                entity.Property(e => e.Os)
                    .IsRequired()
                    .HasColumnName("OS")
                    .HasMaxLength(50);
            });

            modelBuilder.Entity<Configuration>(entity =>
            {
                // Configuration rows live in the Config schema and carry a required Name of up to
                // 50 characters plus an optional StringValue of up to 255.
                entity.ToTable("Configuration", "Config");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                entity.Property(e => e.StringValue).HasMaxLength(255);
            });

            modelBuilder.Entity<CreatedChannels>(entity =>
            {
                entity.ToTable("CreatedChannels", "Data");

                // CreatedChannels ids are assigned by the application, like Channels ids, so
                // inserts must set Id.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // ChannelId gets only its column name, ChannelID, in this block. No relationship
                // is declared for it here.
                entity.Property(e => e.ChannelId).HasColumnName("ChannelID");

                entity.Property(e => e.Description).HasMaxLength(30);

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(25);

                // _5k maps to the column named 5K, because a C# identifier cannot begin with a
                // digit.
                entity.Property(e => e._5k).HasColumnName("5K");

                // As with Channels, deleting a UoM is not cascaded to created channels. An
                // untracked row still referring to the unit makes the delete fail.
                entity.HasOne(d => d.UoMNavigation)
                    .WithMany(p => p.CreatedChannels)
                    .HasForeignKey(d => d.UoM)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_CreatedChannels_to_UoM");
            });

            modelBuilder.Entity<CsvImportMappings>(entity =>
            {
                entity.ToTable("CsvImportMappings", "Config");

                // Fixed-length nchar(1) and required, so exactly one delimiter character is stored
                // per mapping. Longer values are rejected, and an empty string comes back as a
                // single space.
                entity.Property(e => e.Delimiter)
                    .IsRequired()
                    .HasMaxLength(1)
                    .IsFixedLength();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);
            });

            modelBuilder.Entity<DataLogMaster>(entity =>
            {
                entity.ToTable("DataLogMaster", "Data");

                // Each data-log master row belongs to a logging session through LoggingSessionId.
                // The delete behavior follows the convention for that key's nullability.
                entity.HasOne(d => d.LoggingSession)
                    .WithMany(p => p.DataLogMaster)
                    .HasForeignKey(d => d.LoggingSessionId)
                    .HasConstraintName("FK_DataLogMaster_To_Session");
            });

            modelBuilder.Entity<DataLogValues>(entity =>
            {
                entity.ToTable("DataLogValues", "Data");

                // Each logged value links to an instrument, a ReadingMaster row and a value
                // status. None of these has an explicit delete behavior, so the convention for
                // each key's nullability decides whether deleting the parent cascades.
                entity.HasOne(d => d.Instrument)
                    .WithMany(p => p.DataLogValues)
                    .HasForeignKey(d => d.InstrumentId)
                    .HasConstraintName("FK_DataLogValues_To_Instrument");

                entity.HasOne(d => d.Reading)
                    .WithMany(p => p.DataLogValues)
                    .HasForeignKey(d => d.ReadingId)
                    .HasConstraintName("FK_DataLogValues_To_ReadingMaster");

                entity.HasOne(d => d.ValueStatusNavigation)
                    .WithMany(p => p.DataLogValues)
                    .HasForeignKey(d => d.ValueStatus)
                    .HasConstraintName("FK_DataLogValues_To_ValueStatus");
            });

            modelBuilder.Entity<GasMixes>(entity =>
            {
                entity.ToTable("GasMixes", "Data");

                // This index and the next one make BottleSerial and MixName unique across all gas
                // mixes. A duplicate in either is rejected by the database as a unique-key
                // violation at save time, not by EF.
                entity.HasIndex(e => e.BottleSerial)
                    .HasName("UQ__GasMixes__6DBB43DD21414062")
                    .IsUnique();

                entity.HasIndex(e => e.MixName)
                    .HasName("UQ__GasMixes__45A2CECBA2FAE937")
                    .IsUnique();

                entity.Property(e => e.BottleSerial)
                    .IsRequired()
                    .HasMaxLength(30);

                entity.Property(e => e.Description).HasMaxLength(30);

                // The SQL datetime type, rather than datetime2, only holds dates from 1753 onward
                // and rounds times to about 3 ms. DateTime.MinValue therefore cannot be saved, and
                // stored times may differ slightly from the ones written.
                entity.Property(e => e.ExpiryDate).HasColumnType("datetime");

                entity.Property(e => e.MixName)
                    .IsRequired()
                    .HasMaxLength(30);

                entity.Property(e => e.SamplePointLabel).HasMaxLength(20);
            });

            modelBuilder.Entity<GasMixesComponents>(entity =>
            {
                // The key is the pair (GasMixId, GasId), so a given gas can appear in a given mix
                // only once. Adding the same pair twice makes EF throw when it starts tracking the
                // second entity, or makes the save fail if the first row is already stored.
                entity.HasKey(e => new { e.GasMixId, e.GasId })
                    .HasName("PK__GasMixes__014C3A092397E5F1");

                entity.ToTable("GasMixesComponents", "Data");

                // Both foreign keys are part of the primary key, so they can never be set to null.
                // ClientSetNull therefore cannot detach components: a gas or mix that still has
                // component rows cannot be deleted until those rows are removed.
                entity.HasOne(d => d.Gas)
                    .WithMany(p => p.GasMixesComponents)
                    .HasForeignKey(d => d.GasId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_GasMixesComponents_To_Gases");

                entity.HasOne(d => d.GasMix)
                    .WithMany(p => p.GasMixesComponents)
                    .HasForeignKey(d => d.GasMixId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_GasMixesComponents_To_GasMixes");
            });

            modelBuilder.Entity<Gases>(entity =>
            {
                entity.ToTable("Gases", "Data");

                // Gas names are unique and at most 10 characters. Inserting a second gas with the
                // same name fails in the database.
                entity.HasIndex(e => e.GasName)
                    .HasName("UQ__Gases__7FAB699E97876E58")
                    .IsUnique();

                entity.Property(e => e.GasName)
                    .IsRequired()
                    .HasMaxLength(10);
            });

            modelBuilder.Entity<GroupMembers>(entity =>
            {
                entity.ToTable("GroupMembers", "Security");

                // GroupMembers ids are assigned by the application, so each new membership row
                // needs an Id set before insert.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // Deleting a group does not cascade to its members in the database. Members must
                // be removed first, unless EF is tracking them and GroupId is nullable, in which
                // case EF nulls it.
                entity.HasOne(d => d.Group)
                    .WithMany(p => p.GroupMembers)
                    .HasForeignKey(d => d.GroupId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_GroupMembers_To_Groups");
            });

            modelBuilder.Entity<Groups>(entity =>
            {
                entity.ToTable("Groups", "Security");

                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // The created and modified times map to columns with an upper-case UTC suffix.
                // Only the names change; the values are stored as given.
                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");
            });

            modelBuilder.Entity<Identification>(entity =>
            {
                entity.ToTable("Identification", "System");

                // There is no identity generation here, so the Identification row's Id is set by
                // the caller.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // Address1 and Address2 are required while Address3 is optional. All three allow
                // 100 characters.
                entity.Property(e => e.Address1)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.Address2)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.Address3).HasMaxLength(100);

                // CountryIsocode maps to CountryISOCode. Only the name differs; no length or
                // nullability is configured for it.
                entity.Property(e => e.CountryIsocode).HasColumnName("CountryISOCode");

                entity.Property(e => e.OrganisationName)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.PostalCode).HasMaxLength(50);

                entity.Property(e => e.SupportEmail).HasMaxLength(50);

                entity.Property(e => e.SupportName).HasMaxLength(50);

                entity.Property(e => e.SupportPhone).HasMaxLength(50);
            });

            modelBuilder.Entity<IdentityProviders>(entity =>
            {
                entity.ToTable("IdentityProviders", "Security");

                // Identity provider ids are fixed by the application. Users refers to them through
                // the IdentityProvider foreign key configured at the end of this method.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name).HasMaxLength(50);
            });

            modelBuilder.Entity<InstrumentModulesHistory>(entity =>
            {
                entity.ToTable("InstrumentModulesHistory", "Data");

                // Both serials are required and limited to 20 characters. The block configures
                // only these lengths and the datetime type of TimeFitted, not any link to
                // Instruments.
                entity.Property(e => e.InstrumentSerial)
                    .IsRequired()
                    .HasMaxLength(20);

                entity.Property(e => e.ModuleSerial)
                    .IsRequired()
                    .HasMaxLength(20);

                // TimeFitted uses SQL datetime, with the same 1753 lower bound and roughly 3 ms
                // rounding as GasMixes.ExpiryDate.
                entity.Property(e => e.TimeFitted).HasColumnType("datetime");
            });

            modelBuilder.Entity<Instruments>(entity =>
            {
                entity.ToTable("Instruments", "Data");

                entity.Property(e => e.FirmwareVersion).HasMaxLength(20);

                entity.Property(e => e.ModelName).HasMaxLength(20);

                // SerialNumber is required and at most 20 characters. FirmwareVersion and
                // ModelName share the 20-character limit but may be left empty.
                entity.Property(e => e.SerialNumber)
                    .IsRequired()
                    .HasMaxLength(20);
            });

            modelBuilder.Entity<ObjectPermissions>(entity =>
            {
                // One row per (ObjectId, PermittedObjectId) pair, so the same pair of objects can
                // be stored only once.
                entity.HasKey(e => new { e.ObjectId, e.PermittedObjectId });

                entity.ToTable("ObjectPermissions", "Security");

                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");

                // ObjectId is part of the key and cannot be nulled. A secured object that still
                // has permission rows therefore cannot be deleted until those rows are removed.
                entity.HasOne(d => d.Object)
                    .WithMany(p => p.ObjectPermissions)
                    .HasForeignKey(d => d.ObjectId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_ObjectPermission_To_SecuredObjects");
            });

            modelBuilder.Entity<ObjectTypes>(entity =>
            {
                entity.ToTable("ObjectTypes", "System");

                // ObjectTypes ids are assigned by the application. ChangesLog refers to them
                // through ObjectTypeId.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name).HasMaxLength(50);
            });

            modelBuilder.Entity<PermissionTypes>(entity =>
            {
                entity.ToTable("PermissionTypes", "Security");

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasMaxLength(50);
            });

            modelBuilder.Entity<Permissions>(entity =>
            {
                // Keyless: EF can read Security.Permissions but cannot track its rows. Changes to
                // this table have to be made outside SaveChanges, for example with raw SQL.
                entity.HasNoKey();

                entity.ToTable("Permissions", "Security");
            });

            modelBuilder.Entity<Phrases>(entity =>
            {
                // The composite key (Id, LanguageCode, SubLangCode) lets one phrase Id have one
                // row per language and sub-language. Two rows with Id 5 can coexist only if their
                // LanguageCode or SubLangCode differ.
                entity.HasKey(e => new { e.Id, e.LanguageCode, e.SubLangCode })
                    .HasName("PK_Phrases_Language");

                entity.ToTable("Phrases", "System");
            });

            modelBuilder.Entity<ReadingDownloadActivity>(entity =>
            {
                entity.ToTable("ReadingDownloadActivity", "Data");

                entity.Property(e => e.ComputerName).HasMaxLength(85);

                // Download activity rows reference an instrument and a user. Neither link sets a
                // delete behavior, so the convention for each key's nullability applies.
                entity.HasOne(d => d.Instrument)
                    .WithMany(p => p.ReadingDownloadActivity)
                    .HasForeignKey(d => d.InstrumentId)
                    .HasConstraintName("FK_ReadingDLActivity_To_Instrument");

                entity.HasOne(d => d.User)
                    .WithMany(p => p.ReadingDownloadActivity)
                    .HasForeignKey(d => d.UserId)
                    .HasConstraintName("FK_ReadingDLActivity_To_Users");
            });

            modelBuilder.Entity<ReadingLoggingSession>(entity =>
            {
                entity.ToTable("ReadingLoggingSession", "Data");

                entity.Property(e => e.ComputerName).HasMaxLength(85);

                entity.Property(e => e.SessionName).HasMaxLength(85);

                // Each logging session links to a user through UserId. The instruments taking part
                // in a session are listed in ReadingLoggingSessionInstruments.
                entity.HasOne(d => d.User)
                    .WithMany(p => p.ReadingLoggingSession)
                    .HasForeignKey(d => d.UserId)
                    .HasConstraintName("FK_ReadingLoggingSession_To_Users");
            });

            modelBuilder.Entity<ReadingLoggingSessionInstruments>(entity =>
            {
                // The composite key (SessionId, InstrumentId) lets an instrument be listed only
                // once per logging session.
                entity.HasKey(e => new { e.SessionId, e.InstrumentId })
                    .HasName("PK__ReadingL__BDC437466CEE7573");

                entity.ToTable("ReadingLoggingSessionInstruments", "Data");

                // Both key properties map to columns ending in upper-case ID.
                entity.Property(e => e.SessionId).HasColumnName("SessionID");

                entity.Property(e => e.InstrumentId).HasColumnName("InstrumentID");

                // Both links use ClientSetNull, but as key columns they cannot be nulled. A
                // session or instrument that still has rows here cannot be deleted until those
                // rows are removed.
                entity.HasOne(d => d.Instrument)
                    .WithMany(p => p.ReadingLoggingSessionInstruments)
                    .HasForeignKey(d => d.InstrumentId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_RLSessionInstruments_To_Instrument");

                entity.HasOne(d => d.Session)
                    .WithMany(p => p.ReadingLoggingSessionInstruments)
                    .HasForeignKey(d => d.SessionId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_RLSessionInstruments_To_Session");
            });

            modelBuilder.Entity<ReadingMaster>(entity =>
            {
                entity.ToTable("ReadingMaster", "Data");

                entity.Property(e => e.TimeStampUtc)
                    .HasColumnName("TimeStampUTC");

                // Only the SamplePoint link below uses ClientSetNull, so a sample point that has
                // readings cannot be deleted in the database. The DownloadSession, Site and
                // TagActivity links follow the convention for their key types.
                entity.HasOne(d => d.DownloadSession)
                    .WithMany(p => p.ReadingMaster)
                    .HasForeignKey(d => d.DownloadSessionId)
                    .HasConstraintName("FK_ReadingMaster_To_Session");

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.ReadingMaster)
                    .HasForeignKey(d => d.SamplePointId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_ReadingMaster_To_SamplePoints");

                entity.HasOne(d => d.Site)
                    .WithMany(p => p.ReadingMaster)
                    .HasForeignKey(d => d.SiteId)
                    .HasConstraintName("FK_ReadingMaster_To_TopLevelGroups");

                entity.HasOne(d => d.TagActivityNavigation)
                    .WithMany(p => p.ReadingMaster)
                    .HasForeignKey(d => d.TagActivity)
                    .HasConstraintName("FK_ReadingMaster_To_TagActivity");
            });

            modelBuilder.Entity<ReadingStringValueTypes>(entity =>
            {
                entity.ToTable("ReadingStringValueTypes", "Data");

                entity.Property(e => e.Name).HasMaxLength(100);
            });

            modelBuilder.Entity<ReadingStrings>(entity =>
            {
                // StringId matches neither Id nor ReadingStringsId, so EF would not find the key
                // by convention and it has to be declared.
                entity.HasKey(e => e.StringId)
                    .HasName("PK__ReadingS__12E93AC9A208898E");

                entity.ToTable("ReadingStrings", "Data");

                // Reading text is limited to 1024 characters per row.
                entity.Property(e => e.Text).HasMaxLength(1024);

                // A reading or string value type that still has string rows cannot be deleted in
                // the database unless EF is tracking those rows and ReadingId or
                // ReadingValueTypeId is nullable.
                entity.HasOne(d => d.Reading)
                    .WithMany(p => p.ReadingStrings)
                    .HasForeignKey(d => d.ReadingId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_ReadingStrings_To_ReadingMaster");

                entity.HasOne(d => d.ReadingValueType)
                    .WithMany(p => p.ReadingStrings)
                    .HasForeignKey(d => d.ReadingValueTypeId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_ReadingStrings_To_StringTypes");
            });

            modelBuilder.Entity<ReadingValues>(entity =>
            {
                entity.ToTable("ReadingValues", "Data");

                // Deleting a ReadingMaster row is not cascaded to its values by the database.
                // Remove the values first, unless EF tracks them and ReadingId is nullable.
                entity.HasOne(d => d.Reading)
                    .WithMany(p => p.ReadingValues)
                    .HasForeignKey(d => d.ReadingId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_ReadingValues_To_ReadingMaster");

                // ValueStatus holds the foreign-key value, so the status row is reached through
                // ValueStatusNavigation. Its delete behavior follows the convention.
                entity.HasOne(d => d.ValueStatusNavigation)
                    .WithMany(p => p.ReadingValues)
                    .HasForeignKey(d => d.ValueStatus)
                    .HasConstraintName("FK_ReadingValues_To_ValueStatus");
            });

            modelBuilder.Entity<ReadingsExportMappings>(entity =>
            {
                entity.ToTable("ReadingsExportMappings", "Config");

                // FileNameTemplate, MapColumns and SaveLocation are required but have no maximum
                // length, so string properties map to nvarchar(max) on SQL Server.
                entity.Property(e => e.FileNameTemplate).IsRequired();

                entity.Property(e => e.MapColumns).IsRequired();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                entity.Property(e => e.SaveLocation).IsRequired();
            });

            modelBuilder.Entity<SamplePointCollectionsDetails>(entity =>
            {
                entity.ToTable("SamplePointCollectionsDetails", "Config");

                // Each detail row refers to its collection and may also refer to a sample point, a
                // second-level group and a top-level group. The Collection and TopLevelGroup links
                // use ClientSetNull, while SamplePoint and SecondLevelGroup follow the delete
                // convention.
                entity.HasOne(d => d.Collection)
                    .WithMany(p => p.SamplePointCollectionsDetails)
                    .HasForeignKey(d => d.CollectionId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SPCollectionDetails_To_SPCollectionMaster");

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.SamplePointCollectionsDetails)
                    .HasForeignKey(d => d.SamplePointId)
                    .HasConstraintName("FK_SPCollectionDetails_To_SamplePoints");

                entity.HasOne(d => d.SecondLevelGroup)
                    .WithMany(p => p.SamplePointCollectionsDetails)
                    .HasForeignKey(d => d.SecondLevelGroupId)
                    .HasConstraintName("FK_SPCollectionDetails_To_SecondLevelGroup");

                entity.HasOne(d => d.TopLevelGroup)
                    .WithMany(p => p.SamplePointCollectionsDetails)
                    .HasForeignKey(d => d.TopLevelGroupId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SPCollectionDetails_To_TopLevelGroup");
            });

            modelBuilder.Entity<SamplePointCollectionsMaster>(entity =>
            {
                entity.ToTable("SamplePointCollectionsMaster", "Config");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // Created, deleted and modified times map to columns with an upper-case UTC suffix
                // and are stored as given.
                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeDeletedUtc)
                    .HasColumnName("TimeDeletedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");
            });

            modelBuilder.Entity<SamplePointProfileDetail>(entity =>
            {
                entity.ToTable("SamplePointProfileDetail", "Config");

                // A profile master that still has detail rows cannot be deleted in the database,
                // because this link does not cascade.
                entity.HasOne(d => d.SamplePointProfile)
                    .WithMany(p => p.SamplePointProfileDetail)
                    .HasForeignKey(d => d.SamplePointProfileId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePointProfileDetail");
            });

            modelBuilder.Entity<SamplePointProfileMaster>(entity =>
            {
                entity.ToTable("SamplePointProfileMaster", "Config");

                // The profile's created and modified dates map to DateCreatedUTC and
                // DateModifiedUTC.
                entity.Property(e => e.DateCreatedUtc)
                    .HasColumnName("DateCreatedUTC");

                entity.Property(e => e.DateModifiedUtc)
                    .HasColumnName("DateModifiedUTC");

                entity.Property(e => e.Description).HasMaxLength(100);
            });

            modelBuilder.Entity<SamplePointPropertyDataTypes>(entity =>
            {
                entity.ToTable("SamplePointPropertyDataTypes", "Config");

                // Property data type ids are fixed by the application and referenced by
                // SamplePointPropertyTypes.DataType.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasMaxLength(50);
            });

            modelBuilder.Entity<SamplePointPropertyTypes>(entity =>
            {
                entity.ToTable("SamplePointPropertyTypes", "Config");

                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // UoMid maps to UoMId. This block sets only the column name for it; no
                // relationship to UoM is declared here.
                entity.Property(e => e.UoMid).HasColumnName("UoMId");

                // If Width still holds its type's default value on insert, EF omits it and the
                // database stores 100. A property type saved without a width therefore reads back
                // as 100.
                entity.Property(e => e.Width).HasDefaultValueSql("((100))");

                // DataType holds the foreign-key value, so the data type row is reached through
                // DataTypeNavigation. A data type still used by any property type cannot be
                // deleted in the database.
                entity.HasOne(d => d.DataTypeNavigation)
                    .WithMany(p => p.SamplePointPropertyTypes)
                    .HasForeignKey(d => d.DataType)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePointPropertyTypes_To_SamplePointPropertyDataTypes");
            });

            modelBuilder.Entity<SamplePointPropertyValues>(entity =>
            {
                entity.ToTable("SamplePointPropertyValues", "Config");

                // Neither link cascades. A sample point or property type that still has values
                // cannot be deleted until those value rows are removed, unless EF tracks them and
                // the keys are nullable.
                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.SamplePointPropertyValues)
                    .HasForeignKey(d => d.SamplePointId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePointPropertyValues_To_SamplePoints");

                entity.HasOne(d => d.SamplePointPropertyType)
                    .WithMany(p => p.SamplePointPropertyValues)
                    .HasForeignKey(d => d.SamplePointPropertyTypeId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePointPropertyValues_To_SamplePointPropertyTypes");
            });

            modelBuilder.Entity<SamplePoints>(entity =>
            {
                entity.ToTable("SamplePoints", "Config");

                entity.Property(e => e.AlternativeLabel).HasMaxLength(30);

                // Label is required and at most 20 characters. AlternativeLabel is optional and
                // may hold 30.
                entity.Property(e => e.Label)
                    .IsRequired()
                    .HasMaxLength(20);

                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeDeletedUtc)
                    .HasColumnName("TimeDeletedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");

                // A sample point carries foreign keys to both a second-level and a top-level
                // group. Neither delete cascades, so a group with sample points cannot be deleted
                // in the database while those rows remain.
                entity.HasOne(d => d.ParentSecondLevelGroup)
                    .WithMany(p => p.SamplePoints)
                    .HasForeignKey(d => d.ParentSecondLevelGroupId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePoints_To_SecondLevelGroup");

                entity.HasOne(d => d.ParentTopLevelGroup)
                    .WithMany(p => p.SamplePoints)
                    .HasForeignKey(d => d.ParentTopLevelGroupId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SamplePoints_To_TopLevelGroup");
            });

            modelBuilder.Entity<SecondLevelGroups>(entity =>
            {
                entity.ToTable("SecondLevelGroups", "Config");

                entity.Property(e => e.DateCreatedUtc)
                    .HasColumnName("DateCreatedUTC");

                entity.Property(e => e.DateDeletedUtc)
                    .HasColumnName("DateDeletedUTC");

                entity.Property(e => e.DateModifiedUtc)
                    .HasColumnName("DateModifiedUTC");

                // Fixed-length, non-Unicode char(20). A shorter value comes back padded with
                // spaces, so "AB" reads as "AB" followed by 18 spaces; comparisons should trim it.
                // Characters outside the column's code page are not kept.
                entity.Property(e => e.LabelTemplate)
                    .HasMaxLength(20)
                    .IsUnicode(false)
                    .IsFixedLength();

                // If MaximumSamplePointIdLength still holds its type's default value when a
                // second-level group is inserted, EF omits it and the database supplies 12.
                entity.Property(e => e.MaximumSamplePointIdLength).HasDefaultValueSql("((12))");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // Deleting a top-level group is not cascaded to its second-level groups. Those
                // rows must be removed or moved first.
                entity.HasOne(d => d.TopLevelGroup)
                    .WithMany(p => p.SecondLevelGroups)
                    .HasForeignKey(d => d.TopLevelGroupId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_SecondLevelGroups_To_TopLevelGroup");
            });

            modelBuilder.Entity<SecuredObjects>(entity =>
            {
                entity.ToTable("SecuredObjects", "Security");

                // SecuredObjects ids are assigned by the application. ObjectPermissions rows refer
                // to them, which blocks deleting an object that still has permissions.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // ObjectId is non-Unicode text of up to 50 characters, so characters outside the
                // column's code page are not kept.
                entity.Property(e => e.ObjectId)
                    .HasMaxLength(50)
                    .IsUnicode(false);
            });

            modelBuilder.Entity<SystemData>(entity =>
            {
                entity.ToTable("SystemData", "System");

                entity.Property(e => e.Id).ValueGeneratedNever();

                // Dbversion maps to DBVersion, and the two timestamps below map to columns with an
                // upper-case UTC suffix. SystemData ids are set by the application.
                entity.Property(e => e.Dbversion).HasColumnName("DBVersion");

                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeSchemaLastUpdatedUtc)
                    .HasColumnName("TimeSchemaLastUpdatedUTC");
            });

            modelBuilder.Entity<TagActivities>(entity =>
            {
                entity.ToTable("TagActivities", "Data");

                entity.Property(e => e.ComputerName).HasMaxLength(85);

                // A tag activity refers to an instrument, a site and a user. None of these links
                // sets a delete behavior, so the convention for each key's nullability applies.
                entity.HasOne(d => d.Instrument)
                    .WithMany(p => p.TagActivities)
                    .HasForeignKey(d => d.InstrumentId)
                    .HasConstraintName("FK_TagActivity_To_Instrument");

                entity.HasOne(d => d.Site)
                    .WithMany(p => p.TagActivities)
                    .HasForeignKey(d => d.SiteId)
                    .HasConstraintName("FK_TagActivity_To_TopLevel");

                entity.HasOne(d => d.User)
                    .WithMany(p => p.TagActivities)
                    .HasForeignKey(d => d.UserId)
                    .HasConstraintName("FK_TagActivity_To_Users");
            });

            modelBuilder.Entity<TagDataTypes>(entity =>
            {
                entity.ToTable("TagDataTypes", "Config");

                // Tag data type ids are fixed by the application and referenced by
                // TagTypes.DataType.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasMaxLength(50);
            });

            modelBuilder.Entity<TagTypes>(entity =>
            {
                entity.ToTable("TagTypes", "Config");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // Prompt is required with no length limit. Name is required and limited to 50
                // characters.
                entity.Property(e => e.Prompt).IsRequired();

                entity.Property(e => e.UoMid).HasColumnName("UoMId");

                // As with SamplePointPropertyTypes, DataType is the foreign-key value and
                // DataTypeNavigation is the related row. A data type still used by a tag type
                // cannot be deleted in the database.
                entity.HasOne(d => d.DataTypeNavigation)
                    .WithMany(p => p.TagTypes)
                    .HasForeignKey(d => d.DataType)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_TagTypes_To_TagDataTypes");
            });

            modelBuilder.Entity<Tags>(entity =>
            {
                entity.ToTable("Tags", "Data");

                // Both links from Tags use ClientSetNull. A tag activity, or the row TagDataType
                // refers to, cannot be deleted in the database while tags still reference it,
                // unless EF tracks those tags and the key is nullable.
                entity.HasOne(d => d.TagActivityNavigation)
                    .WithMany(p => p.Tags)
                    .HasForeignKey(d => d.TagActivity)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_Tags_To_TagActivities");

                entity.HasOne(d => d.TagDataTypeNavigation)
                    .WithMany(p => p.Tags)
                    .HasForeignKey(d => d.TagDataType)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_Tags_To_TagTypes");
            });

            modelBuilder.Entity<Technicians>(entity =>
            {
                entity.ToTable("Technicians", "Config");

                // Language is non-Unicode and at most 6 characters.
                entity.Property(e => e.Language)
                    .HasMaxLength(6)
                    .IsUnicode(false);

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                // TechId maps to TechID, is required and holds at most 4 characters. A fifth
                // character makes the save fail.
                entity.Property(e => e.TechId)
                    .IsRequired()
                    .HasColumnName("TechID")
                    .HasMaxLength(4);

                // TechPin is optional and up to 50 characters. Only its length is configured here.
                entity.Property(e => e.TechPin).HasMaxLength(50);

                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeDeletedUtc)
                    .HasColumnName("TimeDeletedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");
            });

            modelBuilder.Entity<TopLevelGroups>(entity =>
            {
                entity.ToTable("TopLevelGroups", "Config");

                entity.Property(e => e.Address).HasMaxLength(255);

                entity.Property(e => e.ContactName).HasMaxLength(50);

                entity.Property(e => e.DateCreatedUtc)
                    .HasColumnName("DateCreatedUTC");

                entity.Property(e => e.DateDeletedUtc)
                    .HasColumnName("DateDeletedUTC");

                entity.Property(e => e.DateModifiedUtc)
                    .HasColumnName("DateModifiedUTC");

                entity.Property(e => e.Email).HasMaxLength(100);

                // MaximumQtyIdQuestions and MaximumSamplePointIdLength have database defaults of 3
                // and 12. A new top-level group saved with both left at their type's default value
                // gets 3 and 12, and EF reads these generated values back after the insert.
                entity.Property(e => e.MaximumQtyIdQuestions).HasDefaultValueSql("((3))");

                entity.Property(e => e.MaximumSamplePointIdLength).HasDefaultValueSql("((12))");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(50);

                entity.Property(e => e.Phone).HasMaxLength(30);

                entity.Property(e => e.SamplePointIdTemplate).HasMaxLength(20);
            });

            modelBuilder.Entity<UoM>(entity =>
            {
                entity.ToTable("UoM", "Data");

                // UoM ids are assigned by the application. Channels and CreatedChannels refer to
                // them, and neither of those links cascades on delete.
                entity.Property(e => e.Id).ValueGeneratedNever();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(10);
            });

            modelBuilder.Entity<Users>(entity =>
            {
                entity.ToTable("Users", "Security");

                // User ids are set by the caller, not generated by the database.
                entity.Property(e => e.Id).ValueGeneratedNever();

                // First name, last name, login name and mobile phone are all required, so a user
                // without any one of them cannot be inserted.
                entity.Property(e => e.FirstName)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.LastName)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.LoginName)
                    .IsRequired()
                    .HasMaxLength(100);

                entity.Property(e => e.MobilePhone)
                    .IsRequired()
                    .HasMaxLength(50);

                // Password is required and limited to 256 characters. This mapping sets only its
                // size and nullability.
                entity.Property(e => e.Password)
                    .IsRequired()
                    .HasMaxLength(256);

                entity.Property(e => e.TimeCreatedUtc)
                    .HasColumnName("TimeCreatedUTC");

                entity.Property(e => e.TimeModifiedUtc)
                    .HasColumnName("TimeModifiedUTC");

                // IdentityProvider holds the foreign-key value, so the provider row is reached
                // through IdentityProviderNavigation. A provider still referred to by any user
                // cannot be deleted in the database.
                entity.HasOne(d => d.IdentityProviderNavigation)
                    .WithMany(p => p.Users)
                    .HasForeignKey(d => d.IdentityProvider)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("FK_Users_To_IdentityProviders");
            });
        }
    }
}
