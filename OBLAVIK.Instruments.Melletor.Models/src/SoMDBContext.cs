/*
 * Maps a set of entity types onto a SQLite database through Entity Framework Core, with one DbSet
 * per table or view. A context built from options uses whatever provider those options name. One
 * built with the parameterless constructor falls back, in OnConfiguring, to a local SQLite file.
 * OnModelCreating then sets up each entity: column names and declared SQL types, which keys the
 * caller must supply and which the database assigns, which columns have database defaults, and how
 * foreign keys tie dependents to principals. Keyless mappings, whether views or tables, are
 * read-only through EF; keyed entities can be tracked and saved.
 */
using System;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace OBLAVIK.Instruments.Melletor.Models
{
    /// <summary>
    /// Each instance tracks the entities it loads or adds until SaveChanges writes them together in
    /// one transaction. A DbContext is not thread-safe, so one instance should serve one logical
    /// operation at a time and not be shared across threads.
    /// </summary>
    public class SoMDBContext : DbContext
    {
        /// <summary>
        /// With no options passed in, IsConfigured is false in OnConfiguring, so a context made
        /// this way opens the SQLite file named there.
        /// </summary>
        public SoMDBContext()
        {
        }

        /// <summary>
        /// If these options already name a provider and connection, OnConfiguring sees IsConfigured
        /// as true and leaves them untouched. This lets tests or hosting code point the same model
        /// at another database.
        /// </summary>
        public SoMDBContext(DbContextOptions<SoMDBContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each DbSet exposes one mapped type for LINQ queries. Unless OnModelCreating names a
        /// table with ToTable or a view with ToView, EF takes the table name from the property
        /// name, so renaming one of these properties changes the table EF expects to find.
        /// </summary>
        public virtual DbSet<Answers> Answers { get; set; }
        public virtual DbSet<AnswersChoices> AnswersChoices { get; set; }
        public virtual DbSet<AnswersNumeric> AnswersNumeric { get; set; }
        public virtual DbSet<AnswersString> AnswersString { get; set; }
        public virtual DbSet<CalHistory> CalHistory { get; set; }
        public virtual DbSet<CalHistoryChannels> CalHistoryChannels { get; set; }
        public virtual DbSet<Channels> Channels { get; set; }
        public virtual DbSet<ChannelsWithHex> ChannelsWithHex { get; set; }
        public virtual DbSet<FlowDeviceTypes> FlowDeviceTypes { get; set; }
        public virtual DbSet<GasMixes> GasMixes { get; set; }
        public virtual DbSet<GasMixesComponents> GasMixesComponents { get; set; }
        public virtual DbSet<GenericAlarm> GenericAlarm { get; set; }
        public virtual DbSet<Grstype> Grstype { get; set; }
        public virtual DbSet<MemoryThresholds> MemoryThresholds { get; set; }
        public virtual DbSet<ModuleChannels> ModuleChannels { get; set; }
        public virtual DbSet<ModuleTransactions> ModuleTransactions { get; set; }
        public virtual DbSet<Modules> Modules { get; set; }
        public virtual DbSet<PossibleVirtualChannels> PossibleVirtualChannels { get; set; }
        public virtual DbSet<Qedpqctypes> Qedpqctypes { get; set; }
        public virtual DbSet<Question> Question { get; set; }
        public virtual DbSet<QuestionChoices> QuestionChoices { get; set; }
        public virtual DbSet<QuestionSite> QuestionSite { get; set; }
        public virtual DbSet<QuestionSp> QuestionSp { get; set; }
        public virtual DbSet<QuestionTypes> QuestionTypes { get; set; }
        public virtual DbSet<ReadingChannels> ReadingChannels { get; set; }
        public virtual DbSet<ReadingDetails> ReadingDetails { get; set; }
        public virtual DbSet<ReadingMaster> ReadingMaster { get; set; }
        public virtual DbSet<ReadingModules> ReadingModules { get; set; }
        public virtual DbSet<ReferencedQuestions> ReferencedQuestions { get; set; }
        public virtual DbSet<ReferencedSamplePoints> ReferencedSamplePoints { get; set; }
        public virtual DbSet<ReferencedTechnicians> ReferencedTechnicians { get; set; }
        public virtual DbSet<ReferencedTlgs> ReferencedTlgs { get; set; }
        public virtual DbSet<RmCounts> RmCounts { get; set; }
        public virtual DbSet<RouteItems> RouteItems { get; set; }
        public virtual DbSet<RouteSp> RouteSp { get; set; }
        public virtual DbSet<Routes> Routes { get; set; }
        public virtual DbSet<SamplePointType> SamplePointType { get; set; }
        public virtual DbSet<SamplePoints> SamplePoints { get; set; }
        public virtual DbSet<SamplePointsUsage> SamplePointsUsage { get; set; }
        public virtual DbSet<SecondLevelGroup> SecondLevelGroup { get; set; }
        public virtual DbSet<ShowTlg> ShowTlg { get; set; }
        public virtual DbSet<SiteQuestionUsage> SiteQuestionUsage { get; set; }
        public virtual DbSet<SpCounts> SpCounts { get; set; }
        public virtual DbSet<SpecificAlarm> SpecificAlarm { get; set; }
        public virtual DbSet<SpquestionUsage> SpquestionUsage { get; set; }
        /// <summary>
        /// Inside this namespace the name System resolves to the model type, not to the System
        /// namespace imported above. Types declared in the enclosing namespace are found before
        /// names brought in by using directives, so code in this class must write global::System to
        /// reach the framework namespace.
        /// </summary>
        public virtual DbSet<System> System { get; set; }
        public virtual DbSet<Technicians> Technicians { get; set; }
        public virtual DbSet<TlgCounts> TlgCounts { get; set; }
        public virtual DbSet<TopLevelGroup> TopLevelGroup { get; set; }
        public virtual DbSet<UnitConversion> UnitConversion { get; set; }
        public virtual DbSet<Units> Units { get; set; }
        public virtual DbSet<UoMPrefs> UoMPrefs { get; set; }
        public virtual DbSet<VirtualChannels> VirtualChannels { get; set; }

        /// <summary>
        /// EF calls this while the context initialises, after any options passed to the constructor
        /// have been applied, so it only adds to what the caller supplied.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Checking IsConfigured keeps the fallback from overriding a provider that injected
            // options have already chosen. Without this check, a context built for another
            // database would be switched to the local file.
            if (!optionsBuilder.IsConfigured)
            {
                // The file name is relative, so the file opened depends on the process's current
                // working directory. When no such file exists, Microsoft.Data.Sqlite's default
                // open mode creates an empty one rather than failing.
                optionsBuilder.UseSqlite("Datasource=som_master.db");
            }
        }

        /// <summary>
        /// EF builds this model once per context type and caches it for every later instance in the
        /// process. SQLite takes storage affinity from the declared type names used below. Any name
        /// containing INT gets INTEGER affinity, so UINT (4) and INT(1) store integers. Any name
        /// containing TEXT gets TEXT affinity, so WTEXT (30) stores text. DATETIME gets NUMERIC
        /// affinity. SQLite enforces neither the sizes in parentheses nor the unsigned prefix, so
        /// UINT (1) still accepts 300 or -1.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Answers has three principals, and none of its relationships states OnDelete. EF
            // therefore applies its default: cascade delete when the foreign key property is
            // non-nullable, and client set null when it is nullable.
            modelBuilder.Entity<Answers>(entity =>
            {
                // ValueGeneratedNever overrides EF's convention that integer keys are generated by
                // the database, so the caller must set Id before Add. If two new Answers objects
                // are both left at Id 0 in one context, the second Add throws because that key is
                // already tracked.
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.ReadingId)
                    .HasColumnName("ReadingID")
                    .HasColumnType("INT");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("INT");

                // The timestamp is held in two unsigned 32-bit columns, and the mapping keeps them
                // as two separate properties. Read as one 64-bit value with High32 as the upper
                // half, High32 = 1 and Low32 = 5 give 4294967301. Only the high half has a
                // database default, 0, so a row that omits it keeps just the low half.
                entity.Property(e => e.TimeStampHigh32)
                    .HasColumnName("TimeStamp_High32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.TimeStampLow32)
                    .HasColumnName("TimeStamp_Low32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.Tlgid)
                    .HasColumnName("TLGID")
                    .HasColumnType("INT");

                // WithMany names the inverse collection on the principal. Setting Reading here and
                // adding to the principal's Answers collection therefore change the same foreign
                // key, ReadingId.
                entity.HasOne(d => d.Reading)
                    .WithMany(p => p.Answers)
                    .HasForeignKey(d => d.ReadingId);

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.Answers)
                    .HasForeignKey(d => d.SamplePointId);

                entity.HasOne(d => d.Tlg)
                    .WithMany(p => p.Answers)
                    .HasForeignKey(d => d.Tlgid);
            });

            // Each row links one answer, one question and one chosen option. With ClientSetNull,
            // deleting a principal makes EF null the foreign key only on dependents it is tracking
            // at that moment. The relationship gets no cascading action in the schema, so
            // untracked dependents are left to the database's own foreign key rules.
            modelBuilder.Entity<AnswersChoices>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.AnswerId)
                    .HasColumnName("AnswerID")
                    .HasColumnType("INT");

                entity.Property(e => e.QuestionChoiceId)
                    .HasColumnName("QuestionChoiceID")
                    .HasColumnType("INT");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                entity.HasOne(d => d.Answer)
                    .WithMany(p => p.AnswersChoices)
                    .HasForeignKey(d => d.AnswerId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.QuestionChoice)
                    .WithMany(p => p.AnswersChoices)
                    .HasForeignKey(d => d.QuestionChoiceId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.AnswersChoices)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Holds a numeric answer for one question of one Answers row, with the same
            // ClientSetNull links as the choice rows.
            modelBuilder.Entity<AnswersNumeric>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.AnswerId)
                    .HasColumnName("AnswerID")
                    .HasColumnType("INT");

                // IsRequired makes NumericValue NOT NULL in the model. The declared TEXT(16) gives
                // the column TEXT affinity in SQLite, so whatever is written is stored as text,
                // and the 16 is not enforced as a length.
                entity.Property(e => e.NumericValue)
                    .IsRequired()
                    .HasColumnType("TEXT(16)");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                entity.HasOne(d => d.Answer)
                    .WithMany(p => p.AnswersNumeric)
                    .HasForeignKey(d => d.AnswerId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.AnswersNumeric)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Mirrors AnswersNumeric for string answers: the same Answer and Question links, and a
            // required value column.
            modelBuilder.Entity<AnswersString>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.AnswerId)
                    .HasColumnName("AnswerID")
                    .HasColumnType("INT");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                // SQLite does not enforce the (16) in TEXT(16). A longer StringValue is stored in
                // full unless something outside this mapping shortens it.
                entity.Property(e => e.StringValue)
                    .IsRequired()
                    .HasColumnType("TEXT(16)");

                entity.HasOne(d => d.Answer)
                    .WithMany(p => p.AnswersString)
                    .HasForeignKey(d => d.AnswerId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.AnswersString)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // CalHistory keeps technician and gas mix data on each row and also links to both
            // through foreign keys. Latitude and Longitude default to 0 when an insert omits them.
            modelBuilder.Entity<CalHistory>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.GasMixId).HasColumnType("INT");

                entity.Property(e => e.Latitude).HasDefaultValueSql("0");

                entity.Property(e => e.Longitude).HasDefaultValueSql("0");

                // The default expression begins with 0 and continues as an SQL line comment
                // listing result codes 0=Ok, 1=Pass and 2=Partial. That comment text is part of
                // the default string EF holds for the column.
                entity.Property(e => e.Result)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0\t-- 0=Ok, 1=Pass, 2=Partial, ...");

                // ShortName is NOT NULL yet has an empty-string default, so an insert that omits
                // it still satisfies the constraint.
                entity.Property(e => e.ShortName)
                    .IsRequired()
                    .HasColumnType("WTEXT (4)")
                    .HasDefaultValueSql("''");

                // This is the dependent side of the Technician link below, which targets the
                // principal's TechnicianId property rather than its primary key.
                entity.Property(e => e.TechnicianId)
                    .HasColumnName("TechnicianID")
                    .HasColumnType("UINT (2)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.TechnicianName)
                    .IsRequired()
                    .HasColumnType("WTEXT (30)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.TimeStampHigh32)
                    .HasColumnName("TimeStamp_High32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.TimeStampLow32)
                    .HasColumnName("TimeStamp_Low32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");

                // The GasMix link targets the principal's primary key. With ClientSetNull,
                // deleting a tracked mix nulls GasMixId on the CalHistory rows loaded in the same
                // context.
                entity.HasOne(d => d.GasMix)
                    .WithMany(p => p.CalHistory)
                    .HasForeignKey(d => d.GasMixId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                // HasPrincipalKey makes TechnicianId on the principal an alternate key. EF
                // requires its values to be unique and non-null, and throws if code changes it on
                // a saved, tracked technician. No OnDelete is given here, so delete behaviour
                // follows from whether CalHistory.TechnicianId is nullable.
                entity.HasOne(d => d.Technician)
                    .WithMany(p => p.CalHistory)
                    .HasPrincipalKey(p => p.TechnicianId)
                    .HasForeignKey(d => d.TechnicianId);
            });

            // One row per channel within a CalHistory run, joined to it through CalHistoryId.
            // ChannelId has no relationship configured in this method, so EF neither loads nor
            // checks a matching Channels row. CachedChName and CachedChUoM are stored on the row
            // itself.
            modelBuilder.Entity<CalHistoryChannels>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.CachedChName)
                    .IsRequired()
                    .HasColumnType("WTEXT(10)");

                entity.Property(e => e.CachedChUoM)
                    .HasColumnType("UINT(2)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.CalHistoryId).HasColumnType("INT");

                entity.Property(e => e.ChannelId)
                    .HasColumnType("UINT (2)");

                // ChannelNotFound is a one-byte integer flag with a database default of 0.
                entity.Property(e => e.ChannelNotFound)
                    .HasColumnType("UINT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Result).HasColumnType("UINT");

                entity.HasOne(d => d.CalHistory)
                    .WithMany(p => p.CalHistoryChannels)
                    .HasForeignKey(d => d.CalHistoryId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // No relationship into Channels is configured in this method. Every other entity here
            // that has a ChannelId keeps it as a plain column.
            modelBuilder.Entity<Channels>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Category)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.LongName)
                    .IsRequired()
                    .HasColumnType("WTEXT(20)");

                entity.Property(e => e.ShortName)
                    .IsRequired()
                    .HasColumnType("WTEXT(10)");

                entity.Property(e => e.UoM).HasColumnType("UINT (2)");
            });

            // Keyless and mapped with ToView, so EF can query it but never tracks, inserts or
            // updates its rows. EF migrations do not create views, so ChannelsWithHex must already
            // exist in the database. It repeats the Channels columns and adds one named hex.
            modelBuilder.Entity<ChannelsWithHex>(entity =>
            {
                entity.HasNoKey();

                entity.ToView("ChannelsWithHex");

                entity.Property(e => e.Category).HasColumnType("UINT (1)");

                entity.Property(e => e.Hex).HasColumnName("hex");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.LongName).HasColumnType("WTEXT(20)");

                entity.Property(e => e.ShortName).HasColumnType("WTEXT(10)");

                entity.Property(e => e.UoM).HasColumnType("UINT (2)");
            });

            // A lookup table whose ID the caller assigns. SortOrder and the four UINT(1) flags all
            // default to 0.
            modelBuilder.Entity<FlowDeviceTypes>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasColumnType("TEXT(100)");

                // HasDefaultValueSql tells EF that the database supplies a value. On insert, EF
                // leaves out any such property still at its CLR default, such as 0, false or null,
                // and the column default applies instead.
                entity.Property(e => e.IsPipeDiameterRestricted)
                    .HasColumnType("UINT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.IsRatioRestricted)
                    .HasColumnType("UINT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequiresOrificeDiameter)
                    .HasColumnType("UINT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequiresPipeDiameter)
                    .HasColumnType("UINT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.SortOrder)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");
            });

            // The key is GasMixId, not an ID column, and the database assigns it. A new mix
            // carries a temporary key until SaveChanges, after which EF reads back the stored
            // value.
            modelBuilder.Entity<GasMixes>(entity =>
            {
                entity.HasKey(e => e.GasMixId);

                // ManagedId is declared unique. A schema built from this model rejects a second
                // mix with the same ManagedId, while SQLite still allows several rows to leave it
                // NULL.
                entity.HasIndex(e => e.ManagedId)
                    .IsUnique();

                entity.Property(e => e.GasMixId)
                    .HasColumnType("INT")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.CanEditDelete).HasColumnType("UINT (1)");

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasColumnType("TEXT (40)");

                // The expiry date uses the same split high and low 32-bit columns as the
                // timestamps, and again only the high half defaults to 0.
                entity.Property(e => e.ExpiryDateHigh32)
                    .HasColumnName("ExpiryDate_High32")
                    .HasColumnType("UINT(4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ExpiryDateLow32)
                    .HasColumnName("ExpiryDate_Low32")
                    .HasColumnType("UINT(4)");

                // IsDeleted marks a row instead of removing it. No query filter is defined in this
                // method, so queries over GasMixes also return marked rows unless they test
                // IsDeleted themselves.
                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ManagedId).HasColumnType("UINT (4)");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnType("TEXT (20)");

                entity.Property(e => e.RunPump).HasColumnType("INT");

                // SamplePoint here is a plain TEXT (20) property, not a navigation, and has no
                // link to the SamplePoints entity.
                entity.Property(e => e.SamplePoint).HasColumnType("TEXT (20)");

                entity.Property(e => e.SerialNumber)
                    .IsRequired()
                    .HasColumnType("TEXT (20)");
            });

            // Components join a mix through GasMixId, which targets GasMixes.GasMixId as that
            // entity's declared key. Because Id is database-generated, new components need no key
            // chosen in code.
            modelBuilder.Entity<GasMixesComponents>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.CachedChName)
                    .IsRequired()
                    .HasColumnType("WTEXT(10)");

                entity.Property(e => e.CachedChUoM)
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.ChannelId)
                    .HasColumnType("INT");

                entity.Property(e => e.GasMixId).HasColumnType("INT");

                // Only the column name differs from the property, so Ppm reads and writes the PPM
                // column.
                entity.Property(e => e.Ppm).HasColumnName("PPM");

                entity.HasOne(d => d.GasMix)
                    .WithMany(p => p.GasMixesComponents)
                    .HasForeignKey(d => d.GasMixId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // An alarm row with a database-assigned Id. ChannelID is a plain column with no
            // relationship. Value1 and Value2 default to 0 when omitted.
            modelBuilder.Entity<GenericAlarm>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.AlarmTargetTypes).HasColumnType("UINT (1)");

                entity.Property(e => e.ChannelId)
                    .HasColumnName("ChannelID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.TriggerRules).HasColumnType("UINT (1)");

                entity.Property(e => e.Value1).HasDefaultValueSql("0");

                entity.Property(e => e.Value2).HasDefaultValueSql("0");
            });

            modelBuilder.Entity<Grstype>(entity =>
            {
                // ToTable replaces the table name EF would otherwise derive from the Grstype DbSet
                // with the name GRSType.
                entity.ToTable("GRSType");

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasColumnType("TEXT (10)");
            });

            // Keyless but not mapped to a view, so EF reads the MemoryThresholds table yet cannot
            // insert, update or delete through it. Changes to these rows have to be made outside
            // tracked entities.
            modelBuilder.Entity<MemoryThresholds>(entity =>
            {
                entity.HasNoKey();

                // The defaults put LowThreshPerc at 90 and CriticalThreshPerc at 99. The count
                // columns default to 0.
                entity.Property(e => e.CriticalThreshPerc)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("99");

                entity.Property(e => e.DeviceModelCode).HasColumnType("UINT (1)");

                entity.Property(e => e.LowThreshPerc)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("90");

                entity.Property(e => e.MaxReadingCnt)
                    .HasColumnType("UINT (2)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.MaxSamplePointCnt)
                    .HasColumnType("UINT (2)")
                    .HasDefaultValueSql("0");
            });

            // Each row belongs to a Modules entry through ModuleId, with ClientSetNull on delete.
            // ChannelID is kept as a plain value.
            modelBuilder.Entity<ModuleChannels>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.ChannelId)
                    .HasColumnName("ChannelID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.ModuleId)
                    .HasColumnName("ModuleID")
                    .HasColumnType("INT");

                entity.Property(e => e.SerialNumber).HasColumnType("TEXT (16)");

                entity.HasOne(d => d.Module)
                    .WithMany(p => p.ModuleChannels)
                    .HasForeignKey(d => d.ModuleId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // A transaction row has no relationship to Modules. It names a module only through its
            // SerialNumber and BayNumber columns, so EF does not check that the module exists.
            modelBuilder.Entity<ModuleTransactions>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Action).HasColumnType("UINT (1)");

                entity.Property(e => e.BayNumber).HasColumnType("UINT (1)");

                entity.Property(e => e.SerialNumber)
                    .IsRequired()
                    .HasColumnType("TEXT(16)");

                // The UTC timestamp is split like the others, and only the high half defaults to
                // 0.
                entity.Property(e => e.TimeStampUtcHigh32)
                    .HasColumnName("TimeStampUTC_High32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.TimeStampUtcLow32)
                    .HasColumnName("TimeStampUTC_Low32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");
            });

            // Id is supplied by the caller. SerialNumber is declared TEXT(8) here and TEXT(16) in
            // ModuleTransactions, but SQLite enforces neither size.
            modelBuilder.Entity<Modules>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.BayNumber).HasColumnType("UINT (1)");

                entity.Property(e => e.NumberInChan).HasColumnType("UINT (1)");

                entity.Property(e => e.NumberOuChan).HasColumnType("UINT (1)");

                entity.Property(e => e.Present).HasColumnType("UINT (1)");

                entity.Property(e => e.Revision).HasColumnType("UINT (1)");

                entity.Property(e => e.SerialNumber)
                    .IsRequired()
                    .HasColumnType("TEXT(8)");

                entity.Property(e => e.Type).HasColumnType("UINT (2)");
            });

            // Only IntUoM is linked, through IntUoMNavigation. ChannelID and SourceID stay plain
            // columns.
            modelBuilder.Entity<PossibleVirtualChannels>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Category)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ChannelId)
                    .HasColumnName("ChannelID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.ConvMode).HasColumnType("UINT (1)");

                entity.Property(e => e.ForBrand).HasColumnType("UINT (1)");

                entity.Property(e => e.ForModel).HasColumnType("UINT (1)");

                entity.Property(e => e.IntUoM).HasColumnType("UINT");

                // A new row's range defaults to 0.0 through 100.0, with OverRangeAt at 105.0 and
                // UnderRangeAt at -0.5, both just outside that span. If MaxReading is a
                // non-nullable number, setting it to 0.0 leaves it at its CLR default, EF omits it
                // on insert, and the row is stored with 100.0.
                entity.Property(e => e.MaxReading).HasDefaultValueSql("100.0");

                entity.Property(e => e.MinReading).HasDefaultValueSql("0.0");

                entity.Property(e => e.OverRangeAt).HasDefaultValueSql("105.0");

                entity.Property(e => e.Precision)
                    .HasColumnType("INT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.ProcessingOrder)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Removable)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.SourceId)
                    .HasColumnName("SourceID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.UnderRangeAt).HasDefaultValueSql("-0.5");

                // IntUoM is the foreign key of this relationship and targets the principal's
                // primary key. With ClientSetNull, deleting a tracked principal nulls IntUoM on
                // loaded rows.
                entity.HasOne(d => d.IntUoMNavigation)
                    .WithMany(p => p.PossibleVirtualChannels)
                    .HasForeignKey(d => d.IntUoM)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<Qedpqctypes>(entity =>
            {
                // Maps to the QEDPQCTypes table instead of the name derived from the DbSet.
                entity.ToTable("QEDPQCTypes");

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                // The default expression '?' is an SQL string literal, so its quotes belong in the
                // string. Without them the default would not be a text value.
                entity.Property(e => e.Colour).HasDefaultValueSql("'?'").HasColumnType("TEXT (50)");

                entity.Property(e => e.Description)
                    .HasColumnType("TEXT (50)")
                    .IsRequired();

                entity.Property(e => e.SortOrder)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");
            });

            modelBuilder.Entity<Question>(entity =>
            {
                // EF's naming convention makes QuestionId the key for this type.
                // ValueGeneratedNever means the caller assigns it.
                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT")
                    .ValueGeneratedNever();

                entity.Property(e => e.Format).HasColumnType("TEXT (10)");

                // The text after the 0 in this default is an SQL line comment and has no effect on
                // the value. As with the other IsDeleted columns, nothing here filters marked
                // questions out of queries.
                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0\t\t\t\t\t-- Has this been deleted?");

                entity.Property(e => e.Prompt)
                    .IsRequired()
                    .HasColumnType("WTEXT (50)");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");

                entity.Property(e => e.UoM).HasColumnType("WTEXT (10)");

                // Type refers to the principal's Type property rather than its primary key,
                // through HasPrincipalKey. That makes Type an alternate key on the principal: it
                // must be unique there, and EF rejects a change to it once the row is saved and
                // tracked.
                entity.HasOne(d => d.TypeNavigation)
                    .WithMany(p => p.Question)
                    .HasPrincipalKey(p => p.Type)
                    .HasForeignKey(d => d.Type)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            // Each choice belongs to one question through QuestionId. Its Id is generated by the
            // database when the choice is saved.
            modelBuilder.Entity<QuestionChoices>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                entity.Property(e => e.Text)
                    .IsRequired()
                    .HasColumnType("TEXT (50)");

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.QuestionChoices)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<QuestionSite>(entity =>
            {
                // Keyless view mappings like this one can be queried but never saved. They pair
                // question columns with a TLGID so questions can be listed per group.
                entity.HasNoKey();

                entity.ToView("QuestionSite");

                entity.Property(e => e.Format).HasColumnType("TEXT (10)");

                entity.Property(e => e.Prompt).HasColumnType("WTEXT (50)");

                entity.Property(e => e.QuestionId).HasColumnName("QuestionID").HasColumnType("INT");

                entity.Property(e => e.Tlgid).HasColumnName("TLGID").HasColumnType("INT");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");

                entity.Property(e => e.UoM).HasColumnType("WTEXT (10)");
            });

            modelBuilder.Entity<QuestionSp>(entity =>
            {
                // Same shape as QuestionSite, but keyed by SamplePointID instead of TLGID. It is
                // read-only through EF.
                entity.HasNoKey();

                entity.ToView("QuestionSp");

                entity.Property(e => e.Format).HasColumnType("TEXT (10)");

                entity.Property(e => e.Prompt).HasColumnType("WTEXT (50)");

                entity.Property(e => e.QuestionId).HasColumnName("QuestionID").HasColumnType("INT");

                entity.Property(e => e.SamplePointId).HasColumnName("SamplePointID").HasColumnType("INT");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");

                entity.Property(e => e.UoM).HasColumnType("WTEXT (10)");
            });

            modelBuilder.Entity<QuestionTypes>(entity =>
            {
                // The unique index stops two question types from sharing the same Type value,
                // while ID remains the primary key and is assigned by the caller.
                entity.HasIndex(e => e.Type)
                    .IsUnique();

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Description)
                    .IsRequired()
                    .HasColumnType("TEXT(20)");

                entity.Property(e => e.Type).HasColumnType("UINT (1)");
            });

            // ReadingChannels has one link, ChnUoMNavigation. It has no OnDelete, so its delete
            // behaviour follows from whether ChnUoM is nullable.
            modelBuilder.Entity<ReadingChannels>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.ChnType).HasColumnType("INT (2)");

                entity.Property(e => e.ChnUoM).HasColumnType("INT (1)");

                entity.HasOne(d => d.ChnUoMNavigation)
                    .WithMany(p => p.ReadingChannels)
                    .HasForeignKey(d => d.ChnUoM);
            });

            // Each detail row belongs to one ReadingMaster and one ReadingChannels entry, with
            // ClientSetNull on both links. ValueStatus is a one-byte integer.
            modelBuilder.Entity<ReadingDetails>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.ReadingChannelId)
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.ReadingMasterId)
                    .HasColumnType("INT");

                entity.Property(e => e.ValueStatus).HasColumnType("UINT (1)");

                entity.HasOne(d => d.ReadingChannel)
                    .WithMany(p => p.ReadingDetails)
                    .HasForeignKey(d => d.ReadingChannelId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.ReadingMaster)
                    .WithMany(p => p.ReadingDetails)
                    .HasForeignKey(d => d.ReadingMasterId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<ReadingMaster>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                // GNSS_UTC is stored as text rather than split into 32-bit halves like the
                // TimeStamp columns.
                entity.Property(e => e.GnssUtc)
                    .HasColumnName("GNSS_UTC")
                    .HasColumnType("TEXT (15)");

                // IsDeleted and IsDownloaded both default to 0 and are not used to filter queries
                // anywhere in this model.
                entity.Property(e => e.IsDeleted)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.IsDownloaded)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("INT");

                entity.Property(e => e.ShortName)
                    .IsRequired()
                    .HasColumnType("WTEXT (4)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.SiteAnswerId).HasColumnType("INT");

                entity.Property(e => e.SpAnswerId).HasColumnType("INT");

                entity.Property(e => e.TechnicianId).HasColumnType("INT");

                entity.Property(e => e.TechnicianName)
                    .IsRequired()
                    .HasColumnType("WTEXT (30)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.TimeStampHigh32)
                    .HasColumnName("TimeStamp_High32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.TimeStampLow32)
                    .HasColumnName("TimeStamp_Low32")
                    .HasColumnType("UINT (4)");

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.ReadingMaster)
                    .HasForeignKey(d => d.SamplePointId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                // SiteAnswer and SpAnswer are two separate relationships, each with its own
                // inverse collection. That lets EF keep them apart even if they target the same
                // principal type. Neither states OnDelete, so each follows from whether its
                // foreign key is nullable.
                entity.HasOne(d => d.SiteAnswer)
                    .WithMany(p => p.ReadingMasterSiteAnswer)
                    .HasForeignKey(d => d.SiteAnswerId);

                entity.HasOne(d => d.SpAnswer)
                    .WithMany(p => p.ReadingMasterSpAnswer)
                    .HasForeignKey(d => d.SpAnswerId);

                // Like CalHistory, this link targets the principal's TechnicianId alternate key,
                // not its primary key, but here with ClientSetNull on delete.
                entity.HasOne(d => d.Technician)
                    .WithMany(p => p.ReadingMaster)
                    .HasPrincipalKey(p => p.TechnicianId)
                    .HasForeignKey(d => d.TechnicianId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<ReadingModules>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                // The DATETIME declaration gives NUMERIC affinity, but the EF SQLite provider
                // writes DateTime values as text by default. The stored value is therefore a date
                // string.
                entity.Property(e => e.CalibrationDue).HasColumnType("DATETIME");

                entity.Property(e => e.PartNumber)
                    .IsRequired()
                    .HasColumnType("TEXT (5)");

                entity.Property(e => e.ReadingMasterId)
                    .HasColumnType("INT");

                entity.Property(e => e.SerialNumber)
                    .IsRequired()
                    .HasColumnType("TEXT (8)");

                // Module rows attach to one ReadingMaster, and deleting a tracked ReadingMaster
                // nulls ReadingMasterId on the rows loaded with it.
                entity.HasOne(d => d.ReadingMaster)
                    .WithMany(p => p.ReadingModules)
                    .HasForeignKey(d => d.ReadingMasterId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<ReferencedQuestions>(entity =>
            {
                // The Referenced views each expose a single ID column. They are keyless and
                // read-only, and each view must already exist in the database.
                entity.HasNoKey();

                entity.ToView("ReferencedQuestions");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");
            });

            modelBuilder.Entity<ReferencedSamplePoints>(entity =>
            {
                entity.HasNoKey();

                entity.ToView("ReferencedSamplePoints");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("INT");
            });

            modelBuilder.Entity<ReferencedTechnicians>(entity =>
            {
                entity.HasNoKey();

                entity.ToView("ReferencedTechnicians");

                entity.Property(e => e.TechnicianId).HasColumnType("INT");
            });

            modelBuilder.Entity<ReferencedTlgs>(entity =>
            {
                entity.HasNoKey();

                entity.ToView("ReferencedTLGs");

                entity.Property(e => e.ParentTlgid)
                    .HasColumnName("ParentTLGId")
                    .HasColumnType("INT");
            });

            modelBuilder.Entity<RmCounts>(entity =>
            {
                // No properties are configured here, so each column of the view is matched by the
                // property's own name.
                entity.HasNoKey();

                entity.ToView("RmCounts");
            });

            modelBuilder.Entity<RouteItems>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                // The default expression is 0 followed by an SQL line comment, so the stored
                // default is 0.
                entity.Property(e => e.ReadingsStored)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0\t-- boolean");

                entity.Property(e => e.RouteId)
                    .HasColumnName("RouteID")
                    .HasColumnType("INT");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("INT");

                entity.Property(e => e.Sequence).HasColumnType("UINT (1)");

                // There is no HasPrincipalKey, so RouteId targets the principal's primary key, not
                // a property that happens to be named RouteId. The same holds for SamplePointId
                // below.
                entity.HasOne(d => d.Route)
                    .WithMany(p => p.RouteItems)
                    .HasForeignKey(d => d.RouteId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.RouteItems)
                    .HasForeignKey(d => d.SamplePointId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<RouteSp>(entity =>
            {
                // The view joins columns that share names. SQLite gives the second of two
                // same-named result columns a ':1' suffix, which is why Id1 reads ID:1 and
                // SamplePointId1 reads SamplePointID:1.
                entity.HasNoKey();

                entity.ToView("RouteSP");

                entity.Property(e => e.DateModifiedUtcHigh32)
                    .HasColumnName("DateModifiedUTC_High32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.DateModifiedUtcLow32)
                    .HasColumnName("DateModifiedUTC_Low32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.Description).HasColumnType("TEXT (50)");

                entity.Property(e => e.DeviceInfoId)
                    .HasColumnName("DeviceInfoID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.FlowDeviceTypeId)
                    .HasColumnName("FlowDeviceTypeID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.GaMode).HasColumnType("UINT (1)");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.Id1).HasColumnName("ID:1");

                entity.Property(e => e.IsDeleted).HasColumnType("INT(1)");

                entity.Property(e => e.Label).HasColumnType("TEXT (16)");

                entity.Property(e => e.LastRead).HasColumnType("DATETIME");

                entity.Property(e => e.ParentSlgid)
                    .HasColumnName("ParentSLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.ParentTlgid)
                    .HasColumnName("ParentTLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.PumpRuntime).HasColumnType("UINT (2)");

                entity.Property(e => e.ReadingsStored).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireBoreholeFlow).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireH2s)
                    .HasColumnName("RequireH2S")
                    .HasColumnType("UINT (1)");

                entity.Property(e => e.RequireRelPressure).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireSystemPressure).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireTemp).HasColumnType("UINT (1)");

                entity.Property(e => e.RouteId)
                    .HasColumnName("RouteID")
                    .HasColumnType("INT");

                // This SamplePointID is UINT (4), like SamplePoints.SamplePointID, while
                // SamplePointID:1 is INT, like RouteItems.SamplePointID.
                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.SamplePointId1)
                    .HasColumnName("SamplePointID:1")
                    .HasColumnType("INT");

                entity.Property(e => e.SamplePointTypeId)
                    .HasColumnName("SamplePointTypeID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.Sequence).HasColumnType("UINT (1)");
            });

            modelBuilder.Entity<Routes>(entity =>
            {
                // RouteId is unique, but the primary key is still the database-generated Id that
                // other entities' foreign keys point at.
                entity.HasIndex(e => e.RouteId)
                    .IsUnique();

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.HideItemsWhenStored)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0\t-- boolean");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnType("WTEXT (16)");

                entity.Property(e => e.RouteId)
                    .HasColumnName("RouteID")
                    .HasColumnType("INT");
            });

            modelBuilder.Entity<SamplePointType>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnType("TEXT (25)");
            });

            modelBuilder.Entity<SamplePoints>(entity =>
            {
                // SamplePointId is declared unique next to a database-generated Id, so a schema
                // built from this model rejects a second sample point with the same SamplePointId.
                entity.HasIndex(e => e.SamplePointId)
                    .IsUnique();

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                // Unlike the other split timestamps, both halves of DateModifiedUtc default to 0,
                // so an insert that omits both stores 0 and 0.
                entity.Property(e => e.DateModifiedUtcHigh32)
                    .HasColumnName("DateModifiedUTC_High32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.DateModifiedUtcLow32)
                    .HasColumnName("DateModifiedUTC_Low32")
                    .HasColumnType("UINT (4)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Description).HasColumnType("TEXT (50)");

                entity.Property(e => e.DeviceInfoId)
                    .HasColumnName("DeviceInfoID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.FlowDeviceTypeId)
                    .HasColumnName("FlowDeviceTypeID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.GaMode)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                // IsDeleted defaults to 0, and no query filter hides marked sample points.
                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Label)
                    .IsRequired()
                    .HasColumnType("TEXT (16)");

                entity.Property(e => e.LastRead).HasColumnType("DATETIME");

                entity.Property(e => e.ParentSlgid)
                    .HasColumnName("ParentSLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.ParentTlgid)
                    .HasColumnName("ParentTLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.PumpRuntime).HasColumnType("UINT (2)");

                entity.Property(e => e.RequireBoreholeFlow)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequireH2s)
                    .HasColumnName("RequireH2S")
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequireRelPressure)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequireSystemPressure)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.RequireTemp)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.SamplePointTypeId)
                    .HasColumnName("SamplePointTypeID")
                    .HasColumnType("UINT (2)");

                // ParentSlg has no OnDelete, so its behaviour depends on whether ParentSlgid is
                // nullable. ParentTlg below uses ClientSetNull.
                entity.HasOne(d => d.ParentSlg)
                    .WithMany(p => p.SamplePoints)
                    .HasForeignKey(d => d.ParentSlgid);

                entity.HasOne(d => d.ParentTlg)
                    .WithMany(p => p.SamplePoints)
                    .HasForeignKey(d => d.ParentTlgid)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<SamplePointsUsage>(entity =>
            {
                // Id is generated by the database. IsMeasured is a one-byte integer column.
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.IsMeasured).HasColumnType("UINT (1)");
            });

            modelBuilder.Entity<SecondLevelGroup>(entity =>
            {
                // The key is Slgid, which the caller assigns. ParentId links each group to a
                // parent through the Parent relationship, with ClientSetNull on delete.
                entity.HasKey(e => e.Slgid);

                entity.Property(e => e.Slgid)
                    .HasColumnName("SLGID")
                    .HasColumnType("INT")
                    .ValueGeneratedNever();

                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0\t\t\t\t\t-- Has this been delete?");

                entity.Property(e => e.Name).HasColumnType("WTEXT [20]");

                entity.Property(e => e.ParentId).HasColumnType("INT");

                entity.HasOne(d => d.Parent)
                    .WithMany(p => p.SecondLevelGroup)
                    .HasForeignKey(d => d.ParentId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<ShowTlg>(entity =>
            {
                // Keyless view over sample-point style columns, with the same split
                // DateModifiedUTC halves. EF reads it but never writes it.
                entity.HasNoKey();

                entity.ToView("ShowTLG");

                entity.Property(e => e.DateModifiedUtcHigh32)
                    .HasColumnName("DateModifiedUTC_High32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.DateModifiedUtcLow32)
                    .HasColumnName("DateModifiedUTC_Low32")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.Description).HasColumnType("TEXT (50)");

                entity.Property(e => e.DeviceInfoId)
                    .HasColumnName("DeviceInfoID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.FlowDeviceTypeId)
                    .HasColumnName("FlowDeviceTypeID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.GaMode).HasColumnType("UINT (1)");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.IsDeleted).HasColumnType("INT(1)");

                entity.Property(e => e.Label).HasColumnType("TEXT (16)");

                entity.Property(e => e.LastRead).HasColumnType("DATETIME");

                entity.Property(e => e.ParentSlgid)
                    .HasColumnName("ParentSLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.ParentTlgid)
                    .HasColumnName("ParentTLGId")
                    .HasColumnType("INT");

                entity.Property(e => e.PumpRuntime).HasColumnType("UINT (2)");

                entity.Property(e => e.RequireBoreholeFlow).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireH2s)
                    .HasColumnName("RequireH2S")
                    .HasColumnType("UINT (1)");

                entity.Property(e => e.RequireRelPressure).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireSystemPressure).HasColumnType("UINT (1)");

                entity.Property(e => e.RequireTemp).HasColumnType("UINT (1)");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.SamplePointTypeId)
                    .HasColumnName("SamplePointTypeID")
                    .HasColumnType("UINT (2)");
            });

            modelBuilder.Entity<SiteQuestionUsage>(entity =>
            {
                // Order is an SQL keyword, but EF quotes identifiers in the SQL it generates, so
                // the Order column needs no other handling.
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.Order).HasColumnType("UINT (1)");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                entity.Property(e => e.Tlgid)
                    .HasColumnName("TLGID")
                    .HasColumnType("INT");

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.SiteQuestionUsage)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.Tlg)
                    .WithMany(p => p.SiteQuestionUsage)
                    .HasForeignKey(d => d.Tlgid)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<SpCounts>(entity =>
            {
                // The view's column is an unaliased COUNT(*), so SQLite names it after the
                // expression text, and HasColumnName matches that name exactly.
                entity.HasNoKey();

                entity.ToView("SpCounts");

                entity.Property(e => e.Count).HasColumnName("COUNT(*)");
            });

            modelBuilder.Entity<SpecificAlarm>(entity =>
            {
                // Same shape as GenericAlarm, plus a SamplePointID column with no relationship
                // configured.
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.AlarmTargetTypes).HasColumnType("UINT (1)");

                entity.Property(e => e.ChannelId)
                    .HasColumnName("ChannelID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("UINT (4)");

                entity.Property(e => e.TriggerRules).HasColumnType("UINT (1)");

                entity.Property(e => e.Value1).HasDefaultValueSql("0");

                entity.Property(e => e.Value2).HasDefaultValueSql("0");
            });

            modelBuilder.Entity<SpquestionUsage>(entity =>
            {
                // Maps to the SPQuestionUsage table instead of the name derived from the DbSet.
                // Both links use ClientSetNull.
                entity.ToTable("SPQuestionUsage");

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedOnAdd();

                entity.Property(e => e.Order).HasColumnType("UINT (1)");

                entity.Property(e => e.QuestionId)
                    .HasColumnName("QuestionID")
                    .HasColumnType("INT");

                entity.Property(e => e.SamplePointId)
                    .HasColumnName("SamplePointID")
                    .HasColumnType("INT");

                entity.HasOne(d => d.Question)
                    .WithMany(p => p.SpquestionUsage)
                    .HasForeignKey(d => d.QuestionId)
                    .OnDelete(DeleteBehavior.ClientSetNull);

                entity.HasOne(d => d.SamplePoint)
                    .WithMany(p => p.SpquestionUsage)
                    .HasForeignKey(d => d.SamplePointId)
                    .OnDelete(DeleteBehavior.ClientSetNull);
            });

            modelBuilder.Entity<System>(entity =>
            {
                // A keyless table with no ToView, so SchemaVersion can be read through EF but not
                // written by it.
                entity.HasNoKey();

                entity.Property(e => e.SchemaVersion).HasColumnType("INT");
            });

            modelBuilder.Entity<Technicians>(entity =>
            {
                // TechnicianId is unique, and the CalHistory and ReadingMaster links point at the
                // technician's TechnicianId. Id remains the primary key and is assigned by the
                // caller.
                entity.HasIndex(e => e.TechnicianId)
                    .IsUnique();

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                // Backlight defaults to 100, BacklightTimeout to 30 and UserPrompts to 1. If these
                // properties are non-nullable, a value of 0 set in code is the CLR default, so EF
                // omits it on insert and the row gets the non-zero default instead.
                entity.Property(e => e.Backlight)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("100");

                entity.Property(e => e.BacklightMode)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.BacklightTimeout)
                    .HasColumnType("UINT (2)")
                    .HasDefaultValueSql("30");

                entity.Property(e => e.CanEditIds)
                    .HasColumnName("CanEditIDs")
                    .HasColumnType("UINT (1)");

                entity.Property(e => e.CanEditSettings).HasColumnType("UINT (1)");

                // The default is 0 followed by an SQL comment. Marked technicians are not filtered
                // out of queries by this model.
                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0\t\t\t\t-- Has this technician been delete?");

                entity.Property(e => e.Language)
                    .IsRequired()
                    .HasColumnType("TEXT (6)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.Notes).HasColumnType("WTEXT (100)");

                entity.Property(e => e.PinCode)
                    .IsRequired()
                    .HasColumnType("WTEXT (4)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.ShortName)
                    .IsRequired()
                    .HasColumnType("WTEXT (4)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.TechnicianId)
                    .HasColumnName("TechnicianID")
                    .HasColumnType("INT");

                entity.Property(e => e.TechnicianName)
                    .IsRequired()
                    .HasColumnType("WTEXT (30)")
                    .HasDefaultValueSql("''");

                entity.Property(e => e.UserPrompts)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("1");
            });

            modelBuilder.Entity<TlgCounts>(entity =>
            {
                // Another keyless view whose unaliased COUNT(*) column is matched by its literal
                // name.
                entity.HasNoKey();

                entity.ToView("TlgCounts");

                entity.Property(e => e.Count).HasColumnName("COUNT(*)");
            });

            modelBuilder.Entity<TopLevelGroup>(entity =>
            {
                // The key is Tlgid, which the caller assigns. Rows in Answers, SamplePoints and
                // SiteQuestionUsage point at it through their TLG links.
                entity.HasKey(e => e.Tlgid);

                entity.Property(e => e.Tlgid)
                    .HasColumnName("TLGID")
                    .HasColumnType("INT")
                    .ValueGeneratedNever();

                entity.Property(e => e.IsDeleted)
                    .HasColumnType("INT(1)")
                    .HasDefaultValueSql("0\t\t\t\t\t-- Has this been delete?");

                entity.Property(e => e.Name).HasColumnType("WTEXT [20]");
            });

            modelBuilder.Entity<UnitConversion>(entity =>
            {
                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                // DpAdj and WidthAdj are signed INT columns, unlike the unsigned UoM columns, and
                // both default to 0.
                entity.Property(e => e.DpAdj)
                    .HasColumnType("INT\t(1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Offset).HasDefaultValueSql("0");

                entity.Property(e => e.OffsetFirst)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                // Scale defaults to 1.0 and Offset to 0, so a row inserted without them carries
                // those values. A non-nullable Scale set to 0.0 in code is omitted on insert and
                // stored as 1.0.
                entity.Property(e => e.Scale).HasDefaultValueSql("1.0");

                entity.Property(e => e.SrcUoM).HasColumnType("UINT (2)");

                entity.Property(e => e.TargetUoM).HasColumnType("UINT (2)");

                entity.Property(e => e.WidthAdj)
                    .HasColumnType("INT (1)")
                    .HasDefaultValueSql("0");
            });

            modelBuilder.Entity<Units>(entity =>
            {
                // UnitId is both the key and the column name. Its value is assigned by the caller,
                // not generated by the database.
                entity.HasKey(e => e.UnitId);

                entity.Property(e => e.UnitId)
                    .HasColumnName("UnitID")
                    .HasColumnType("UINT (2)")
                    .ValueGeneratedNever();

                entity.Property(e => e.DispCat)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.DispCat2)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.FormatType)
                    .HasColumnType("UINT (1)")
                    .HasDefaultValueSql("0");

                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasColumnType("WTEXT (10)");
            });

            modelBuilder.Entity<UoMPrefs>(entity =>
            {
                // Maps to UoM_Prefs. The unique index on DispCat allows at most one row per
                // DispCat value.
                entity.ToTable("UoM_Prefs");

                entity.HasIndex(e => e.DispCat)
                    .IsUnique();

                entity.Property(e => e.Id)
                    .HasColumnName("ID")
                    .ValueGeneratedNever();

                entity.Property(e => e.DispCat).HasColumnType("UINT (1)");

                entity.Property(e => e.PrefUoM).HasColumnType("UINT (1)");
            });

            modelBuilder.Entity<VirtualChannels>(entity =>
            {
                // Keyless view combining channel columns with a UomName column. It is read-only
                // through EF and must already exist in the database.
                entity.HasNoKey();

                entity.ToView("VirtualChannels");

                entity.Property(e => e.Category).HasColumnType("UINT (1)");

                entity.Property(e => e.ChannelId)
                    .HasColumnName("ChannelID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.ConvMode).HasColumnType("UINT (1)");

                entity.Property(e => e.IntUoM).HasColumnType("UINT");

                entity.Property(e => e.ProcessingOrder).HasColumnType("UINT (1)");

                entity.Property(e => e.SourceId)
                    .HasColumnName("SourceID")
                    .HasColumnType("UINT (2)");

                entity.Property(e => e.UomName).HasColumnType("WTEXT (10)");
            });
        }
    }
}
