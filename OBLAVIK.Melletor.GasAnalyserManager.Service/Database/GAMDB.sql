-- The database of the service (003): the plainest form of the .dacpac that the service console (016)
-- deploys, for the SQL Server stand-in (stubs/Microsoft.EntityFrameworkCore.SqlServer), which hands on
-- to SQLite. The tables of both DbContexts, 014's OBLAVIKGasAnalyserManagerContext (with OpenIddict's)
-- and 003's ApplicationDbContext (Identity's), then the lookup rows that the service reads.
-- OBLAVIK.Melletor.GasAnalyserManager.Service/start.sh applies it to a new database file.

-- Write-ahead logging, kept in the file: a reader does not block a writer, as on SQL Server.
PRAGMA journal_mode=WAL;

CREATE TABLE "ActivityCodes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ActivityCodes" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "ChannelCategories" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ChannelCategories" PRIMARY KEY,
    "Description" TEXT COLLATE NOCASE NOT NULL,
    "PhraseId" INTEGER NOT NULL
);


CREATE TABLE "ChannelValueStatus" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ChannelValueStatus" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NOT NULL
);


CREATE TABLE "Clients" (
    "InstallationId" TEXT NOT NULL CONSTRAINT "PK__Clients__5F69B6F457B33852" PRIMARY KEY,
    "ApplicationId" TEXT COLLATE NOCASE NOT NULL,
    "ServiceId" TEXT NULL,
    "InstallTimeUTC" TEXT NOT NULL,
    "LastAccessedUTC" TEXT NOT NULL,
    "OS" TEXT COLLATE NOCASE NOT NULL,
    "DeviceName" TEXT COLLATE NOCASE NOT NULL,
    "ClientVersion" TEXT COLLATE NOCASE NOT NULL,
    "Status" INTEGER NOT NULL
);


CREATE TABLE "Configuration" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Configuration" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "BooleanValue" INTEGER NULL,
    "NumberValue" REAL NULL,
    "StringValue" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "CsvImportMappings" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_CsvImportMappings" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Columns" TEXT COLLATE NOCASE NULL,
    "Delimiter" TEXT COLLATE NOCASE NOT NULL,
    "HasHeaders" INTEGER NOT NULL
);


CREATE TABLE "Gases" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Gases" PRIMARY KEY AUTOINCREMENT,
    "GasName" TEXT COLLATE NOCASE NOT NULL
);


CREATE TABLE "GasMixes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_GasMixes" PRIMARY KEY AUTOINCREMENT,
    "MixName" TEXT COLLATE NOCASE NOT NULL,
    "BottleSerial" TEXT COLLATE NOCASE NOT NULL,
    "ExpiryDate" datetime NULL,
    "SamplePointLabel" TEXT COLLATE NOCASE NULL,
    "Description" TEXT COLLATE NOCASE NULL,
    "PumpEnabled" INTEGER NOT NULL
);


CREATE TABLE "Groups" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_Groups" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL
);


CREATE TABLE "Identification" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_Identification" PRIMARY KEY,
    "TimeCreated" TEXT NOT NULL,
    "OrganisationName" TEXT COLLATE NOCASE NOT NULL,
    "Address1" TEXT COLLATE NOCASE NOT NULL,
    "Address2" TEXT COLLATE NOCASE NOT NULL,
    "Address3" TEXT COLLATE NOCASE NULL,
    "PostalCode" TEXT COLLATE NOCASE NULL,
    "CountryISOCode" INTEGER NOT NULL,
    "IsRegistered" INTEGER NOT NULL,
    "ServiceId" TEXT NOT NULL,
    "CreatedByUserId" TEXT NOT NULL,
    "SupportName" TEXT COLLATE NOCASE NULL,
    "SupportEmail" TEXT COLLATE NOCASE NULL,
    "SupportPhone" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "IdentityProviders" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_IdentityProviders" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "InstrumentModulesHistory" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_InstrumentModulesHistory" PRIMARY KEY AUTOINCREMENT,
    "InstrumentSerial" TEXT COLLATE NOCASE NOT NULL,
    "Position" INTEGER NOT NULL,
    "ModuleSerial" TEXT COLLATE NOCASE NOT NULL,
    "CurrentlyFitted" INTEGER NOT NULL,
    "TimeFitted" datetime NULL
);


CREATE TABLE "Instruments" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Instruments" PRIMARY KEY AUTOINCREMENT,
    "SerialNumber" TEXT COLLATE NOCASE NOT NULL,
    "TimeFirstConnected" TEXT NULL,
    "TimeMostRecentConnection" TEXT NULL,
    "FirmwareVersion" TEXT COLLATE NOCASE NULL,
    "NextServiceDueDate" TEXT NULL,
    "ModelCode" INTEGER NULL,
    "ModelName" TEXT COLLATE NOCASE NULL,
    "DefaultAlarms" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "ObjectTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ObjectTypes" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "OpenIddictApplications" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_OpenIddictApplications" PRIMARY KEY,
    "ApplicationType" TEXT COLLATE NOCASE NULL,
    "ClientId" TEXT COLLATE NOCASE NULL,
    "ClientSecret" TEXT COLLATE NOCASE NULL,
    "ClientType" TEXT COLLATE NOCASE NULL,
    "ConcurrencyToken" TEXT COLLATE NOCASE NULL,
    "ConsentType" TEXT COLLATE NOCASE NULL,
    "DisplayName" TEXT COLLATE NOCASE NULL,
    "DisplayNames" TEXT COLLATE NOCASE NULL,
    "JsonWebKeySet" TEXT COLLATE NOCASE NULL,
    "Permissions" TEXT COLLATE NOCASE NULL,
    "PostLogoutRedirectUris" TEXT COLLATE NOCASE NULL,
    "Properties" TEXT COLLATE NOCASE NULL,
    "RedirectUris" TEXT COLLATE NOCASE NULL,
    "Requirements" TEXT COLLATE NOCASE NULL,
    "Settings" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "OpenIddictScopes" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_OpenIddictScopes" PRIMARY KEY,
    "ConcurrencyToken" TEXT COLLATE NOCASE NULL,
    "Description" TEXT COLLATE NOCASE NULL,
    "Descriptions" TEXT COLLATE NOCASE NULL,
    "DisplayName" TEXT COLLATE NOCASE NULL,
    "DisplayNames" TEXT COLLATE NOCASE NULL,
    "Name" TEXT COLLATE NOCASE NULL,
    "Properties" TEXT COLLATE NOCASE NULL,
    "Resources" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "Permissions" (
    "MemberType" INTEGER NOT NULL,
    "MemberId" TEXT NOT NULL,
    "PermissionTypeId" INTEGER NOT NULL
);


CREATE TABLE "PermissionTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_PermissionTypes" PRIMARY KEY AUTOINCREMENT,
    "Description" TEXT COLLATE NOCASE NOT NULL
);


