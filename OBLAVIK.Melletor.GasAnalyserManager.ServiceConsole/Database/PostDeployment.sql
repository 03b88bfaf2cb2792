-- The lookup rows the service and the console's deploy run read (the System Administrators group, the
-- MasterCfg secured object, the schema version 1 in SystemData, ...), run by DacFx after it deploys the
-- tables of GasAnalyserManagerDatabase.sql: the post-deployment script of the .dacpac. The same rows as
-- OBLAVIK.Melletor.GasAnalyserManager.Service/Database/GAMDB.sql.

INSERT INTO [System].[ActivityCodes] (Id, Name) VALUES (1, 'Create'), (2, 'Update'), (3, 'Delete'), (4, 'Access');
INSERT INTO [System].[ObjectTypes] (Id, Name) VALUES (0, 'System'), (1, 'UserGroup'), (2, 'User'), (3, 'TLG'), (4, 'SLG'),
  (5, 'SamplePoint'), (6, 'Route'), (7, 'Configuration'), (8, 'Technician'), (9, 'Instrument'), (10, 'Reading'),
  (11, 'Client'), (12, 'GasMix'), (13, 'ModuleHistory');
INSERT INTO [System].[SystemData] (Id, DBVersion, TimeCreatedUtc) VALUES (1, 1, '2024-01-01 00:00:00');
INSERT INTO [System].[Phrases] (Id, LanguageCode, SubLangCode, Text) VALUES
  (1, 9, 0, 'Gas'), (2, 9, 0, 'Flow'), (3, 9, 0, 'Temperature'), (4, 9, 0, 'Pressure'), (5, 9, 0, 'Environment'),
  (6, 9, 0, 'Other'), (7, 9, 0, 'Pump run time'), (8, 9, 0, 'Sample point type'), (9, 9, 0, 'Description'),
  (10, 9, 0, 'Flow device type'), (11, 9, 0, 'Latitude'), (12, 9, 0, 'Longitude'), (13, 9, 0, 'Pipe diameter'),
  (14, 9, 0, 'Orifice diameter'), (15, 9, 0, 'Relative pressure'), (16, 9, 0, 'Read system pressure'),
  (17, 9, 0, 'Supports alarms'), (18, 9, 0, 'Supports targets'), (19, 9, 0, 'Questions'), (20, 9, 0, 'CO with high H2S'),
  (21, 9, 0, 'Borehole flow'), (22, 9, 0, 'GA mode'), (23, 9, 0, 'Read temperature');
INSERT INTO [Config].[Configuration] (Name, BooleanValue, NumberValue, StringValue) VALUES
  ('TopLevelGroupCollectionName', NULL, NULL, 'Sites'), ('TopLevelGroupName', NULL, NULL, 'Site'),
  ('SecondLevelGroupCollectionName', NULL, NULL, 'Groups'), ('SecondLevelGroupName', NULL, NULL, 'Group'),
  ('MaxSiteQuestionCount', NULL, 5, NULL), ('MaxIdQuestionCount', NULL, 3, NULL), ('MaxSPIDLength', NULL, 12, NULL),
  ('GoodGPSDistance', NULL, 10, NULL), ('OKGPSDistance', NULL, 50, NULL), ('SPProfile', NULL, 1, NULL);

-- Security
INSERT INTO [Security].[IdentityProviders] (Id, Name) VALUES (0, 'GAM'), (1, 'AD'), (2, 'QEDPORTAL'), (3, 'LSGAM'), (4, 'DATAFIELD'),
  (5, 'SCS'), (6, 'WM');
INSERT INTO [Security].[Groups] (Id, Name, TimeCreatedUtc) VALUES
  ('5C3E0A71-2B6D-4F0E-9A41-000000000001', 'System Administrators', '2024-01-01 00:00:00'),
  ('5C3E0A71-2B6D-4F0E-9A41-000000000002', 'Users', '2024-01-01 00:00:00');
SET IDENTITY_INSERT [Security].[PermissionTypes] ON;
INSERT INTO [Security].[PermissionTypes] (Id, Description) VALUES (1, 'UploadToInstrument'), (2, 'DownloadFromInstrument'),
  (3, 'ExportReadings'), (4, 'ImportData'), (5, 'CreateID'), (6, 'EditID'), (7, 'DeleteID'), (8, 'CreateSLG'),
  (9, 'EditSLG'), (10, 'DeleteSLG'), (11, 'CreateTLG'), (12, 'EditTLG'), (13, 'DeleteTLG'), (14, 'CreateRoute'),
  (15, 'EditRoute'), (16, 'DeleteRoute'), (17, 'CreateTech'), (18, 'EditTech'), (19, 'DeleteTech'), (20, 'CreateGasMix'),
  (21, 'EditGasMix'), (22, 'DeleteGasMix'), (23, 'ApproveUser'), (24, 'EditUser'), (25, 'DeleteUser'),
  (26, 'ManageUserPW'), (27, 'ACCESS_TECH_PIN');
