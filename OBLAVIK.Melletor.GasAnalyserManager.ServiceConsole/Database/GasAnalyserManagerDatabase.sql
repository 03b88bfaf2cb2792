-- The database of the service (003) for SQL Server: the tables that its two DbContexts map, 014's
-- OBLAVIKGasAnalyserManagerContext (with OpenIddict's) and 003's ApplicationDbContext (Identity's), and
-- the role the service console (016) adds the runtime login to. 016's build packages it with DacFx into
-- GasAnalyserManagerDatabase.dacpac (Database/DacpacBuilder), which the console's deploy run loads.
-- PostDeployment.sql holds the lookup rows. OBLAVIK.Melletor.GasAnalyserManager.Service/Database/GAMDB.sql is the same schema for SQLite.

CREATE ROLE [AppServiceRole];
GO

-- 014 OBLAVIKGasAnalyserManagerContext
CREATE SCHEMA [System];
GO

CREATE SCHEMA [Data];
GO

CREATE SCHEMA [Config];
GO

CREATE SCHEMA [Security];
GO

CREATE TABLE [System].[ActivityCodes] (
    [Id] smallint NOT NULL,
    [Name] nvarchar(50) NULL,
    CONSTRAINT [PK_ActivityCodes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[ChannelCategories] (
    [Id] int NOT NULL,
    [Description] nvarchar(20) NOT NULL,
    [PhraseId] int NOT NULL,
    CONSTRAINT [PK_ChannelCategories] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[ChannelValueStatus] (
    [Id] tinyint NOT NULL,
    [Name] nvarchar(20) NOT NULL,
    CONSTRAINT [PK_ChannelValueStatus] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [System].[Clients] (
    [InstallationId] uniqueidentifier NOT NULL,
    [ApplicationId] nvarchar(36) NOT NULL,
    [ServiceId] uniqueidentifier NULL,
    [InstallTimeUTC] datetime2 NOT NULL,
    [LastAccessedUTC] datetime2 NOT NULL,
    [OS] nvarchar(50) NOT NULL,
    [DeviceName] nvarchar(50) NOT NULL,
    [ClientVersion] nvarchar(50) NOT NULL,
    [Status] int NOT NULL,
    CONSTRAINT [PK__Clients__5F69B6F457B33852] PRIMARY KEY ([InstallationId])
);
GO

CREATE TABLE [Config].[Configuration] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(50) NOT NULL,
    [BooleanValue] bit NULL,
    [NumberValue] float NULL,
    [StringValue] nvarchar(255) NULL,
    CONSTRAINT [PK_Configuration] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[CsvImportMappings] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(50) NOT NULL,
    [Columns] nvarchar(max) NULL,
    [Delimiter] nchar(1) NOT NULL,
    [HasHeaders] bit NOT NULL,
    CONSTRAINT [PK_CsvImportMappings] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[Gases] (
    [Id] int NOT NULL IDENTITY,
    [GasName] nvarchar(10) NOT NULL,
    CONSTRAINT [PK_Gases] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[GasMixes] (
    [Id] int NOT NULL IDENTITY,
    [MixName] nvarchar(30) NOT NULL,
    [BottleSerial] nvarchar(30) NOT NULL,
    [ExpiryDate] datetime NULL,
    [SamplePointLabel] nvarchar(20) NULL,
    [Description] nvarchar(30) NULL,
    [PumpEnabled] bit NOT NULL,
    CONSTRAINT [PK_GasMixes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Security].[Groups] (
    [Id] uniqueidentifier NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    CONSTRAINT [PK_Groups] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [System].[Identification] (
    [Id] uniqueidentifier NOT NULL,
    [TimeCreated] datetime2 NOT NULL,
    [OrganisationName] nvarchar(100) NOT NULL,
    [Address1] nvarchar(100) NOT NULL,
    [Address2] nvarchar(100) NOT NULL,
    [Address3] nvarchar(100) NULL,
    [PostalCode] nvarchar(50) NULL,
    [CountryISOCode] int NOT NULL,
    [IsRegistered] bit NOT NULL,
    [ServiceId] uniqueidentifier NOT NULL,
    [CreatedByUserId] uniqueidentifier NOT NULL,
    [SupportName] nvarchar(50) NULL,
    [SupportEmail] nvarchar(50) NULL,
    [SupportPhone] nvarchar(50) NULL,
    CONSTRAINT [PK_Identification] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Security].[IdentityProviders] (
    [Id] int NOT NULL,
    [Name] nvarchar(50) NULL,
    CONSTRAINT [PK_IdentityProviders] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[InstrumentModulesHistory] (
    [Id] int NOT NULL IDENTITY,
    [InstrumentSerial] nvarchar(20) NOT NULL,
    [Position] tinyint NOT NULL,
    [ModuleSerial] nvarchar(20) NOT NULL,
    [CurrentlyFitted] bit NOT NULL,
    [TimeFitted] datetime NULL,
    CONSTRAINT [PK_InstrumentModulesHistory] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[Instruments] (
    [Id] int NOT NULL IDENTITY,
    [SerialNumber] nvarchar(20) NOT NULL,
    [TimeFirstConnected] datetime2 NULL,
    [TimeMostRecentConnection] datetime2 NULL,
    [FirmwareVersion] nvarchar(20) NULL,
    [NextServiceDueDate] datetime2 NULL,
    [ModelCode] smallint NULL,
    [ModelName] nvarchar(20) NULL,
    [DefaultAlarms] nvarchar(max) NULL,
    CONSTRAINT [PK_Instruments] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [System].[ObjectTypes] (
    [Id] smallint NOT NULL,
    [Name] nvarchar(50) NULL,
    CONSTRAINT [PK_ObjectTypes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [OpenIddictApplications] (
    [Id] nvarchar(450) NOT NULL,
    [ApplicationType] nvarchar(50) NULL,
    [ClientId] nvarchar(100) NULL,
    [ClientSecret] nvarchar(max) NULL,
    [ClientType] nvarchar(50) NULL,
    [ConcurrencyToken] nvarchar(50) NULL,
    [ConsentType] nvarchar(50) NULL,
    [DisplayName] nvarchar(max) NULL,
    [DisplayNames] nvarchar(max) NULL,
    [JsonWebKeySet] nvarchar(max) NULL,
    [Permissions] nvarchar(max) NULL,
    [PostLogoutRedirectUris] nvarchar(max) NULL,
    [Properties] nvarchar(max) NULL,
    [RedirectUris] nvarchar(max) NULL,
    [Requirements] nvarchar(max) NULL,
    [Settings] nvarchar(max) NULL,
    CONSTRAINT [PK_OpenIddictApplications] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [OpenIddictScopes] (
    [Id] nvarchar(450) NOT NULL,
    [ConcurrencyToken] nvarchar(50) NULL,
    [Description] nvarchar(max) NULL,
    [Descriptions] nvarchar(max) NULL,
    [DisplayName] nvarchar(max) NULL,
    [DisplayNames] nvarchar(max) NULL,
    [Name] nvarchar(200) NULL,
    [Properties] nvarchar(max) NULL,
    [Resources] nvarchar(max) NULL,
    CONSTRAINT [PK_OpenIddictScopes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Security].[Permissions] (
    [MemberType] int NOT NULL,
    [MemberId] uniqueidentifier NOT NULL,
    [PermissionTypeId] int NOT NULL
);
GO

CREATE TABLE [Security].[PermissionTypes] (
    [Id] int NOT NULL IDENTITY,
    [Description] nvarchar(50) NOT NULL,
    CONSTRAINT [PK_PermissionTypes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [System].[Phrases] (
    [Id] int NOT NULL,
    [LanguageCode] smallint NOT NULL,
    [SubLangCode] smallint NOT NULL,
    [Text] nvarchar(max) NULL,
    CONSTRAINT [PK_Phrases_Language] PRIMARY KEY ([Id], [LanguageCode], [SubLangCode])
);
GO

CREATE TABLE [Config].[ReadingsExportMappings] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(50) NOT NULL,
    [FileNameTemplate] nvarchar(max) NOT NULL,
    [SaveLocation] nvarchar(max) NOT NULL,
    [MapColumns] nvarchar(max) NOT NULL,
    [IsDefault] bit NOT NULL,
    [IsShared] bit NOT NULL,
    [IncludeSerial] bit NOT NULL,
    [FileType] int NOT NULL,
    [ExportTo] int NOT NULL,
    [User] uniqueidentifier NULL,
    CONSTRAINT [PK_ReadingsExportMappings] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[ReadingStringValueTypes] (
    [Id] int NOT NULL IDENTITY,
    [Type] tinyint NOT NULL,
    [Name] nvarchar(100) NULL,
    CONSTRAINT [PK_ReadingStringValueTypes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[SamplePointCollectionsMaster] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(50) NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    [TimeDeletedUTC] datetime2 NULL,
    CONSTRAINT [PK_SamplePointCollectionsMaster] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[SamplePointProfileMaster] (
    [Id] int NOT NULL IDENTITY,
    [Description] nvarchar(100) NULL,
    [DateCreatedUTC] datetime2 NOT NULL,
    [DateModifiedUTC] datetime2 NULL,
    [IsReadOnly] bit NULL,
    CONSTRAINT [PK_SamplePointProfileMaster] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[SamplePointPropertyDataTypes] (
    [Id] int NOT NULL,
    [Description] nvarchar(50) NOT NULL,
    [IsGeneric] bit NOT NULL,
    CONSTRAINT [PK_SamplePointPropertyDataTypes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Security].[SecuredObjects] (
    [Id] uniqueidentifier NOT NULL,
    [ObjectType] smallint NOT NULL,
    [ObjectId] varchar(50) NULL,
    CONSTRAINT [PK_SecuredObjects] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [System].[SystemData] (
    [Id] int NOT NULL,
    [DBVersion] int NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeSchemaLastUpdatedUTC] datetime2 NULL,
    CONSTRAINT [PK_SystemData] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[TagDataTypes] (
    [Id] int NOT NULL,
    [Description] nvarchar(50) NOT NULL,
    [IsGeneric] bit NOT NULL,
    CONSTRAINT [PK_TagDataTypes] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[Technicians] (
    [Id] int NOT NULL IDENTITY,
    [TechID] nvarchar(4) NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [Language] varchar(6) NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    [TimeDeletedUTC] datetime2 NULL,
    [MappedUserId] uniqueidentifier NULL,
    [CanEditId] bit NOT NULL,
    [CanEditSettings] bit NOT NULL,
    [TechPin] nvarchar(50) NULL,
    CONSTRAINT [PK_Technicians] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Config].[TopLevelGroups] (
    [Id] int NOT NULL IDENTITY,
    [Name] nvarchar(50) NOT NULL,
    [SiteQuestions] nvarchar(max) NULL,
    [MaximumSamplePointIdLength] smallint NOT NULL DEFAULT (((12))),
    [MaximumQtyIdQuestions] smallint NOT NULL DEFAULT (((3))),
    [SamplePointProfileId] int NOT NULL,
    [DefaultSamplePointQuestions] nvarchar(max) NULL,
    [Address] nvarchar(255) NULL,
    [ContactName] nvarchar(50) NULL,
    [Email] nvarchar(100) NULL,
    [Phone] nvarchar(30) NULL,
    [Latitude] float NULL,
    [Longitude] float NULL,
    [DateCreatedUTC] datetime2 NOT NULL,
    [DateModifiedUTC] datetime2 NULL,
    [DateDeletedUTC] datetime2 NULL,
    [SamplePointIdTemplate] nvarchar(20) NULL,
    CONSTRAINT [PK_TopLevelGroups] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[UoM] (
    [Id] smallint NOT NULL,
    [Name] nvarchar(10) NOT NULL,
    CONSTRAINT [PK_UoM] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [Data].[GasMixesComponents] (
    [GasMixId] int NOT NULL,
    [GasId] int NOT NULL,
    [Concentration] float NOT NULL,
    [UoM] int NOT NULL,
    CONSTRAINT [PK__GasMixes__014C3A092397E5F1] PRIMARY KEY ([GasMixId], [GasId]),
    CONSTRAINT [FK_GasMixesComponents_To_GasMixes] FOREIGN KEY ([GasMixId]) REFERENCES [Data].[GasMixes] ([Id]),
    CONSTRAINT [FK_GasMixesComponents_To_Gases] FOREIGN KEY ([GasId]) REFERENCES [Data].[Gases] ([Id])
);
GO

CREATE TABLE [Security].[GroupMembers] (
    [Id] int NOT NULL,
    [GroupId] uniqueidentifier NOT NULL,
    [MemberType] tinyint NOT NULL,
    [MemberId] uniqueidentifier NOT NULL,
    CONSTRAINT [PK_GroupMembers] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_GroupMembers_To_Groups] FOREIGN KEY ([GroupId]) REFERENCES [Security].[Groups] ([Id])
);
GO

CREATE TABLE [Security].[Users] (
    [Id] uniqueidentifier NOT NULL,
    [IdentityProvider] int NOT NULL,
    [LoginName] nvarchar(100) NOT NULL,
    [FirstName] nvarchar(100) NOT NULL,
    [LastName] nvarchar(100) NOT NULL,
    [MobilePhone] nvarchar(50) NOT NULL,
    [IsPasswordExpired] bit NOT NULL,
    [Password] nvarchar(256) NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    [PasswordExpiryTime] datetime2 NULL,
    [UserSettings] nvarchar(max) NULL,
    [EmailCredentials] nvarchar(max) NULL,
    CONSTRAINT [PK_Users] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Users_To_IdentityProviders] FOREIGN KEY ([IdentityProvider]) REFERENCES [Security].[IdentityProviders] ([Id])
);
GO

CREATE TABLE [System].[ChangesLog] (
    [Id] bigint NOT NULL IDENTITY,
    [UserId] uniqueidentifier NOT NULL,
    [TimeStamp] datetime2 NOT NULL,
    [ActivityCode] smallint NULL,
    [ObjectTypeId] smallint NULL,
    [GuidObjectId] uniqueidentifier NULL,
    [IntObjectId] bigint NULL,
    [Message] nvarchar(200) NULL,
    [ChangeData] nvarchar(max) NULL,
    CONSTRAINT [PK_ChangesLog] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AuditLog_To_ActivityCodes] FOREIGN KEY ([ActivityCode]) REFERENCES [System].[ActivityCodes] ([Id]),
    CONSTRAINT [FK_AuditLog_To_ObjectTypes] FOREIGN KEY ([ObjectTypeId]) REFERENCES [System].[ObjectTypes] ([Id])
);
GO

CREATE TABLE [OpenIddictAuthorizations] (
    [Id] nvarchar(450) NOT NULL,
    [ApplicationId] nvarchar(450) NULL,
    [ConcurrencyToken] nvarchar(50) NULL,
    [CreationDate] datetime2 NULL,
    [Properties] nvarchar(max) NULL,
    [Scopes] nvarchar(max) NULL,
    [Status] nvarchar(50) NULL,
    [Subject] nvarchar(400) NULL,
    [Type] nvarchar(50) NULL,
    CONSTRAINT [PK_OpenIddictAuthorizations] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId] FOREIGN KEY ([ApplicationId]) REFERENCES [OpenIddictApplications] ([Id])
);
GO

CREATE TABLE [Config].[SamplePointProfileDetail] (
    [Id] int NOT NULL IDENTITY,
    [SamplePointProfileId] int NOT NULL,
    [SamplePointPropertyId] int NOT NULL,
    CONSTRAINT [PK_SamplePointProfileDetail] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SamplePointProfileDetail] FOREIGN KEY ([SamplePointProfileId]) REFERENCES [Config].[SamplePointProfileMaster] ([Id])
);
GO

CREATE TABLE [Config].[SamplePointPropertyTypes] (
    [Id] int NOT NULL,
    [DataType] int NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [DescriptionPhraseId] int NOT NULL,
    [IsRequired] bit NOT NULL,
    [Minimum] real NULL,
    [Maximum] real NULL,
    [UoMId] int NOT NULL,
    [Data] nvarchar(max) NULL,
    [Width] int NOT NULL DEFAULT (((100))),
    [TooltipPhraseId] int NULL,
    CONSTRAINT [PK_SamplePointPropertyTypes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SamplePointPropertyTypes_To_SamplePointPropertyDataTypes] FOREIGN KEY ([DataType]) REFERENCES [Config].[SamplePointPropertyDataTypes] ([Id])
);
GO

CREATE TABLE [Security].[ObjectPermissions] (
    [ObjectId] uniqueidentifier NOT NULL,
    [PermittedObjectId] uniqueidentifier NOT NULL,
    [Write] bit NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    CONSTRAINT [PK_ObjectPermissions] PRIMARY KEY ([ObjectId], [PermittedObjectId]),
    CONSTRAINT [FK_ObjectPermission_To_SecuredObjects] FOREIGN KEY ([ObjectId]) REFERENCES [Security].[SecuredObjects] ([Id])
);
GO

CREATE TABLE [Config].[TagTypes] (
    [Id] int NOT NULL IDENTITY,
    [DataType] int NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [Prompt] nvarchar(max) NOT NULL,
    [IsRequired] bit NOT NULL,
    [UoMId] int NOT NULL,
    [Data] nvarchar(max) NULL,
    CONSTRAINT [PK_TagTypes] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_TagTypes_To_TagDataTypes] FOREIGN KEY ([DataType]) REFERENCES [Config].[TagDataTypes] ([Id])
);
GO

CREATE TABLE [Config].[SecondLevelGroups] (
    [Id] int NOT NULL IDENTITY,
    [TopLevelGroupId] int NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    [DefaultSamplePointQuestions] nvarchar(max) NULL,
    [MaximumSamplePointIdLength] smallint NULL DEFAULT (((12))),
    [DateCreatedUTC] datetime2 NOT NULL,
    [DateModifiedUTC] datetime2 NULL,
    [DateDeletedUTC] datetime2 NULL,
    [LabelTemplate] char(20) NULL,
    CONSTRAINT [PK_SecondLevelGroups] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SecondLevelGroups_To_TopLevelGroup] FOREIGN KEY ([TopLevelGroupId]) REFERENCES [Config].[TopLevelGroups] ([Id])
);
GO

CREATE TABLE [Data].[Channels] (
    [Id] int NOT NULL,
    [Name] nvarchar(25) NOT NULL,
    [Description] nvarchar(30) NULL,
    [UoM] smallint NOT NULL,
    [CategoryId] int NULL,
    [CanAlarmTarget] bit NOT NULL,
    [GAM1ChannelId] int NULL,
    [INCAChannelId] int NULL,
    [SortOrder] int NOT NULL DEFAULT (((1000))),
    [G5KName] nvarchar(25) NULL,
    CONSTRAINT [PK_Channels] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Channels_to_Category] FOREIGN KEY ([CategoryId]) REFERENCES [Data].[ChannelCategories] ([Id]),
    CONSTRAINT [FK_Channels_to_UoM] FOREIGN KEY ([UoM]) REFERENCES [Data].[UoM] ([Id])
);
GO

CREATE TABLE [Data].[CreatedChannels] (
    [Id] int NOT NULL,
    [Name] nvarchar(25) NOT NULL,
    [Description] nvarchar(30) NULL,
    [UoM] smallint NOT NULL,
    [Melletor] bit NOT NULL,
    [5K] bit NOT NULL,
    [Inca] bit NOT NULL,
    [ChannelID] int NULL,
    CONSTRAINT [PK_CreatedChannels] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_CreatedChannels_to_UoM] FOREIGN KEY ([UoM]) REFERENCES [Data].[UoM] ([Id])
);
GO

CREATE TABLE [Data].[ReadingDownloadActivity] (
    [Id] bigint NOT NULL IDENTITY,
    [TimeDownloaded] datetime2 NULL,
    [ComputerName] nvarchar(85) NULL,
    [UserId] uniqueidentifier NULL,
    [InstrumentId] int NULL,
    CONSTRAINT [PK_ReadingDownloadActivity] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReadingDLActivity_To_Instrument] FOREIGN KEY ([InstrumentId]) REFERENCES [Data].[Instruments] ([Id]),
    CONSTRAINT [FK_ReadingDLActivity_To_Users] FOREIGN KEY ([UserId]) REFERENCES [Security].[Users] ([Id])
);
GO

CREATE TABLE [Data].[ReadingLoggingSession] (
    [Id] bigint NOT NULL IDENTITY,
    [SessionName] nvarchar(85) NULL,
    [StartTime] datetime2 NULL,
    [EndTime] datetime2 NULL,
    [Interval] int NULL,
    [ComputerName] nvarchar(85) NULL,
    [UserId] uniqueidentifier NULL,
    CONSTRAINT [PK_ReadingLoggingSession] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReadingLoggingSession_To_Users] FOREIGN KEY ([UserId]) REFERENCES [Security].[Users] ([Id])
);
GO

CREATE TABLE [Data].[TagActivities] (
    [Id] int NOT NULL IDENTITY,
    [TimeStamp] datetime2 NOT NULL,
    [ComputerName] nvarchar(85) NULL,
    [UserId] uniqueidentifier NULL,
    [InstrumentId] int NULL,
    [SiteId] int NULL,
    CONSTRAINT [PK_TagActivities] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_TagActivity_To_Instrument] FOREIGN KEY ([InstrumentId]) REFERENCES [Data].[Instruments] ([Id]),
    CONSTRAINT [FK_TagActivity_To_TopLevel] FOREIGN KEY ([SiteId]) REFERENCES [Config].[TopLevelGroups] ([Id]),
    CONSTRAINT [FK_TagActivity_To_Users] FOREIGN KEY ([UserId]) REFERENCES [Security].[Users] ([Id])
);
GO

CREATE TABLE [OpenIddictTokens] (
    [Id] nvarchar(450) NOT NULL,
    [ApplicationId] nvarchar(450) NULL,
    [AuthorizationId] nvarchar(450) NULL,
    [ConcurrencyToken] nvarchar(50) NULL,
    [CreationDate] datetime2 NULL,
    [ExpirationDate] datetime2 NULL,
    [Payload] nvarchar(max) NULL,
    [Properties] nvarchar(max) NULL,
    [RedemptionDate] datetime2 NULL,
    [ReferenceId] nvarchar(100) NULL,
    [Status] nvarchar(50) NULL,
    [Subject] nvarchar(400) NULL,
    [Type] nvarchar(150) NULL,
    CONSTRAINT [PK_OpenIddictTokens] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_OpenIddictTokens_OpenIddictApplications_ApplicationId] FOREIGN KEY ([ApplicationId]) REFERENCES [OpenIddictApplications] ([Id]),
    CONSTRAINT [FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId] FOREIGN KEY ([AuthorizationId]) REFERENCES [OpenIddictAuthorizations] ([Id])
);
GO

CREATE TABLE [Config].[SamplePoints] (
    [Id] int NOT NULL IDENTITY,
    [Order] int NOT NULL,
    [ParentTopLevelGroupId] int NOT NULL,
    [ParentSecondLevelGroupId] int NOT NULL,
    [Label] nvarchar(20) NOT NULL,
    [AlternativeLabel] nvarchar(30) NULL,
    [CreationMethod] tinyint NOT NULL,
    [TimeCreatedUTC] datetime2 NOT NULL,
    [TimeModifiedUTC] datetime2 NULL,
    [TimeDeletedUTC] datetime2 NULL,
    CONSTRAINT [PK_SamplePoints] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SamplePoints_To_SecondLevelGroup] FOREIGN KEY ([ParentSecondLevelGroupId]) REFERENCES [Config].[SecondLevelGroups] ([Id]),
    CONSTRAINT [FK_SamplePoints_To_TopLevelGroup] FOREIGN KEY ([ParentTopLevelGroupId]) REFERENCES [Config].[TopLevelGroups] ([Id])
);
GO

CREATE TABLE [Data].[DataLogMaster] (
    [Id] bigint NOT NULL IDENTITY,
    [LoggingSessionId] bigint NULL,
    [TimeStamp] datetime2 NULL,
    CONSTRAINT [PK_DataLogMaster] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_DataLogMaster_To_Session] FOREIGN KEY ([LoggingSessionId]) REFERENCES [Data].[ReadingLoggingSession] ([Id])
);
GO

CREATE TABLE [Data].[ReadingLoggingSessionInstruments] (
    [SessionID] bigint NOT NULL,
    [InstrumentID] int NOT NULL,
    CONSTRAINT [PK__ReadingL__BDC437466CEE7573] PRIMARY KEY ([SessionID], [InstrumentID]),
    CONSTRAINT [FK_RLSessionInstruments_To_Instrument] FOREIGN KEY ([InstrumentID]) REFERENCES [Data].[Instruments] ([Id]),
    CONSTRAINT [FK_RLSessionInstruments_To_Session] FOREIGN KEY ([SessionID]) REFERENCES [Data].[ReadingLoggingSession] ([Id])
);
GO

CREATE TABLE [Data].[Tags] (
    [Id] int NOT NULL IDENTITY,
    [TagActivity] int NOT NULL,
    [TagDataType] int NOT NULL,
    [StringValue] nvarchar(max) NULL,
    [NumberValue] float NULL,
    [IntValue] int NULL,
    CONSTRAINT [PK_Tags] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_Tags_To_TagActivities] FOREIGN KEY ([TagActivity]) REFERENCES [Data].[TagActivities] ([Id]),
    CONSTRAINT [FK_Tags_To_TagTypes] FOREIGN KEY ([TagDataType]) REFERENCES [Config].[TagTypes] ([Id])
);
GO

CREATE TABLE [Data].[ReadingMaster] (
    [Id] bigint NOT NULL IDENTITY,
    [DownloadSessionId] bigint NULL,
    [TimeStamp] datetime2 NOT NULL,
    [TimeStampUTC] datetime2 NOT NULL,
    [SamplePointId] int NOT NULL,
    [OriginalSamplePointId] int NULL,
    [TagActivity] int NULL,
    [SiteId] int NULL,
    CONSTRAINT [PK_ReadingMaster] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReadingMaster_To_SamplePoints] FOREIGN KEY ([SamplePointId]) REFERENCES [Config].[SamplePoints] ([Id]),
    CONSTRAINT [FK_ReadingMaster_To_Session] FOREIGN KEY ([DownloadSessionId]) REFERENCES [Data].[ReadingDownloadActivity] ([Id]),
    CONSTRAINT [FK_ReadingMaster_To_TagActivity] FOREIGN KEY ([TagActivity]) REFERENCES [Data].[TagActivities] ([Id]),
    CONSTRAINT [FK_ReadingMaster_To_TopLevelGroups] FOREIGN KEY ([SiteId]) REFERENCES [Config].[TopLevelGroups] ([Id])
);
GO

CREATE TABLE [Config].[SamplePointCollectionsDetails] (
    [Id] int NOT NULL IDENTITY,
    [CollectionId] int NOT NULL,
    [Order] int NOT NULL,
    [TopLevelGroupId] int NOT NULL,
    [SecondLevelGroupId] int NULL,
    [SamplePointId] int NULL,
    CONSTRAINT [PK_SamplePointCollectionsDetails] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SPCollectionDetails_To_SPCollectionMaster] FOREIGN KEY ([CollectionId]) REFERENCES [Config].[SamplePointCollectionsMaster] ([Id]),
    CONSTRAINT [FK_SPCollectionDetails_To_SamplePoints] FOREIGN KEY ([SamplePointId]) REFERENCES [Config].[SamplePoints] ([Id]),
    CONSTRAINT [FK_SPCollectionDetails_To_SecondLevelGroup] FOREIGN KEY ([SecondLevelGroupId]) REFERENCES [Config].[SecondLevelGroups] ([Id]),
    CONSTRAINT [FK_SPCollectionDetails_To_TopLevelGroup] FOREIGN KEY ([TopLevelGroupId]) REFERENCES [Config].[TopLevelGroups] ([Id])
);
GO

CREATE TABLE [Config].[SamplePointPropertyValues] (
    [Id] int NOT NULL IDENTITY,
    [SamplePointId] int NOT NULL,
    [SamplePointPropertyTypeId] int NOT NULL,
    [StringValue] nvarchar(max) NULL,
    [NumberValue] float NULL,
    [IntValue] int NULL,
    CONSTRAINT [PK_SamplePointPropertyValues] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_SamplePointPropertyValues_To_SamplePointPropertyTypes] FOREIGN KEY ([SamplePointPropertyTypeId]) REFERENCES [Config].[SamplePointPropertyTypes] ([Id]),
    CONSTRAINT [FK_SamplePointPropertyValues_To_SamplePoints] FOREIGN KEY ([SamplePointId]) REFERENCES [Config].[SamplePoints] ([Id])
);
GO

CREATE TABLE [Data].[DataLogValues] (
    [Id] bigint NOT NULL IDENTITY,
    [ReadingId] bigint NULL,
    [ChannelId] int NULL,
    [ValueType] tinyint NULL,
    [Value] real NULL,
    [ValueStatus] tinyint NULL,
    [DeviceChannelId] int NULL,
    [InstrumentId] int NULL,
    CONSTRAINT [PK_DataLogValues] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_DataLogValues_To_Instrument] FOREIGN KEY ([InstrumentId]) REFERENCES [Data].[Instruments] ([Id]),
    CONSTRAINT [FK_DataLogValues_To_ReadingMaster] FOREIGN KEY ([ReadingId]) REFERENCES [Data].[DataLogMaster] ([Id]),
    CONSTRAINT [FK_DataLogValues_To_ValueStatus] FOREIGN KEY ([ValueStatus]) REFERENCES [Data].[ChannelValueStatus] ([Id])
);
GO

CREATE TABLE [Data].[ReadingStrings] (
    [StringId] bigint NOT NULL IDENTITY,
    [ReadingId] bigint NOT NULL,
    [ReadingValueTypeId] int NOT NULL,
    [Text] nvarchar(1024) NULL,
    CONSTRAINT [PK__ReadingS__12E93AC9A208898E] PRIMARY KEY ([StringId]),
    CONSTRAINT [FK_ReadingStrings_To_ReadingMaster] FOREIGN KEY ([ReadingId]) REFERENCES [Data].[ReadingMaster] ([Id]),
    CONSTRAINT [FK_ReadingStrings_To_StringTypes] FOREIGN KEY ([ReadingValueTypeId]) REFERENCES [Data].[ReadingStringValueTypes] ([Id])
);
GO

CREATE TABLE [Data].[ReadingValues] (
    [Id] bigint NOT NULL IDENTITY,
    [ReadingId] bigint NOT NULL,
    [ChannelId] int NULL,
    [ValueType] tinyint NULL,
    [Value] real NULL,
    [ValueStatus] tinyint NULL,
    [DeviceChannelId] int NULL,
    CONSTRAINT [PK_ReadingValues] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_ReadingValues_To_ReadingMaster] FOREIGN KEY ([ReadingId]) REFERENCES [Data].[ReadingMaster] ([Id]),
    CONSTRAINT [FK_ReadingValues_To_ValueStatus] FOREIGN KEY ([ValueStatus]) REFERENCES [Data].[ChannelValueStatus] ([Id])
);
GO

CREATE INDEX [IX_ChangesLog_ActivityCode] ON [System].[ChangesLog] ([ActivityCode]);
GO

CREATE INDEX [IX_ChangesLog_ObjectTypeId] ON [System].[ChangesLog] ([ObjectTypeId]);
GO

CREATE INDEX [IX_Channels_CategoryId] ON [Data].[Channels] ([CategoryId]);
GO

CREATE INDEX [IX_Channels_UoM] ON [Data].[Channels] ([UoM]);
GO

CREATE INDEX [IX_CreatedChannels_UoM] ON [Data].[CreatedChannels] ([UoM]);
GO

CREATE INDEX [IX_DataLogMaster_LoggingSessionId] ON [Data].[DataLogMaster] ([LoggingSessionId]);
GO

CREATE INDEX [IX_DataLogValues_InstrumentId] ON [Data].[DataLogValues] ([InstrumentId]);
GO

CREATE INDEX [IX_DataLogValues_ReadingId] ON [Data].[DataLogValues] ([ReadingId]);
GO

CREATE INDEX [IX_DataLogValues_ValueStatus] ON [Data].[DataLogValues] ([ValueStatus]);
GO

CREATE UNIQUE INDEX [UQ__Gases__7FAB699E97876E58] ON [Data].[Gases] ([GasName]);
GO

CREATE UNIQUE INDEX [UQ__GasMixes__45A2CECBA2FAE937] ON [Data].[GasMixes] ([MixName]);
GO

CREATE UNIQUE INDEX [UQ__GasMixes__6DBB43DD21414062] ON [Data].[GasMixes] ([BottleSerial]);
GO

CREATE INDEX [IX_GasMixesComponents_GasId] ON [Data].[GasMixesComponents] ([GasId]);
GO

CREATE INDEX [IX_GroupMembers_GroupId] ON [Security].[GroupMembers] ([GroupId]);
GO

CREATE UNIQUE INDEX [IX_OpenIddictApplications_ClientId] ON [OpenIddictApplications] ([ClientId]) WHERE [ClientId] IS NOT NULL;
GO

CREATE INDEX [IX_OpenIddictAuthorizations_ApplicationId_Status_Subject_Type] ON [OpenIddictAuthorizations] ([ApplicationId], [Status], [Subject], [Type]);
GO

CREATE UNIQUE INDEX [IX_OpenIddictScopes_Name] ON [OpenIddictScopes] ([Name]) WHERE [Name] IS NOT NULL;
GO

CREATE INDEX [IX_OpenIddictTokens_ApplicationId_Status_Subject_Type] ON [OpenIddictTokens] ([ApplicationId], [Status], [Subject], [Type]);
GO

CREATE INDEX [IX_OpenIddictTokens_AuthorizationId] ON [OpenIddictTokens] ([AuthorizationId]);
GO

CREATE UNIQUE INDEX [IX_OpenIddictTokens_ReferenceId] ON [OpenIddictTokens] ([ReferenceId]) WHERE [ReferenceId] IS NOT NULL;
GO

CREATE INDEX [IX_ReadingDownloadActivity_InstrumentId] ON [Data].[ReadingDownloadActivity] ([InstrumentId]);
GO

CREATE INDEX [IX_ReadingDownloadActivity_UserId] ON [Data].[ReadingDownloadActivity] ([UserId]);
GO

CREATE INDEX [IX_ReadingLoggingSession_UserId] ON [Data].[ReadingLoggingSession] ([UserId]);
GO

CREATE INDEX [IX_ReadingLoggingSessionInstruments_InstrumentID] ON [Data].[ReadingLoggingSessionInstruments] ([InstrumentID]);
GO

CREATE INDEX [IX_ReadingMaster_DownloadSessionId] ON [Data].[ReadingMaster] ([DownloadSessionId]);
GO

CREATE INDEX [IX_ReadingMaster_SamplePointId] ON [Data].[ReadingMaster] ([SamplePointId]);
GO

CREATE INDEX [IX_ReadingMaster_SiteId] ON [Data].[ReadingMaster] ([SiteId]);
GO

CREATE INDEX [IX_ReadingMaster_TagActivity] ON [Data].[ReadingMaster] ([TagActivity]);
GO

CREATE INDEX [IX_ReadingStrings_ReadingId] ON [Data].[ReadingStrings] ([ReadingId]);
GO

CREATE INDEX [IX_ReadingStrings_ReadingValueTypeId] ON [Data].[ReadingStrings] ([ReadingValueTypeId]);
GO

CREATE INDEX [IX_ReadingValues_ReadingId] ON [Data].[ReadingValues] ([ReadingId]);
GO

CREATE INDEX [IX_ReadingValues_ValueStatus] ON [Data].[ReadingValues] ([ValueStatus]);
GO

CREATE INDEX [IX_SamplePointCollectionsDetails_CollectionId] ON [Config].[SamplePointCollectionsDetails] ([CollectionId]);
GO

CREATE INDEX [IX_SamplePointCollectionsDetails_SamplePointId] ON [Config].[SamplePointCollectionsDetails] ([SamplePointId]);
GO

CREATE INDEX [IX_SamplePointCollectionsDetails_SecondLevelGroupId] ON [Config].[SamplePointCollectionsDetails] ([SecondLevelGroupId]);
GO

CREATE INDEX [IX_SamplePointCollectionsDetails_TopLevelGroupId] ON [Config].[SamplePointCollectionsDetails] ([TopLevelGroupId]);
GO

CREATE INDEX [IX_SamplePointProfileDetail_SamplePointProfileId] ON [Config].[SamplePointProfileDetail] ([SamplePointProfileId]);
GO

CREATE INDEX [IX_SamplePointPropertyTypes_DataType] ON [Config].[SamplePointPropertyTypes] ([DataType]);
GO

CREATE INDEX [IX_SamplePointPropertyValues_SamplePointId] ON [Config].[SamplePointPropertyValues] ([SamplePointId]);
GO

CREATE INDEX [IX_SamplePointPropertyValues_SamplePointPropertyTypeId] ON [Config].[SamplePointPropertyValues] ([SamplePointPropertyTypeId]);
GO

CREATE INDEX [IX_SamplePoints_ParentSecondLevelGroupId] ON [Config].[SamplePoints] ([ParentSecondLevelGroupId]);
GO

CREATE INDEX [IX_SamplePoints_ParentTopLevelGroupId] ON [Config].[SamplePoints] ([ParentTopLevelGroupId]);
GO

CREATE INDEX [IX_SecondLevelGroups_TopLevelGroupId] ON [Config].[SecondLevelGroups] ([TopLevelGroupId]);
GO

CREATE INDEX [IX_TagActivities_InstrumentId] ON [Data].[TagActivities] ([InstrumentId]);
GO

CREATE INDEX [IX_TagActivities_SiteId] ON [Data].[TagActivities] ([SiteId]);
GO

CREATE INDEX [IX_TagActivities_UserId] ON [Data].[TagActivities] ([UserId]);
GO

CREATE INDEX [IX_Tags_TagActivity] ON [Data].[Tags] ([TagActivity]);
GO

CREATE INDEX [IX_Tags_TagDataType] ON [Data].[Tags] ([TagDataType]);
GO

CREATE INDEX [IX_TagTypes_DataType] ON [Config].[TagTypes] ([DataType]);
GO

CREATE INDEX [IX_Users_IdentityProvider] ON [Security].[Users] ([IdentityProvider]);
GO

-- 003 ApplicationDbContext (ASP.NET Core Identity)
CREATE TABLE [AspNetRoles] (
    [Id] nvarchar(450) NOT NULL,
    [Name] nvarchar(256) NULL,
    [NormalizedName] nvarchar(256) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetRoles] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [AspNetUsers] (
    [Id] nvarchar(450) NOT NULL,
    [UserName] nvarchar(256) NULL,
    [NormalizedUserName] nvarchar(256) NULL,
    [Email] nvarchar(256) NULL,
    [NormalizedEmail] nvarchar(256) NULL,
    [EmailConfirmed] bit NOT NULL,
    [PasswordHash] nvarchar(max) NULL,
    [SecurityStamp] nvarchar(max) NULL,
    [ConcurrencyStamp] nvarchar(max) NULL,
    [PhoneNumber] nvarchar(max) NULL,
    [PhoneNumberConfirmed] bit NOT NULL,
    [TwoFactorEnabled] bit NOT NULL,
    [LockoutEnd] datetimeoffset NULL,
    [LockoutEnabled] bit NOT NULL,
    [AccessFailedCount] int NOT NULL,
    CONSTRAINT [PK_AspNetUsers] PRIMARY KEY ([Id])
);
GO

CREATE TABLE [AspNetRoleClaims] (
    [Id] int NOT NULL IDENTITY,
    [RoleId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetRoleClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AspNetRoleClaims_AspNetRoles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [AspNetRoles] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserClaims] (
    [Id] int NOT NULL IDENTITY,
    [UserId] nvarchar(450) NOT NULL,
    [ClaimType] nvarchar(max) NULL,
    [ClaimValue] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserClaims] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_AspNetUserClaims_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserLogins] (
    [LoginProvider] nvarchar(450) NOT NULL,
    [ProviderKey] nvarchar(450) NOT NULL,
    [ProviderDisplayName] nvarchar(max) NULL,
    [UserId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserLogins] PRIMARY KEY ([LoginProvider], [ProviderKey]),
    CONSTRAINT [FK_AspNetUserLogins_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserRoles] (
    [UserId] nvarchar(450) NOT NULL,
    [RoleId] nvarchar(450) NOT NULL,
    CONSTRAINT [PK_AspNetUserRoles] PRIMARY KEY ([UserId], [RoleId]),
    CONSTRAINT [FK_AspNetUserRoles_AspNetRoles_RoleId] FOREIGN KEY ([RoleId]) REFERENCES [AspNetRoles] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_AspNetUserRoles_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE TABLE [AspNetUserTokens] (
    [UserId] nvarchar(450) NOT NULL,
    [LoginProvider] nvarchar(450) NOT NULL,
    [Name] nvarchar(450) NOT NULL,
    [Value] nvarchar(max) NULL,
    CONSTRAINT [PK_AspNetUserTokens] PRIMARY KEY ([UserId], [LoginProvider], [Name]),
    CONSTRAINT [FK_AspNetUserTokens_AspNetUsers_UserId] FOREIGN KEY ([UserId]) REFERENCES [AspNetUsers] ([Id]) ON DELETE CASCADE
);
GO

CREATE INDEX [IX_AspNetRoleClaims_RoleId] ON [AspNetRoleClaims] ([RoleId]);
GO

CREATE UNIQUE INDEX [RoleNameIndex] ON [AspNetRoles] ([NormalizedName]) WHERE [NormalizedName] IS NOT NULL;
GO

CREATE INDEX [IX_AspNetUserClaims_UserId] ON [AspNetUserClaims] ([UserId]);
GO

CREATE INDEX [IX_AspNetUserLogins_UserId] ON [AspNetUserLogins] ([UserId]);
GO

CREATE INDEX [IX_AspNetUserRoles_RoleId] ON [AspNetUserRoles] ([RoleId]);
GO

CREATE INDEX [EmailIndex] ON [AspNetUsers] ([NormalizedEmail]);
GO

CREATE UNIQUE INDEX [UserNameIndex] ON [AspNetUsers] ([NormalizedUserName]) WHERE [NormalizedUserName] IS NOT NULL;
GO