CREATE TABLE "Phrases" (
    "Id" INTEGER NOT NULL,
    "LanguageCode" INTEGER NOT NULL,
    "SubLangCode" INTEGER NOT NULL,
    "Text" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "PK_Phrases_Language" PRIMARY KEY ("Id", "LanguageCode", "SubLangCode")
);


CREATE TABLE "ReadingsExportMappings" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingsExportMappings" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "FileNameTemplate" TEXT COLLATE NOCASE NOT NULL,
    "SaveLocation" TEXT COLLATE NOCASE NOT NULL,
    "MapColumns" TEXT COLLATE NOCASE NOT NULL,
    "IsDefault" INTEGER NOT NULL,
    "IsShared" INTEGER NOT NULL,
    "IncludeSerial" INTEGER NOT NULL,
    "FileType" INTEGER NOT NULL,
    "ExportTo" INTEGER NOT NULL,
    "User" TEXT NULL
);


CREATE TABLE "ReadingStringValueTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingStringValueTypes" PRIMARY KEY AUTOINCREMENT,
    "Type" INTEGER NOT NULL,
    "Name" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "SamplePointCollectionsMaster" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointCollectionsMaster" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL,
    "TimeDeletedUTC" TEXT NULL
);


CREATE TABLE "SamplePointProfileMaster" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointProfileMaster" PRIMARY KEY AUTOINCREMENT,
    "Description" TEXT COLLATE NOCASE NULL,
    "DateCreatedUTC" TEXT NOT NULL,
    "DateModifiedUTC" TEXT NULL,
    "IsReadOnly" INTEGER NULL
);


CREATE TABLE "SamplePointPropertyDataTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointPropertyDataTypes" PRIMARY KEY,
    "Description" TEXT COLLATE NOCASE NOT NULL,
    "IsGeneric" INTEGER NOT NULL
);


CREATE TABLE "SecuredObjects" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_SecuredObjects" PRIMARY KEY,
    "ObjectType" INTEGER NOT NULL,
    "ObjectId" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "SystemData" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SystemData" PRIMARY KEY,
    "DBVersion" INTEGER NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeSchemaLastUpdatedUTC" TEXT NULL
);


CREATE TABLE "TagDataTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_TagDataTypes" PRIMARY KEY,
    "Description" TEXT COLLATE NOCASE NOT NULL,
    "IsGeneric" INTEGER NOT NULL
);


CREATE TABLE "Technicians" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Technicians" PRIMARY KEY AUTOINCREMENT,
    "TechID" TEXT COLLATE NOCASE NOT NULL,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Language" TEXT COLLATE NOCASE NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL,
    "TimeDeletedUTC" TEXT NULL,
    "MappedUserId" TEXT NULL,
    "CanEditId" INTEGER NOT NULL,
    "CanEditSettings" INTEGER NOT NULL,
    "TechPin" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "TopLevelGroups" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_TopLevelGroups" PRIMARY KEY AUTOINCREMENT,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "SiteQuestions" TEXT COLLATE NOCASE NULL,
    "MaximumSamplePointIdLength" INTEGER NOT NULL DEFAULT (((12))),
    "MaximumQtyIdQuestions" INTEGER NOT NULL DEFAULT (((3))),
    "SamplePointProfileId" INTEGER NOT NULL,
    "DefaultSamplePointQuestions" TEXT COLLATE NOCASE NULL,
    "Address" TEXT COLLATE NOCASE NULL,
    "ContactName" TEXT COLLATE NOCASE NULL,
    "Email" TEXT COLLATE NOCASE NULL,
    "Phone" TEXT COLLATE NOCASE NULL,
    "Latitude" REAL NULL,
    "Longitude" REAL NULL,
    "DateCreatedUTC" TEXT NOT NULL,
    "DateModifiedUTC" TEXT NULL,
    "DateDeletedUTC" TEXT NULL,
    "SamplePointIdTemplate" TEXT COLLATE NOCASE NULL
);


CREATE TABLE "UoM" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_UoM" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NOT NULL
);


CREATE TABLE "GasMixesComponents" (
    "GasMixId" INTEGER NOT NULL,
    "GasId" INTEGER NOT NULL,
    "Concentration" REAL NOT NULL,
    "UoM" INTEGER NOT NULL,
    CONSTRAINT "PK__GasMixes__014C3A092397E5F1" PRIMARY KEY ("GasMixId", "GasId"),
    CONSTRAINT "FK_GasMixesComponents_To_GasMixes" FOREIGN KEY ("GasMixId") REFERENCES "GasMixes" ("Id"),
    CONSTRAINT "FK_GasMixesComponents_To_Gases" FOREIGN KEY ("GasId") REFERENCES "Gases" ("Id")
);


CREATE TABLE "GroupMembers" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_GroupMembers" PRIMARY KEY,
    "GroupId" TEXT NOT NULL,
    "MemberType" INTEGER NOT NULL,
    "MemberId" TEXT NOT NULL,
    CONSTRAINT "FK_GroupMembers_To_Groups" FOREIGN KEY ("GroupId") REFERENCES "Groups" ("Id")
);


CREATE TABLE "Users" (
    "Id" TEXT NOT NULL CONSTRAINT "PK_Users" PRIMARY KEY,
    "IdentityProvider" INTEGER NOT NULL,
    "LoginName" TEXT COLLATE NOCASE NOT NULL,
    "FirstName" TEXT COLLATE NOCASE NOT NULL,
    "LastName" TEXT COLLATE NOCASE NOT NULL,
    "MobilePhone" TEXT COLLATE NOCASE NOT NULL,
    "IsPasswordExpired" INTEGER NOT NULL,
    "Password" TEXT COLLATE NOCASE NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL,
    "PasswordExpiryTime" TEXT NULL,
    "UserSettings" TEXT COLLATE NOCASE NULL,
    "EmailCredentials" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_Users_To_IdentityProviders" FOREIGN KEY ("IdentityProvider") REFERENCES "IdentityProviders" ("Id")
);


CREATE TABLE "ChangesLog" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ChangesLog" PRIMARY KEY AUTOINCREMENT,
    "UserId" TEXT NOT NULL,
    "TimeStamp" TEXT NOT NULL,
    "ActivityCode" INTEGER NULL,
    "ObjectTypeId" INTEGER NULL,
    "GuidObjectId" TEXT NULL,
    "IntObjectId" INTEGER NULL,
    "Message" TEXT COLLATE NOCASE NULL,
    "ChangeData" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_AuditLog_To_ActivityCodes" FOREIGN KEY ("ActivityCode") REFERENCES "ActivityCodes" ("Id"),
    CONSTRAINT "FK_AuditLog_To_ObjectTypes" FOREIGN KEY ("ObjectTypeId") REFERENCES "ObjectTypes" ("Id")
);