SET IDENTITY_INSERT [Security].[PermissionTypes] OFF;
INSERT INTO [Security].[Permissions] (MemberType, MemberId, PermissionTypeId)
  SELECT 1, '5C3E0A71-2B6D-4F0E-9A41-000000000001', Id FROM [Security].[PermissionTypes];
INSERT INTO [Security].[Permissions] (MemberType, MemberId, PermissionTypeId) VALUES
  (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 1), (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 2),
  (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 3), (1, '5C3E0A71-2B6D-4F0E-9A41-000000000002', 4);
INSERT INTO [Security].[SecuredObjects] (Id, ObjectType, ObjectId) VALUES ('5C3E0A71-2B6D-4F0E-9A41-0000000000C1', 0, 'MasterCfg');

-- Measurement data
INSERT INTO [Data].[UoM] (Id, Name) VALUES (0, 'N/A'), (1, 'Raw'), (2, 'v'), (3, '%'), (4, 'ppm'), (5, 'ppb'), (6, 'LMH'),
  (7, '°C'), (8, '°F'), (9, 'K'), (10, 'mm'), (11, 'in'), (12, 'm'), (13, 'ft'), (14, 'm3/h'), (15, 's'), (16, 'mbar'),
  (17, 'kBTU/h'), (18, 'MW'), (19, 'kW'), (20, '°'), (21, 'Time/Date'), (22, 'm/s'), (23, 'l/h'), (24, 'inHg'),
  (25, 'inH2O'), (26, 'SCFM'), (27, 'ppATA'), (28, 'kPa'), (29, 'AT'), (30, 'FSW'), (31, 'MSW'), (32, 'psi'),
  (33, '%rH'), (34, 'pH'), (35, 'bar'), (36, 'ppmSEV'), (37, 'W'), (38, 'min');
INSERT INTO [Data].[ChannelCategories] (Id, Description, PhraseId) VALUES (0, 'Gas', 1), (1, 'Flow', 2), (2, 'Temperature', 3),
  (3, 'Pressure', 4), (4, 'Environment', 5), (5, 'Other', 6);
INSERT INTO [Data].[ChannelValueStatus] (Id, Name) VALUES (0, 'Good'), (1, 'UnderRange'), (2, 'Bottomed'), (3, 'OverRange'),
  (4, 'Topped'), (5, 'Error'), (6, 'NotConfigured'), (7, 'ConfigurationError'), (8, 'NoData');
INSERT INTO [Data].[Channels] (Id, Name, Description, UoM, CategoryId, CanAlarmTarget, GAM1ChannelId, INCAChannelId, SortOrder, G5KName) VALUES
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
INSERT INTO [Data].[CreatedChannels] (Id, Name, Description, UoM, Melletor, [5K], Inca, ChannelID) VALUES
  (1, 'Bal', 'Balance', 3, 1, 1, 1, 7), (2, 'ResN2', 'Residual nitrogen', 3, 1, 1, 1, 8),
  (3, 'CH4/CO2', 'Methane to carbon dioxide', 0, 1, 1, 1, 9), (4, 'LAT', 'Latitude', 20, 1, 1, 0, 15),
  (5, 'LONG', 'Longitude', 20, 1, 1, 0, 16);
SET IDENTITY_INSERT [Data].[Gases] ON;
INSERT INTO [Data].[Gases] (Id, GasName) VALUES (1, 'CH4'), (2, 'CO2'), (3, 'O2'), (4, 'H2S'), (5, 'CO'), (6, 'H2'), (7, 'N2');
SET IDENTITY_INSERT [Data].[Gases] OFF;

-- Sites, sample points and tags
INSERT INTO [Config].[SamplePointPropertyDataTypes] (Id, Description, IsGeneric) VALUES (0, 'Int32', 1), (1, 'Float', 1), (2, 'Flag', 1),
  (3, 'Text', 1), (4, 'Option', 1), (5, 'PerChannelAlarm', 0), (6, 'PerChannelTarget', 0), (7, 'FlowDeviceType', 0),
  (8, 'Questions', 0);