CREATE TABLE "OpenIddictAuthorizations" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_OpenIddictAuthorizations" PRIMARY KEY,
    "ApplicationId" TEXT COLLATE NOCASE NULL,
    "ConcurrencyToken" TEXT COLLATE NOCASE NULL,
    "CreationDate" TEXT NULL,
    "Properties" TEXT COLLATE NOCASE NULL,
    "Scopes" TEXT COLLATE NOCASE NULL,
    "Status" TEXT COLLATE NOCASE NULL,
    "Subject" TEXT COLLATE NOCASE NULL,
    "Type" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_OpenIddictAuthorizations_OpenIddictApplications_ApplicationId" FOREIGN KEY ("ApplicationId") REFERENCES "OpenIddictApplications" ("Id")
);


CREATE TABLE "SamplePointProfileDetail" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointProfileDetail" PRIMARY KEY AUTOINCREMENT,
    "SamplePointProfileId" INTEGER NOT NULL,
    "SamplePointPropertyId" INTEGER NOT NULL,
    CONSTRAINT "FK_SamplePointProfileDetail" FOREIGN KEY ("SamplePointProfileId") REFERENCES "SamplePointProfileMaster" ("Id")
);


CREATE TABLE "SamplePointPropertyTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointPropertyTypes" PRIMARY KEY,
    "DataType" INTEGER NOT NULL,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "DescriptionPhraseId" INTEGER NOT NULL,
    "IsRequired" INTEGER NOT NULL,
    "Minimum" REAL NULL,
    "Maximum" REAL NULL,
    "UoMId" INTEGER NOT NULL,
    "Data" TEXT COLLATE NOCASE NULL,
    "Width" INTEGER NOT NULL DEFAULT (((100))),
    "TooltipPhraseId" INTEGER NULL,
    CONSTRAINT "FK_SamplePointPropertyTypes_To_SamplePointPropertyDataTypes" FOREIGN KEY ("DataType") REFERENCES "SamplePointPropertyDataTypes" ("Id")
);


CREATE TABLE "ObjectPermissions" (
    "ObjectId" TEXT NOT NULL,
    "PermittedObjectId" TEXT NOT NULL,
    "Write" INTEGER NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL,
    CONSTRAINT "PK_ObjectPermissions" PRIMARY KEY ("ObjectId", "PermittedObjectId"),
    CONSTRAINT "FK_ObjectPermission_To_SecuredObjects" FOREIGN KEY ("ObjectId") REFERENCES "SecuredObjects" ("Id")
);


CREATE TABLE "TagTypes" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_TagTypes" PRIMARY KEY AUTOINCREMENT,
    "DataType" INTEGER NOT NULL,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Prompt" TEXT COLLATE NOCASE NOT NULL,
    "IsRequired" INTEGER NOT NULL,
    "UoMId" INTEGER NOT NULL,
    "Data" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_TagTypes_To_TagDataTypes" FOREIGN KEY ("DataType") REFERENCES "TagDataTypes" ("Id")
);


CREATE TABLE "SecondLevelGroups" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SecondLevelGroups" PRIMARY KEY AUTOINCREMENT,
    "TopLevelGroupId" INTEGER NOT NULL,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "DefaultSamplePointQuestions" TEXT COLLATE NOCASE NULL,
    "MaximumSamplePointIdLength" INTEGER NULL DEFAULT (((12))),
    "DateCreatedUTC" TEXT NOT NULL,
    "DateModifiedUTC" TEXT NULL,
    "DateDeletedUTC" TEXT NULL,
    "LabelTemplate" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_SecondLevelGroups_To_TopLevelGroup" FOREIGN KEY ("TopLevelGroupId") REFERENCES "TopLevelGroups" ("Id")
);


CREATE TABLE "Channels" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Channels" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Description" TEXT COLLATE NOCASE NULL,
    "UoM" INTEGER NOT NULL,
    "CategoryId" INTEGER NULL,
    "CanAlarmTarget" INTEGER NOT NULL,
    "GAM1ChannelId" INTEGER NULL,
    "INCAChannelId" INTEGER NULL,
    "SortOrder" INTEGER NOT NULL DEFAULT (((1000))),
    "G5KName" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_Channels_to_Category" FOREIGN KEY ("CategoryId") REFERENCES "ChannelCategories" ("Id"),
    CONSTRAINT "FK_Channels_to_UoM" FOREIGN KEY ("UoM") REFERENCES "UoM" ("Id")
);


CREATE TABLE "CreatedChannels" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_CreatedChannels" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Description" TEXT COLLATE NOCASE NULL,
    "UoM" INTEGER NOT NULL,
    "Melletor" INTEGER NOT NULL,
    "5K" INTEGER NOT NULL,
    "Inca" INTEGER NOT NULL,
    "ChannelID" INTEGER NULL,
    CONSTRAINT "FK_CreatedChannels_to_UoM" FOREIGN KEY ("UoM") REFERENCES "UoM" ("Id")
);


CREATE TABLE "ReadingDownloadActivity" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingDownloadActivity" PRIMARY KEY AUTOINCREMENT,
    "TimeDownloaded" TEXT NULL,
    "ComputerName" TEXT COLLATE NOCASE NULL,
    "UserId" TEXT NULL,
    "InstrumentId" INTEGER NULL,
    CONSTRAINT "FK_ReadingDLActivity_To_Instrument" FOREIGN KEY ("InstrumentId") REFERENCES "Instruments" ("Id"),
    CONSTRAINT "FK_ReadingDLActivity_To_Users" FOREIGN KEY ("UserId") REFERENCES "Users" ("Id")
);


CREATE TABLE "ReadingLoggingSession" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingLoggingSession" PRIMARY KEY AUTOINCREMENT,
    "SessionName" TEXT COLLATE NOCASE NULL,
    "StartTime" TEXT NULL,
    "EndTime" TEXT NULL,
    "Interval" INTEGER NULL,
    "ComputerName" TEXT COLLATE NOCASE NULL,
    "UserId" TEXT NULL,
    CONSTRAINT "FK_ReadingLoggingSession_To_Users" FOREIGN KEY ("UserId") REFERENCES "Users" ("Id")
);


CREATE TABLE "TagActivities" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_TagActivities" PRIMARY KEY AUTOINCREMENT,
    "TimeStamp" TEXT NOT NULL,
    "ComputerName" TEXT COLLATE NOCASE NULL,
    "UserId" TEXT NULL,
    "InstrumentId" INTEGER NULL,
    "SiteId" INTEGER NULL,
    CONSTRAINT "FK_TagActivity_To_Instrument" FOREIGN KEY ("InstrumentId") REFERENCES "Instruments" ("Id"),
    CONSTRAINT "FK_TagActivity_To_TopLevel" FOREIGN KEY ("SiteId") REFERENCES "TopLevelGroups" ("Id"),
    CONSTRAINT "FK_TagActivity_To_Users" FOREIGN KEY ("UserId") REFERENCES "Users" ("Id")
);