INSERT INTO [Config].[SamplePointPropertyTypes] (Id, DataType, Name, DescriptionPhraseId, IsRequired, Minimum, Maximum, UoMId, Data, Width) VALUES
  (1, 0, 'PumpRunTime', 7, 0, 0, 3600, 15, NULL, 100), (2, 4, 'SamplePointType', 8, 0, NULL, NULL, 0, NULL, 100),
  (3, 3, 'Description', 9, 0, NULL, NULL, 0, NULL, 200), (4, 7, 'FlowDeviceType', 10, 0, NULL, NULL, 0, NULL, 100),
  (5, 1, 'Latitude', 11, 0, -90, 90, 20, NULL, 100), (6, 1, 'Longitude', 12, 0, -180, 180, 20, NULL, 100),
  (7, 1, 'PipeDiameter', 13, 0, 0, 10000, 10, NULL, 100), (8, 1, 'OrificeDiameter', 14, 0, 0, 10000, 10, NULL, 100),
  (9, 2, 'RelativePressure', 15, 0, NULL, NULL, 0, NULL, 100), (10, 2, 'ReadSystemPressure', 16, 0, NULL, NULL, 0, NULL, 100),
  (11, 5, 'SupportsAlarms', 17, 0, NULL, NULL, 0, NULL, 100), (12, 6, 'SupportsTargets', 18, 0, NULL, NULL, 0, NULL, 100),
  (13, 8, 'Questions', 19, 0, NULL, NULL, 0, NULL, 200), (14, 2, 'COwithHighH2S', 20, 0, NULL, NULL, 0, NULL, 100),
  (15, 2, 'BoreholeFlow', 21, 0, NULL, NULL, 0, NULL, 100), (16, 2, 'GAMode', 22, 0, NULL, NULL, 0, NULL, 100),
  (17, 2, 'ReadTemp', 23, 0, NULL, NULL, 0, NULL, 100);
SET IDENTITY_INSERT [Config].[SamplePointProfileMaster] ON;
INSERT INTO [Config].[SamplePointProfileMaster] (Id, Description, DateCreatedUTC, IsReadOnly) VALUES (1, 'Default', '2024-01-01 00:00:00', 1);
SET IDENTITY_INSERT [Config].[SamplePointProfileMaster] OFF;
INSERT INTO [Config].[SamplePointProfileDetail] (SamplePointProfileId, SamplePointPropertyId) SELECT 1, Id FROM [Config].[SamplePointPropertyTypes];
SET IDENTITY_INSERT [Config].[TopLevelGroups] ON;
INSERT INTO [Config].[TopLevelGroups] (Id, Name, MaximumSamplePointIdLength, MaximumQtyIdQuestions, SamplePointProfileId, DateCreatedUTC)
  VALUES (1, 'Default', 12, 3, 1, '2024-01-01 00:00:00');
SET IDENTITY_INSERT [Config].[TopLevelGroups] OFF;
SET IDENTITY_INSERT [Config].[SecondLevelGroups] ON;
INSERT INTO [Config].[SecondLevelGroups] (Id, TopLevelGroupId, Name, MaximumSamplePointIdLength, DateCreatedUTC)
  VALUES (1, 1, 'Default', 12, '2024-01-01 00:00:00');
SET IDENTITY_INSERT [Config].[SecondLevelGroups] OFF;
SET IDENTITY_INSERT [Config].[SamplePoints] ON;
INSERT INTO [Config].[SamplePoints] (Id, [Order], ParentTopLevelGroupId, ParentSecondLevelGroupId, Label, CreationMethod, TimeCreatedUTC)
  VALUES (1, 0, 1, 1, '********', 0, '2024-01-01 00:00:00');
SET IDENTITY_INSERT [Config].[SamplePoints] OFF;
INSERT INTO [Config].[TagDataTypes] (Id, Description, IsGeneric) VALUES (0, 'Int', 1), (1, 'Float', 1), (2, 'Text', 1), (3, 'Option', 1);
SET IDENTITY_INSERT [Config].[TagTypes] ON;
INSERT INTO [Config].[TagTypes] (Id, DataType, Name, Prompt, IsRequired, UoMId, Data) VALUES (1, 2, 'Comment', 'Comment', 0, 0, NULL),
  (2, 3, 'Weather', 'Weather', 0, 0, '[{[Id]:1,[Value]:[Dry]},{[Id]:2,[Value]:[Wet]}]'), (3, 1, 'Barometric', 'Barometric pressure', 0, 16, NULL);
SET IDENTITY_INSERT [Config].[TagTypes] OFF;