CREATE TABLE "OpenIddictTokens" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_OpenIddictTokens" PRIMARY KEY,
    "ApplicationId" TEXT COLLATE NOCASE NULL,
    "AuthorizationId" TEXT COLLATE NOCASE NULL,
    "ConcurrencyToken" TEXT COLLATE NOCASE NULL,
    "CreationDate" TEXT NULL,
    "ExpirationDate" TEXT NULL,
    "Payload" TEXT COLLATE NOCASE NULL,
    "Properties" TEXT COLLATE NOCASE NULL,
    "RedemptionDate" TEXT NULL,
    "ReferenceId" TEXT COLLATE NOCASE NULL,
    "Status" TEXT COLLATE NOCASE NULL,
    "Subject" TEXT COLLATE NOCASE NULL,
    "Type" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_OpenIddictTokens_OpenIddictApplications_ApplicationId" FOREIGN KEY ("ApplicationId") REFERENCES "OpenIddictApplications" ("Id"),
    CONSTRAINT "FK_OpenIddictTokens_OpenIddictAuthorizations_AuthorizationId" FOREIGN KEY ("AuthorizationId") REFERENCES "OpenIddictAuthorizations" ("Id")
);


CREATE TABLE "SamplePoints" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePoints" PRIMARY KEY AUTOINCREMENT,
    "Order" INTEGER NOT NULL,
    "ParentTopLevelGroupId" INTEGER NOT NULL,
    "ParentSecondLevelGroupId" INTEGER NOT NULL,
    "Label" TEXT COLLATE NOCASE NOT NULL,
    "AlternativeLabel" TEXT COLLATE NOCASE NULL,
    "CreationMethod" INTEGER NOT NULL,
    "TimeCreatedUTC" TEXT NOT NULL,
    "TimeModifiedUTC" TEXT NULL,
    "TimeDeletedUTC" TEXT NULL,
    CONSTRAINT "FK_SamplePoints_To_SecondLevelGroup" FOREIGN KEY ("ParentSecondLevelGroupId") REFERENCES "SecondLevelGroups" ("Id"),
    CONSTRAINT "FK_SamplePoints_To_TopLevelGroup" FOREIGN KEY ("ParentTopLevelGroupId") REFERENCES "TopLevelGroups" ("Id")
);


CREATE TABLE "DataLogMaster" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_DataLogMaster" PRIMARY KEY AUTOINCREMENT,
    "LoggingSessionId" INTEGER NULL,
    "TimeStamp" TEXT NULL,
    CONSTRAINT "FK_DataLogMaster_To_Session" FOREIGN KEY ("LoggingSessionId") REFERENCES "ReadingLoggingSession" ("Id")
);


CREATE TABLE "ReadingLoggingSessionInstruments" (
    "SessionID" INTEGER NOT NULL,
    "InstrumentID" INTEGER NOT NULL,
    CONSTRAINT "PK__ReadingL__BDC437466CEE7573" PRIMARY KEY ("SessionID", "InstrumentID"),
    CONSTRAINT "FK_RLSessionInstruments_To_Instrument" FOREIGN KEY ("InstrumentID") REFERENCES "Instruments" ("Id"),
    CONSTRAINT "FK_RLSessionInstruments_To_Session" FOREIGN KEY ("SessionID") REFERENCES "ReadingLoggingSession" ("Id")
);


CREATE TABLE "Tags" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_Tags" PRIMARY KEY AUTOINCREMENT,
    "TagActivity" INTEGER NOT NULL,
    "TagDataType" INTEGER NOT NULL,
    "StringValue" TEXT COLLATE NOCASE NULL,
    "NumberValue" REAL NULL,
    "IntValue" INTEGER NULL,
    CONSTRAINT "FK_Tags_To_TagActivities" FOREIGN KEY ("TagActivity") REFERENCES "TagActivities" ("Id"),
    CONSTRAINT "FK_Tags_To_TagTypes" FOREIGN KEY ("TagDataType") REFERENCES "TagTypes" ("Id")
);


CREATE TABLE "ReadingMaster" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingMaster" PRIMARY KEY AUTOINCREMENT,
    "DownloadSessionId" INTEGER NULL,
    "TimeStamp" TEXT NOT NULL,
    "TimeStampUTC" TEXT NOT NULL,
    "SamplePointId" INTEGER NOT NULL,
    "OriginalSamplePointId" INTEGER NULL,
    "TagActivity" INTEGER NULL,
    "SiteId" INTEGER NULL,
    CONSTRAINT "FK_ReadingMaster_To_SamplePoints" FOREIGN KEY ("SamplePointId") REFERENCES "SamplePoints" ("Id"),
    CONSTRAINT "FK_ReadingMaster_To_Session" FOREIGN KEY ("DownloadSessionId") REFERENCES "ReadingDownloadActivity" ("Id"),
    CONSTRAINT "FK_ReadingMaster_To_TagActivity" FOREIGN KEY ("TagActivity") REFERENCES "TagActivities" ("Id"),
    CONSTRAINT "FK_ReadingMaster_To_TopLevelGroups" FOREIGN KEY ("SiteId") REFERENCES "TopLevelGroups" ("Id")
);


CREATE TABLE "SamplePointCollectionsDetails" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointCollectionsDetails" PRIMARY KEY AUTOINCREMENT,
    "CollectionId" INTEGER NOT NULL,
    "Order" INTEGER NOT NULL,
    "TopLevelGroupId" INTEGER NOT NULL,
    "SecondLevelGroupId" INTEGER NULL,
    "SamplePointId" INTEGER NULL,
    CONSTRAINT "FK_SPCollectionDetails_To_SPCollectionMaster" FOREIGN KEY ("CollectionId") REFERENCES "SamplePointCollectionsMaster" ("Id"),
    CONSTRAINT "FK_SPCollectionDetails_To_SamplePoints" FOREIGN KEY ("SamplePointId") REFERENCES "SamplePoints" ("Id"),
    CONSTRAINT "FK_SPCollectionDetails_To_SecondLevelGroup" FOREIGN KEY ("SecondLevelGroupId") REFERENCES "SecondLevelGroups" ("Id"),
    CONSTRAINT "FK_SPCollectionDetails_To_TopLevelGroup" FOREIGN KEY ("TopLevelGroupId") REFERENCES "TopLevelGroups" ("Id")
);


CREATE TABLE "SamplePointPropertyValues" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_SamplePointPropertyValues" PRIMARY KEY AUTOINCREMENT,
    "SamplePointId" INTEGER NOT NULL,
    "SamplePointPropertyTypeId" INTEGER NOT NULL,
    "StringValue" TEXT COLLATE NOCASE NULL,
    "NumberValue" REAL NULL,
    "IntValue" INTEGER NULL,
    CONSTRAINT "FK_SamplePointPropertyValues_To_SamplePointPropertyTypes" FOREIGN KEY ("SamplePointPropertyTypeId") REFERENCES "SamplePointPropertyTypes" ("Id"),
    CONSTRAINT "FK_SamplePointPropertyValues_To_SamplePoints" FOREIGN KEY ("SamplePointId") REFERENCES "SamplePoints" ("Id")
);


CREATE TABLE "DataLogValues" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_DataLogValues" PRIMARY KEY AUTOINCREMENT,
    "ReadingId" INTEGER NULL,
    "ChannelId" INTEGER NULL,
    "ValueType" INTEGER NULL,
    "Value" REAL NULL,
    "ValueStatus" INTEGER NULL,
    "DeviceChannelId" INTEGER NULL,
    "InstrumentId" INTEGER NULL,
    CONSTRAINT "FK_DataLogValues_To_Instrument" FOREIGN KEY ("InstrumentId") REFERENCES "Instruments" ("Id"),
    CONSTRAINT "FK_DataLogValues_To_ReadingMaster" FOREIGN KEY ("ReadingId") REFERENCES "DataLogMaster" ("Id"),
    CONSTRAINT "FK_DataLogValues_To_ValueStatus" FOREIGN KEY ("ValueStatus") REFERENCES "ChannelValueStatus" ("Id")
);


CREATE TABLE "ReadingStrings" (
    "StringId" INTEGER NOT NULL CONSTRAINT "PK__ReadingS__12E93AC9A208898E" PRIMARY KEY AUTOINCREMENT,
    "ReadingId" INTEGER NOT NULL,
    "ReadingValueTypeId" INTEGER NOT NULL,
    "Text" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_ReadingStrings_To_ReadingMaster" FOREIGN KEY ("ReadingId") REFERENCES "ReadingMaster" ("Id"),
    CONSTRAINT "FK_ReadingStrings_To_StringTypes" FOREIGN KEY ("ReadingValueTypeId") REFERENCES "ReadingStringValueTypes" ("Id")
);


CREATE TABLE "ReadingValues" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_ReadingValues" PRIMARY KEY AUTOINCREMENT,
    "ReadingId" INTEGER NOT NULL,
    "ChannelId" INTEGER NULL,
    "ValueType" INTEGER NULL,
    "Value" REAL NULL,
    "ValueStatus" INTEGER NULL,
    "DeviceChannelId" INTEGER NULL,
    CONSTRAINT "FK_ReadingValues_To_ReadingMaster" FOREIGN KEY ("ReadingId") REFERENCES "ReadingMaster" ("Id"),
    CONSTRAINT "FK_ReadingValues_To_ValueStatus" FOREIGN KEY ("ValueStatus") REFERENCES "ChannelValueStatus" ("Id")
);


CREATE INDEX "IX_ChangesLog_ActivityCode" ON "ChangesLog" ("ActivityCode");


CREATE INDEX "IX_ChangesLog_ObjectTypeId" ON "ChangesLog" ("ObjectTypeId");


CREATE INDEX "IX_Channels_CategoryId" ON "Channels" ("CategoryId");


CREATE INDEX "IX_Channels_UoM" ON "Channels" ("UoM");


CREATE INDEX "IX_CreatedChannels_UoM" ON "CreatedChannels" ("UoM");


CREATE INDEX "IX_DataLogMaster_LoggingSessionId" ON "DataLogMaster" ("LoggingSessionId");


CREATE INDEX "IX_DataLogValues_InstrumentId" ON "DataLogValues" ("InstrumentId");


CREATE INDEX "IX_DataLogValues_ReadingId" ON "DataLogValues" ("ReadingId");


CREATE INDEX "IX_DataLogValues_ValueStatus" ON "DataLogValues" ("ValueStatus");


CREATE UNIQUE INDEX "UQ__Gases__7FAB699E97876E58" ON "Gases" ("GasName");


CREATE UNIQUE INDEX "UQ__GasMixes__45A2CECBA2FAE937" ON "GasMixes" ("MixName");


CREATE UNIQUE INDEX "UQ__GasMixes__6DBB43DD21414062" ON "GasMixes" ("BottleSerial");


CREATE INDEX "IX_GasMixesComponents_GasId" ON "GasMixesComponents" ("GasId");


CREATE INDEX "IX_GroupMembers_GroupId" ON "GroupMembers" ("GroupId");


CREATE UNIQUE INDEX "IX_OpenIddictApplications_ClientId" ON "OpenIddictApplications" ("ClientId");


CREATE INDEX "IX_OpenIddictAuthorizations_ApplicationId_Status_Subject_Type" ON "OpenIddictAuthorizations" ("ApplicationId", "Status", "Subject", "Type");


CREATE UNIQUE INDEX "IX_OpenIddictScopes_Name" ON "OpenIddictScopes" ("Name");


CREATE INDEX "IX_OpenIddictTokens_ApplicationId_Status_Subject_Type" ON "OpenIddictTokens" ("ApplicationId", "Status", "Subject", "Type");


CREATE INDEX "IX_OpenIddictTokens_AuthorizationId" ON "OpenIddictTokens" ("AuthorizationId");


CREATE UNIQUE INDEX "IX_OpenIddictTokens_ReferenceId" ON "OpenIddictTokens" ("ReferenceId");


CREATE INDEX "IX_ReadingDownloadActivity_InstrumentId" ON "ReadingDownloadActivity" ("InstrumentId");


CREATE INDEX "IX_ReadingDownloadActivity_UserId" ON "ReadingDownloadActivity" ("UserId");


CREATE INDEX "IX_ReadingLoggingSession_UserId" ON "ReadingLoggingSession" ("UserId");


CREATE INDEX "IX_ReadingLoggingSessionInstruments_InstrumentID" ON "ReadingLoggingSessionInstruments" ("InstrumentID");


CREATE INDEX "IX_ReadingMaster_DownloadSessionId" ON "ReadingMaster" ("DownloadSessionId");


CREATE INDEX "IX_ReadingMaster_SamplePointId" ON "ReadingMaster" ("SamplePointId");


CREATE INDEX "IX_ReadingMaster_SiteId" ON "ReadingMaster" ("SiteId");


CREATE INDEX "IX_ReadingMaster_TagActivity" ON "ReadingMaster" ("TagActivity");


CREATE INDEX "IX_ReadingStrings_ReadingId" ON "ReadingStrings" ("ReadingId");


CREATE INDEX "IX_ReadingStrings_ReadingValueTypeId" ON "ReadingStrings" ("ReadingValueTypeId");


CREATE INDEX "IX_ReadingValues_ReadingId" ON "ReadingValues" ("ReadingId");


CREATE INDEX "IX_ReadingValues_ValueStatus" ON "ReadingValues" ("ValueStatus");


CREATE INDEX "IX_SamplePointCollectionsDetails_CollectionId" ON "SamplePointCollectionsDetails" ("CollectionId");


CREATE INDEX "IX_SamplePointCollectionsDetails_SamplePointId" ON "SamplePointCollectionsDetails" ("SamplePointId");


CREATE INDEX "IX_SamplePointCollectionsDetails_SecondLevelGroupId" ON "SamplePointCollectionsDetails" ("SecondLevelGroupId");


CREATE INDEX "IX_SamplePointCollectionsDetails_TopLevelGroupId" ON "SamplePointCollectionsDetails" ("TopLevelGroupId");


CREATE INDEX "IX_SamplePointProfileDetail_SamplePointProfileId" ON "SamplePointProfileDetail" ("SamplePointProfileId");


CREATE INDEX "IX_SamplePointPropertyTypes_DataType" ON "SamplePointPropertyTypes" ("DataType");


CREATE INDEX "IX_SamplePointPropertyValues_SamplePointId" ON "SamplePointPropertyValues" ("SamplePointId");


CREATE INDEX "IX_SamplePointPropertyValues_SamplePointPropertyTypeId" ON "SamplePointPropertyValues" ("SamplePointPropertyTypeId");


CREATE INDEX "IX_SamplePoints_ParentSecondLevelGroupId" ON "SamplePoints" ("ParentSecondLevelGroupId");


CREATE INDEX "IX_SamplePoints_ParentTopLevelGroupId" ON "SamplePoints" ("ParentTopLevelGroupId");


CREATE INDEX "IX_SecondLevelGroups_TopLevelGroupId" ON "SecondLevelGroups" ("TopLevelGroupId");


CREATE INDEX "IX_TagActivities_InstrumentId" ON "TagActivities" ("InstrumentId");


CREATE INDEX "IX_TagActivities_SiteId" ON "TagActivities" ("SiteId");


CREATE INDEX "IX_TagActivities_UserId" ON "TagActivities" ("UserId");


CREATE INDEX "IX_Tags_TagActivity" ON "Tags" ("TagActivity");


CREATE INDEX "IX_Tags_TagDataType" ON "Tags" ("TagDataType");


CREATE INDEX "IX_TagTypes_DataType" ON "TagTypes" ("DataType");


CREATE INDEX "IX_Users_IdentityProvider" ON "Users" ("IdentityProvider");

CREATE TABLE "AspNetRoles" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_AspNetRoles" PRIMARY KEY,
    "Name" TEXT COLLATE NOCASE NULL,
    "NormalizedName" TEXT COLLATE NOCASE NULL,
    "ConcurrencyStamp" TEXT COLLATE NOCASE NULL
);

CREATE TABLE "AspNetUsers" (
    "Id" TEXT COLLATE NOCASE NOT NULL CONSTRAINT "PK_AspNetUsers" PRIMARY KEY,
    "UserName" TEXT COLLATE NOCASE NULL,
    "NormalizedUserName" TEXT COLLATE NOCASE NULL,
    "Email" TEXT COLLATE NOCASE NULL,
    "NormalizedEmail" TEXT COLLATE NOCASE NULL,
    "EmailConfirmed" INTEGER NOT NULL,
    "PasswordHash" TEXT COLLATE NOCASE NULL,
    "SecurityStamp" TEXT COLLATE NOCASE NULL,
    "ConcurrencyStamp" TEXT COLLATE NOCASE NULL,
    "PhoneNumber" TEXT COLLATE NOCASE NULL,
    "PhoneNumberConfirmed" INTEGER NOT NULL,
    "TwoFactorEnabled" INTEGER NOT NULL,
    "LockoutEnd" TEXT NULL,
    "LockoutEnabled" INTEGER NOT NULL,
    "AccessFailedCount" INTEGER NOT NULL
);

CREATE TABLE "AspNetRoleClaims" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_AspNetRoleClaims" PRIMARY KEY AUTOINCREMENT,
    "RoleId" TEXT COLLATE NOCASE NOT NULL,
    "ClaimType" TEXT COLLATE NOCASE NULL,
    "ClaimValue" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_AspNetRoleClaims_AspNetRoles_RoleId" FOREIGN KEY ("RoleId") REFERENCES "AspNetRoles" ("Id") ON DELETE CASCADE
);

CREATE TABLE "AspNetUserClaims" (
    "Id" INTEGER NOT NULL CONSTRAINT "PK_AspNetUserClaims" PRIMARY KEY AUTOINCREMENT,
    "UserId" TEXT COLLATE NOCASE NOT NULL,
    "ClaimType" TEXT COLLATE NOCASE NULL,
    "ClaimValue" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "FK_AspNetUserClaims_AspNetUsers_UserId" FOREIGN KEY ("UserId") REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE
);

CREATE TABLE "AspNetUserLogins" (
    "LoginProvider" TEXT COLLATE NOCASE NOT NULL,
    "ProviderKey" TEXT COLLATE NOCASE NOT NULL,
    "ProviderDisplayName" TEXT COLLATE NOCASE NULL,
    "UserId" TEXT COLLATE NOCASE NOT NULL,
    CONSTRAINT "PK_AspNetUserLogins" PRIMARY KEY ("LoginProvider", "ProviderKey"),
    CONSTRAINT "FK_AspNetUserLogins_AspNetUsers_UserId" FOREIGN KEY ("UserId") REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE
);

CREATE TABLE "AspNetUserRoles" (
    "UserId" TEXT COLLATE NOCASE NOT NULL,
    "RoleId" TEXT COLLATE NOCASE NOT NULL,
    CONSTRAINT "PK_AspNetUserRoles" PRIMARY KEY ("UserId", "RoleId"),
    CONSTRAINT "FK_AspNetUserRoles_AspNetRoles_RoleId" FOREIGN KEY ("RoleId") REFERENCES "AspNetRoles" ("Id") ON DELETE CASCADE,
    CONSTRAINT "FK_AspNetUserRoles_AspNetUsers_UserId" FOREIGN KEY ("UserId") REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE
);

CREATE TABLE "AspNetUserTokens" (
    "UserId" TEXT COLLATE NOCASE NOT NULL,
    "LoginProvider" TEXT COLLATE NOCASE NOT NULL,
    "Name" TEXT COLLATE NOCASE NOT NULL,
    "Value" TEXT COLLATE NOCASE NULL,
    CONSTRAINT "PK_AspNetUserTokens" PRIMARY KEY ("UserId", "LoginProvider", "Name"),
    CONSTRAINT "FK_AspNetUserTokens_AspNetUsers_UserId" FOREIGN KEY ("UserId") REFERENCES "AspNetUsers" ("Id") ON DELETE CASCADE
);

CREATE INDEX "IX_AspNetRoleClaims_RoleId" ON "AspNetRoleClaims" ("RoleId");

CREATE UNIQUE INDEX "RoleNameIndex" ON "AspNetRoles" ("NormalizedName");

CREATE INDEX "IX_AspNetUserClaims_UserId" ON "AspNetUserClaims" ("UserId");

CREATE INDEX "IX_AspNetUserLogins_UserId" ON "AspNetUserLogins" ("UserId");

CREATE INDEX "IX_AspNetUserRoles_RoleId" ON "AspNetUserRoles" ("RoleId");

CREATE INDEX "EmailIndex" ON "AspNetUsers" ("NormalizedEmail");

CREATE UNIQUE INDEX "UserNameIndex" ON "AspNetUsers" ("NormalizedUserName");

-- Lookup rows the service reads (what the .dacpac deploys besides the tables)

INSERT INTO ActivityCodes (Id, Name) VALUES (1, 'Create'), (2, 'Update'), (3, 'Delete'), (4, 'Access');
INSERT INTO ObjectTypes (Id, Name) VALUES (0, 'System'), (1, 'UserGroup'), (2, 'User'), (3, 'TLG'), (4, 'SLG'),
  (5, 'SamplePoint'), (6, 'Route'), (7, 'Configuration'), (8, 'Technician'), (9, 'Instrument'), (10, 'Reading'),
  (11, 'Client'), (12, 'GasMix'), (13, 'ModuleHistory');
INSERT INTO SystemData (Id, DBVersion, TimeCreatedUtc) VALUES (1, 1, '2024-01-01 00:00:00');

INSERT INTO Phrases (Id, LanguageCode, SubLangCode, Text) VALUES
  (1, 9, 0, 'Gas'), (2, 9, 0, 'Flow'), (3, 9, 0, 'Temperature'), (4, 9, 0, 'Pressure'), (5, 9, 0, 'Environment'),
  (6, 9, 0, 'Other'), (7, 9, 0, 'Pump run time'), (8, 9, 0, 'Sample point type'), (9, 9, 0, 'Description'),
  (10, 9, 0, 'Flow device type'), (11, 9, 0, 'Latitude'), (12, 9, 0, 'Longitude'), (13, 9, 0, 'Pipe diameter'),
  (14, 9, 0, 'Orifice diameter'), (15, 9, 0, 'Relative pressure'), (16, 9, 0, 'Read system pressure'),
  (17, 9, 0, 'Supports alarms'), (18, 9, 0, 'Supports targets'), (19, 9, 0, 'Questions'), (20, 9, 0, 'CO with high H2S'),
  (21, 9, 0, 'Borehole flow'), (22, 9, 0, 'GA mode'), (23, 9, 0, 'Read temperature');

INSERT INTO Configuration (Name, BooleanValue, NumberValue, StringValue) VALUES
  ('TopLevelGroupCollectionName', NULL, NULL, 'Sites'), ('TopLevelGroupName', NULL, NULL, 'Site'),
  ('SecondLevelGroupCollectionName', NULL, NULL, 'Groups'), ('SecondLevelGroupName', NULL, NULL, 'Group'),
  ('MaxSiteQuestionCount', NULL, 5, NULL), ('MaxIdQuestionCount', NULL, 3, NULL), ('MaxSPIDLength', NULL, 12, NULL),
  ('GoodGPSDistance', NULL, 10, NULL), ('OKGPSDistance', NULL, 50, NULL), ('SPProfile', NULL, 1, NULL);

-- Security
INSERT INTO IdentityProviders (Id, Name) VALUES (0, 'GAM'), (1, 'AD'), (2, 'QEDPORTAL'), (3, 'LSGAM'), (4, 'DATAFIELD'),
  (5, 'SCS'), (6, 'WM');
INSERT INTO Groups (Id, Name, TimeCreatedUtc) VALUES
  ('5C3E0A71-2B6D-4F0E-9A41-000000000001', 'System Administrators', '2024-01-01 00:00:00'),
  ('5C3E0A71-2B6D-4F0E-9A41-000000000002', 'Users', '2024-01-01 00:00:00');
INSERT INTO PermissionTypes (Id, Description) VALUES (1, 'UploadToInstrument'), (2, 'DownloadFromInstrument'),
  (3, 'ExportReadings'), (4, 'ImportData'), (5, 'CreateID'), (6, 'EditID'), (7, 'DeleteID'), (8, 'CreateSLG'),
  (9, 'EditSLG'), (10, 'DeleteSLG'), (11, 'CreateTLG'), (12, 'EditTLG'), (13, 'DeleteTLG'), (14, 'CreateRoute'),
  (15, 'EditRoute'), (16, 'DeleteRoute'), (17, 'CreateTech'), (18, 'EditTech'), (19, 'DeleteTech'), (20, 'CreateGasMix'),
  (21, 'EditGasMix'), (22, 'DeleteGasMix'), (23, 'ApproveUser'), (24, 'EditUser'), (25, 'DeleteUser'),
  (26, 'ManageUserPW'), (27, 'ACCESS_TECH_PIN');
INSERT INTO Permissions (MemberType, MemberId, PermissionTypeId)
  SELECT 1, '5C3E0A71-2B6D-4F0E-9A41-000000000001', Id FROM PermissionTypes;
INSERT INTO Permissions (MemberType, MemberId, PermissionTypeId) VALUES
  (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 1), (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 2),
  (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 3), (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 4);
INSERT INTO SecuredObjects (Id, ObjectType, ObjectId) VALUES ('5C3E0A71-2B6D-4F0E-9A41-0000000000C1', 0, 'MasterCfg');

-- Measurement data
INSERT INTO UoM (Id, Name) VALUES (0, 'N/A'), (1, 'Raw'), (2, 'v'), (3, '%'), (4, 'ppm'), (5, 'ppb'), (6, 'LMH'),
  (7, '°C'), (8, '°F'), (9, 'K'), (10, 'mm'), (11, 'in'), (12, 'm'), (13, 'ft'), (14, 'm3/h'), (15, 's'), (16, 'mbar'),
  (17, 'kBTU/h'), (18, 'MW'), (19, 'kW'), (20, '°'), (21, 'Time/Date'), (22, 'm/s'), (23, 'l/h'), (24, 'inHg'),
  (25, 'inH2O'), (26, 'SCFM'), (27, 'ppATA'), (28, 'kPa'), (29, 'AT'), (30, 'FSW'), (31, 'MSW'), (32, 'psi'),
  (33, '%rH'), (34, 'pH'), (35, 'bar'), (36, 'ppmSEV'), (37, 'W'), (38, 'min');
INSERT INTO ChannelCategories (Id, Description, PhraseId) VALUES (0, 'Gas', 1), (1, 'Flow', 2), (2, 'Temperature', 3),
  (3, 'Pressure', 4), (4, 'Environment', 5), (5, 'Other', 6);
INSERT INTO ChannelValueStatus (Id, Name) VALUES (0, 'Good'), (1, 'UnderRange'), (2, 'Bottomed'), (3, 'OverRange'),
  (4, 'Topped'), (5, 'Error'), (6, 'NotConfigured'), (7, 'ConfigurationError'), (8, 'NoData');
INSERT INTO Channels (Id, Name, Description, UoM, CategoryId, CanAlarmTarget, GAM1ChannelId, INCAChannelId, SortOrder, G5KName) VALUES
  (1, 'CH4', 'Methane', 3, 0, 1, 1, 1, 1, 'CH4|Methane'), (2, 'CO2', 'Carbon dioxide', 3, 0, 1, 2, 2, 2, 'CO2'),
  (3, 'O2', 'Oxygen', 3, 0, 1, 3, 3, 3, 'O2|Oxygen'), (4, 'H2S', 'Hydrogen sulphide', 4, 0, 1, 4, 4, 4, 'H2S'),
  (5, 'CO', 'Carbon monoxide', 4, 0, 1, 5, 5, 5, 'CO'), (6, 'H2', 'Hydrogen', 4, 0, 1, 6, 6, 6, 'H2'),
  (7, 'Bal', 'Balance', 3, 0, 0, 7, NULL, 7, 'BAL|Balance'), (8, 'ResN2', 'Residual nitrogen', 3, 0, 0, NULL, NULL, 8, 'ResN2'),
  (9, 'CH4/CO2', 'Methane to carbon dioxide', 0, 5, 0, NULL, NULL, 9, NULL),
  (10, 'Flow', 'Flow', 14, 1, 1, 10, 10, 10, 'Flow'), (11, 'Temperature', 'Gas temperature', 7, 2, 1, 11, 11, 11, 'Temp|Temperature'),
  (12, 'Rel. Pressure', 'Relative pressure', 16, 3, 0, 12, 12, 12, 'RelPressure'),
  (13, 'Baro. Pressure', 'Barometric pressure', 16, 3, 0, 13, 13, 13, 'BaroPressure'),
  (14, 'Pump', 'Pump status', 0, 5, 0, NULL, NULL, 14, 'Pump'), (15, 'LAT', 'Latitude', 20, 4, 0, NULL, NULL, 15, 'LAT'),
  (16, 'LONG', 'Longitude', 20, 4, 0, NULL, NULL, 16, 'LONG');
INSERT INTO CreatedChannels (Id, Name, Description, UoM, Melletor, "5K", Inca, ChannelID) VALUES
  (1, 'Bal', 'Balance', 3, 1, 1, 1, 7), (2, 'ResN2', 'Residual nitrogen', 3, 1, 1, 1, 8),
  (3, 'CH4/CO2', 'Methane to carbon dioxide', 0, 1, 1, 1, 9), (4, 'LAT', 'Latitude', 20, 1, 1, 0, 15),
  (5, 'LONG', 'Longitude', 20, 1, 1, 0, 16);
INSERT INTO Gases (Id, GasName) VALUES (1, 'CH4'), (2, 'CO2'), (3, 'O2'), (4, 'H2S'), (5, 'CO'), (6, 'H2'), (7, 'N2');

-- Sites, sample points and tags
INSERT INTO SamplePointPropertyDataTypes (Id, Description, IsGeneric) VALUES (0, 'Int32', 1), (1, 'Float', 1), (2, 'Flag', 1),
  (3, 'Text', 1), (4, 'Option', 1), (5, 'PerChannelAlarm', 0), (6, 'PerChannelTarget', 0), (7, 'FlowDeviceType', 0),
  (8, 'Questions', 0);
INSERT INTO SamplePointPropertyTypes (Id, DataType, Name, DescriptionPhraseId, IsRequired, Minimum, Maximum, UoMId, Data, Width) VALUES
  (1, 0, 'PumpRunTime', 7, 0, 0, 3600, 15, NULL, 100), (2, 4, 'SamplePointType', 8, 0, NULL, NULL, 0, '[]', 100),
  (3, 3, 'Description', 9, 0, NULL, NULL, 0, NULL, 200), (4, 7, 'FlowDeviceType', 10, 0, NULL, NULL, 0, '[]', 100),
  (5, 1, 'Latitude', 11, 0, -90, 90, 20, NULL, 100), (6, 1, 'Longitude', 12, 0, -180, 180, 20, NULL, 100),
  (7, 1, 'PipeDiameter', 13, 0, 0, 10000, 10, NULL, 100), (8, 1, 'OrificeDiameter', 14, 0, 0, 10000, 10, NULL, 100),
  (9, 2, 'RelativePressure', 15, 0, NULL, NULL, 0, NULL, 100), (10, 2, 'ReadSystemPressure', 16, 0, NULL, NULL, 0, NULL, 100),
  (11, 5, 'SupportsAlarms', 17, 0, NULL, NULL, 0, NULL, 100), (12, 6, 'SupportsTargets', 18, 0, NULL, NULL, 0, NULL, 100),
  (13, 8, 'Questions', 19, 0, NULL, NULL, 0, NULL, 200), (14, 2, 'COwithHighH2S', 20, 0, NULL, NULL, 0, NULL, 100),
  (15, 2, 'BoreholeFlow', 21, 0, NULL, NULL, 0, NULL, 100), (16, 2, 'GAMode', 22, 0, NULL, NULL, 0, NULL, 100),
  (17, 2, 'ReadTemp', 23, 0, NULL, NULL, 0, NULL, 100);
INSERT INTO SamplePointProfileMaster (Id, Description, DateCreatedUTC, IsReadOnly) VALUES (1, 'Default', '2024-01-01 00:00:00', 1);
INSERT INTO SamplePointProfileDetail (SamplePointProfileId, SamplePointPropertyId) SELECT 1, Id FROM SamplePointPropertyTypes;
INSERT INTO TopLevelGroups (Id, Name, MaximumSamplePointIdLength, MaximumQtyIdQuestions, SamplePointProfileId, DateCreatedUTC)
  VALUES (1, 'Default', 12, 3, 1, '2024-01-01 00:00:00');
INSERT INTO SecondLevelGroups (Id, TopLevelGroupId, Name, MaximumSamplePointIdLength, DateCreatedUTC)
  VALUES (1, 1, 'Default', 12, '2024-01-01 00:00:00');
INSERT INTO SamplePoints (Id, "Order", ParentTopLevelGroupId, ParentSecondLevelGroupId, Label, CreationMethod, TimeCreatedUTC)
  VALUES (1, 0, 1, 1, '********', 0, '2024-01-01 00:00:00');
INSERT INTO TagDataTypes (Id, Description, IsGeneric) VALUES (0, 'Int', 1), (1, 'Float', 1), (2, 'Text', 1), (3, 'Option', 1);
INSERT INTO TagTypes (Id, DataType, Name, Prompt, IsRequired, UoMId, Data) VALUES (1, 2, 'Comment', 'Comment', 0, 0, NULL),
  (2, 3, 'Weather', 'Weather', 0, 0, '[{"Id":1,"Value":"Dry"},{"Id":2,"Value":"Wet"}]'), (3, 1, 'Barometric', 'Barometric pressure', 0, 16, NULL);
