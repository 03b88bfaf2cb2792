using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

using Microsoft.Extensions.Logging;

using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    public partial class MelletorProtocolInstrument : IInstrument
    {
        protected MelletorProtocolCommands melletorCommands;

        public WifiMode WiFiMode { get; set; }

        public GpsMode GPSState { get; set; }

        public bool BluetoothMode { get; set; }

        public bool isBtTransport { get; private set; }

        public int blocksize { get; private set; }

        private UnitsOfMeasurement uoms;

        public List<MelletorInstrumentStatusError> StatusErrors;

        private IPAddress ipAddress;

        private TcpClient tcpConnection;

        private BluetoothDeviceInfo info;

        private BluetoothClient Client;

        private readonly DateTime epoch1970Time = new DateTime(1970, 1, 1);

        public string DeviceName { get; set; }

        public BluetoothAddress DeviceAddress { get; set; }

        public ILoggerFactory loggerFactory { get; }

        public event InstrumentRemovedHandler Removed;

        private readonly Dictionary<int, string> PropertyTypeIdToColumnName
            = new Dictionary<int, string>
            {
                {3, "Description"},
                {4, "FlowDeviceTypeId"},
                {2, "SamplePointTypeId"},
                {1, "PumpRuntime"},
                {5, "Latitude"},
                {6, "Longitude"},
                {7, "PipeDiameter"},
                {8, "OrificeDiameter"},
                {15, "RequireBoreholeFlow"},
                {9, "RequireRelPressure"},
                {14, "RequireH2s"},
                {10, "RequireSystemPressure"},
                {16, "GaMode"},
                {17, "RequireTemp"}
            };

        private readonly Dictionary<CommunicationDataTypes, Type> CommsTypeToWindowType =
            new Dictionary<CommunicationDataTypes, Type>
            {
                {CommunicationDataTypes.AnsiStringNullTerminated, typeof(string)},
                {CommunicationDataTypes.Double, typeof(double)},
                {CommunicationDataTypes.Single, typeof(float)},
                {CommunicationDataTypes.UInt16, typeof(UInt16)},
                {CommunicationDataTypes.Int16, typeof(Int16)},
                {CommunicationDataTypes.UInt32, typeof(UInt32)},
                {CommunicationDataTypes.Int32, typeof(Int32)},
                {CommunicationDataTypes.Byte, typeof(Byte)},
                {CommunicationDataTypes.SByte, typeof(SByte)},
                {CommunicationDataTypes.FixedLengthUnicodeString, typeof(string)},
                {CommunicationDataTypes.LengthPrefixAnsiString, typeof(string)},
                {CommunicationDataTypes.DateTimeSecondsSince1970Low, typeof(UInt32)},
                {CommunicationDataTypes.DateTimeSecondsSince1970High, typeof(UInt32)}
            };

        public MelletorProtocolInstrument()
        {
            blocksize = 900; //was 970 which caused probs with Bluetooth transport due to 1024 max buffer
            uoms = CreateNativeUnits();
        }

        public MelletorProtocolInstrument(IPAddress ipAddress, ILoggerFactory loggerFactory)
        {
            blocksize = 900;
            isBtTransport = false;
            this.ipAddress = ipAddress;
            this.loggerFactory = loggerFactory;
            instrumentLogger = loggerFactory.CreateLogger<MelletorProtocolInstrument>();
            uoms = CreateNativeUnits();
        }

        public MelletorProtocolInstrument(BluetoothDeviceInfo bdi, ILoggerFactory loggerFactory)
        {
            blocksize = 900;
            isBtTransport = true;
            info = bdi;
            DeviceName = info.DeviceName;
            DeviceAddress = info.DeviceAddress;

            this.loggerFactory = loggerFactory;
            instrumentLogger = loggerFactory.CreateLogger<MelletorProtocolInstrument>();
            uoms = CreateNativeUnits();
        }

        private void OnCommsError(object sender, MelletorCommsError e)
        {
            InstrumentRemovedEventArgs eh = new InstrumentRemovedEventArgs();
            eh.Instrument = this;
            eh.DevicePath = Information.Port;
            eh.SerialNumber = Information.SerialNumber;
            Removed?.Invoke(this, eh);
            Disconnect();
            instrumentLogger.LogWarning(@"Disconnect " + Information.SerialNumber + " from due communication error");
        }

        public MelletorProtocolInstrument(TcpClient tcpConnection, ILoggerFactory loggerFactory)
        {
            blocksize = 900;//1024 is max for bluetooth
            this.loggerFactory = loggerFactory;
            instrumentLogger = loggerFactory.CreateLogger<MelletorProtocolInstrument>();
            this.tcpConnection = tcpConnection;
            ipAddress = ((IPEndPoint)tcpConnection.Client.RemoteEndPoint).Address;
            IsConnected = true;

            MelletorProtocol vp = new MelletorProtocol(tcpConnection.GetStream(), loggerFactory);
            melletorCommands = new MelletorProtocolCommands(vp);
            melletorCommands.CommsError += OnCommsError;
            uoms = CreateNativeUnits();
        }

        private UnitsOfMeasurement CreateNativeUnits()
        {
            var executingAssemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            UnitsOfMeasurement result = UnitsOfMeasurement.Load();
            //now set the DeviceId of each in turn
            //NOT SYMBOL WHICH IS NOT UNIQUE, CANNOT PERFORM A FIND BUT MAY LOOK THROUGH PERSONALLY
            result["N/A"].DeviceId = 0;
            result["Raw"].DeviceId = 1;
            result.FindBySymbol("%").DeviceId = 3;
            result.FindBySymbol("ppm").DeviceId = 4;
            result["ppb"].DeviceId = 5;
            result["kelvin"].DeviceId = 9;
            result["inch"].DeviceId = 11;
            result["feet"].DeviceId = 13;
            result["seconds"].DeviceId = 15;
            result.FindBySymbol("mBar").DeviceId = 16;
            result["megawatt"].DeviceId = 18;
            result["in_i'H2O"].DeviceId = 25;
            result["in_i'Hg"].DeviceId = 24;
            result["celcius"].DeviceId = 7;
            result["degF"].DeviceId = 8;
            result["mlperhour"].DeviceId = -1;
            result["scfm"].DeviceId = 26;
            result["m3/h"].DeviceId = 14;
            result["kilowatt"].DeviceId = 19;
            result["e3BTU/h"].DeviceId = 17;
            result["kpa"].DeviceId = -1;
            result["metrespersecond"].DeviceId = 22;
            result["litresperhour"].DeviceId = 23;

            result["volt"].DeviceId = 2;
            result["LMH"].DeviceId = 6;
            result["deg"].DeviceId = 20;
            result["meter"].DeviceId = 12;
            result["millimeter"].DeviceId = 10;
            result["ppata"].DeviceId = 27;
            result["kpa"].DeviceId = 28;
            result["atm"].DeviceId = 29;
            result["fsw"].DeviceId = 30;
            result["msw"].DeviceId = 31;
            result["PSI"].DeviceId = 32;
            result["ft3persecond"].DeviceId = 33;
            result["mbar_baro"].DeviceId = 34;
            result["in_i'Hg_baro"].DeviceId = 35;

            return result;
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                if (isBtTransport)
                {
                    //here need to disonect if using the same instrument
                    if (Client != null && Client.Connected) Client.Close(); //OBJECT WAS BEING RE_USED CAUSING PROBLEMS. NOW CLOSE BEFORE REUSING

                    Client = new BluetoothClient();
                    Client.Connect(DeviceAddress, BluetoothService.SerialPort);
                    var stream = Client.GetStream();

                    //10s wasn't quite long enough because sometimes the instrument must scan the bluetooth neighbourhoods for connections.
                    stream.ReadTimeout = 25000;
                    var protocol = new MelletorProtocol(stream, loggerFactory);

                    melletorCommands = new MelletorProtocolCommands(protocol);
                    melletorCommands.CommsError += OnCommsError;

                    IsConnected = Client.Connected;
                    return Client.Connected;
                }
                else
                {
                    if (tcpConnection != null && melletorCommands != null && tcpConnection.Connected)
                    {
                        //Already Connected
                        return true;
                    }

                    tcpConnection = new TcpClient { ReceiveTimeout = 5000 };

                    await tcpConnection.ConnectAsync(ipAddress, 19701);

                    if (tcpConnection.Connected)
                    {
                        var protocol = new MelletorProtocol(tcpConnection.GetStream(), loggerFactory);
                        melletorCommands = new MelletorProtocolCommands(protocol);
                        melletorCommands.CommsError += OnCommsError;
                    }

                    IsConnected = tcpConnection.Connected;

                    return tcpConnection.Connected;
                }
            }
            catch (AccessViolationException ex)
            {
                //Code to skip device
                instrumentLogger.LogError("Search exception:" + ex.Message);
            }
            catch (Exception ex)
            {
                //Code to skip device
                instrumentLogger.LogError("Search exception:" + ex.Message);
            }

            return false;
        }

        public async Task<bool> ControlDeviceAsync(ControlCommands message, object data, CancellationToken cancellationToken)
        {
            return await ControlDevice(message, data, cancellationToken);
        }

        public async Task<bool> ControlOutputAsync(Communications.Data.DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            ushort inputState = (ushort)(newState == DigitalStates.On ? 1 : 0);

            return await melletorCommands.ControlDigitalOutputAsync((byte)output, inputState) == 0;
        }

        public async Task<bool> TurnOnOffPump(Communications.Data.DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            byte commandId = newState == DigitalStates.On ? MelletorCommandIds.PUMP_ON : MelletorCommandIds.PUMP_OFF;
            return await melletorCommands.TurnOnOffPump(commandId) == 0;
        }

        public async Task<bool> TurnOnOffSolenoid(Communications.Data.DigitalOutputs output, DigitalStates newState, System.Threading.CancellationToken cancellationToken)
        {
            byte commandId = (newState == DigitalStates.On ? MelletorCommandIds.SOLENOID_OPEN : MelletorCommandIds.SOLENOID_CLOSE);
            return await melletorCommands.TurnOnOffSolenoid(commandId) == 0;
        }

        public async Task<bool> ControlOutputAsync(Communications.Data.DigitalOutputs output, ushort newState, CancellationToken cancellationToken)
        {

            return await melletorCommands.ControlDigitalOutputAsync((byte)output, newState) == 0;
        }

        public async Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token)
        {
            switch (areas)
            {
                case MemoryAreas.SamplePoints:
                    return await Task.Run(async () =>
                    {
                        byte result = await melletorCommands.DeleteSamplePointsAsync(0, token);

                        return result == 0;
                    }, token);
                case MemoryAreas.Readings:
                    return await Task.Run(async () =>
                    {
                        var result = await melletorCommands.DeleteReadingsAsync(0, token);

                        return result == 0;
                    }, token);
                case MemoryAreas.Alarms:
                    break;
                case MemoryAreas.Configurations:
                    break;
                case MemoryAreas.Templates:
                    break;
                case MemoryAreas.ModbusInputRegisters:
                    break;
                case MemoryAreas.ModbusHoldingRegisters:
                    break;
            }

            return false;
        }

        public void Disconnect()
        {
            try
            {
                if (isBtTransport)
                {
                    Client.Close();
                    Client.Dispose();
                }
                else
                {
                    tcpConnection.Close();
                }
                melletorCommands = null;
                IsConnected = false;
            }
            catch (Exception ex)
            {
                instrumentLogger.LogError("Search exception:" + ex.Message);
            }
        }

        public async Task<List<ChannelReading>> GetChannelReadingsAsync(List<int> channels,
            ChannelReadingTypes readingTypes, CancellationToken cancellationToken)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Get Channel Reading, i:");
            if (channels.Count == 0)
            {
                // If 0, returning all channels
                // 0..8 are the 8 module channels + 100 pressure + 101 Temp.
                for (int i = 0; i < 8; i++)
                {
                    sb.Append(i + ", ");
                }
                sb.Append("100, 101");
            }
            else
            {
                foreach (var channel in channels)
                {
                    sb.Append(channel + ", ");
                }
            }
            instrumentLogger.LogDebug(sb.ToString());
            List<MelletorChannelReading> readList =
                await melletorCommands.GetChannelsReadingsListAsync((byte)readingTypes, channels, cancellationToken);

            List<Channel> allChannels = await GetChannelsAsync(cancellationToken);

            List<ChannelReading> rdgs = new List<ChannelReading>();

            foreach (MelletorChannelReading melletorChannelReading in readList)
            {
                Channel ch = allChannels.FirstOrDefault(x => x.Id == melletorChannelReading.ChannelId);
                instrumentLogger.LogDebug("GetChannelReadings[], melletorChannelReading.ChannelId " + melletorChannelReading.ChannelId);

                UnitOfMeasurement uom = null;
                if (ch != null)
                {
#if DEBUG
                    instrumentLogger.LogDebug("GetChannelReadings[], Channel found: Type " + ch.Id +
                                              ", Name " + ch.Name);
                    if (ch.DisplayUoM != null)
                    {
                        instrumentLogger.LogDebug("GetChannelReadings[], Channel display " +
                                                  ch.DisplayUoM.DeviceId);
                    }
#endif

                    const bool overrideVoltasNaming = false;

                    uom = ((overrideVoltasNaming || ch.DisplayUoM is null) ? ch.InternalUoM : ch.DisplayUoM);
                }

#if DEBUG
                instrumentLogger.LogDebug("About to call UomTypesMap.Translate with readings of type " + melletorChannelReading.ReadingType);
#endif

                UomTypes uomType =
                    UomTypesMap.Translate(Convert.ToInt32(melletorChannelReading.ReadingType));
#if DEBUG
                instrumentLogger.LogDebug("Called UomTypesMap.Translate with " + melletorChannelReading.ReadingType);

                instrumentLogger.LogDebug("Got back " + uomType.ToString());

                instrumentLogger.LogDebug("About to call GetByUomType:" + uomType.ToString());
#endif
                UnitOfMeasurement defaultTypedUnit = UnitOfMeasurement.GetByUomType(uomType);
#if DEBUG
                if (defaultTypedUnit != null)
                {
                    instrumentLogger.LogDebug("Got back ConvertedValueUOM_TYPE=" + defaultTypedUnit.UomType.ToString() + ",ConvertedValueUOMId=" + defaultTypedUnit.Symbol + ":DoubleValue:"+melletorChannelReading.DoubleValue.ToString());
                }
                else
                {
                    instrumentLogger.LogError("Got back ConvertedValueUOM_TYPE=null");
                }
#endif
                ChannelReading rdng = new MelletorChannelReading
                {
                    ConvertedValue = melletorChannelReading.DoubleValue,
                    ConvertedValueUOM_TYPE = UomTypesMap.Translate(Convert.ToInt32(defaultTypedUnit.UomType)),

                    ConvertedValueUOMId = uom.Id,
                    ChannelId = melletorChannelReading.ChannelId,
                    Values = melletorChannelReading.Values,
                    SignedBits = melletorChannelReading.SignedBits, //simple int32 copy (presup. different Rep)
                    DoubleValue = melletorChannelReading.DoubleValue,//simple double copy
                    SingleValue = melletorChannelReading.SingleValue,//simple float copy

                    ReadingType = melletorChannelReading.ReadingType,
                    EpochReading = melletorChannelReading.EpochReading,
                    SamplePointID = (int)melletorChannelReading.SamplePointID,
                    TimeIntervalID = (int)melletorChannelReading.TimeIntervalID,

                    RawValue = melletorChannelReading.DoubleValue,

                    RawIntervalCount = (int)(melletorChannelReading.TimeIntervalID - 0xae44e50),
                    IntervalSeconds = 0,
                    ReadingQuality = melletorChannelReading.Quality //simple cast/confirmation when editing ChannelReading record type
                };

                rdgs.Add(rdng);
            }

            return rdgs;
        }

        public async Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken)
        {
            var channels = await melletorCommands.GetChannelsAsync(0, 0, false, cancellationToken);

            List<Channel> result = new List<Channel>();

            foreach (MelletorChannel channel in channels)
            {
                if (channel is MelletorInputChannel)
                {
                    MelletorInputChannel melletorInputChannel = channel as MelletorInputChannel;
                    string name = MelletorInputChannel.ChannelNames.ContainsKey(channel.ChannelType)
                        ? MelletorInputChannel.ChannelNames[channel.ChannelType]
                        : channel.ChannelType.ToString();

                    result.Add(new Channel
                    {
                        Id = channel.ChannelType,
                        DisplayUoM = null, //User cannot set this via VMadeira.
                        InternalUoM = uoms.GetByDeviceId((int)channel.UoMId),
                        Maximum = melletorInputChannel.MaximumReading,
                        Minimum = melletorInputChannel.MinimumReading,
                        Name = name,
                        ModuleId = melletorInputChannel.ModuleId
                    });
                }
            }

            return result;
        }

        public async Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            var time = await melletorCommands.GetTimeAsync(cancellationToken);

            return time.Internal_Clock;
        }

        public async Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken)
        {
            var result = await melletorCommands.SetTimeAsync(MelletorSetTimeDate.SetTimeAndDate, time, null, null, null, null, null, cancellationToken);

            return result == 0;
        }

        public MelletorProtocolCommands GetCommandsInstance()
        {
            return melletorCommands;
        }

        public Task<SamplePoints.SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token)
        {
            return Task.Run(() =>
            {
                SamplePoints.GroupItemListType root = new SamplePoints.GroupItemListType(4000) { Name = "Sites" };
                root.PropertyTypes.Add(new SamplePoints.Property("TLGID", 1)
                { DataType = CommunicationDataTypes.UInt32, IsPrimaryKey = true });
                root.PropertyTypes.Add(new SamplePoints.Property("Name", 1)
                { DataType = CommunicationDataTypes.FixedLengthUnicodeString, NativeLength = 20 });

                SamplePoints.GroupItemListType groups = new SamplePoints.GroupItemListType(4000) { Name = "Groups" };
                root.ChildTypes.Add(groups);
                groups.PropertyTypes.Add(new SamplePoints.Property("SLGID", 1)
                { DataType = CommunicationDataTypes.UInt32, IsPrimaryKey = true });
                groups.PropertyTypes.Add(new SamplePoints.Property("ParentId", 1)
                { DataType = CommunicationDataTypes.UInt32 });
                groups.PropertyTypes.Add(new SamplePoints.Property("Name", 1)
                { DataType = CommunicationDataTypes.FixedLengthUnicodeString, NativeLength = 20 });

                SamplePoints.SamplePointListItemType samplePoints = new SamplePoints.SamplePointListItemType(4000) { Name = "SPs" };
                groups.ChildTypes.Add(samplePoints);

                SamplePoints.SamplePointItemType samplePoint = new SamplePoints.SamplePointItemType();
                samplePoints.ChildTypes.Add(samplePoint);
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("SamplePointID", 1)
                { DataType = CommunicationDataTypes.UInt32, IsPrimaryKey = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("DateModifiedUTC_Low32", 1)
                { DataType = CommunicationDataTypes.DateTimeSecondsSince1970Low });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("DateModifiedUTC_High32", 1)
                { DataType = CommunicationDataTypes.DateTimeSecondsSince1970High, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("Label", 1)
                { DataType = CommunicationDataTypes.LengthPrefixAnsiString, NativeLength = 16 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("Description", 1)
                { DataType = CommunicationDataTypes.LengthPrefixAnsiString, NativeLength = 50 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("FlowDeviceTypeID", 1)
                { DataType = CommunicationDataTypes.UInt16 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("SamplePointTypeID", 1)
                { DataType = CommunicationDataTypes.UInt16 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("DeviceInfoID", 1)
                { DataType = CommunicationDataTypes.UInt32, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("PumpRuntime", 1)
                { DataType = CommunicationDataTypes.UInt16 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("Latitude", 1)
                { DataType = CommunicationDataTypes.Double, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("Longitude", 1)
                { DataType = CommunicationDataTypes.Double, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("Altitude", 1)
                { DataType = CommunicationDataTypes.Double, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("PipeDiameter", 1)
                { DataType = CommunicationDataTypes.Double, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("OrificeDiameter", 1)
                { DataType = CommunicationDataTypes.Double, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("RequireBoreholeFlow", 1)
                { DataType = CommunicationDataTypes.Byte, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("RequireSystemPressure", 1)
                { DataType = CommunicationDataTypes.Byte, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("RequireRelPressure", 1)
                { DataType = CommunicationDataTypes.Byte, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("RequireH2S", 1)
                { DataType = CommunicationDataTypes.Byte, IsNullable = true });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("ParentTLGId", 1)
                { DataType = CommunicationDataTypes.UInt32 });
                samplePoint.PropertyTypes.Add(new SamplePoints.Property("ParentSLGId", 1)
                { DataType = CommunicationDataTypes.UInt32 });

                return new SamplePoints.SamplePointOrganisation { RootItemType = root, NumberOfLevels = 3 };
            });
        }

        public Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token)
        {
            return Task.FromResult((IFirmwareUpdate)new MelletorFirmwareUpdater(this, configuration, loggerFactory));
        }

        public async Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            if (IsConnected == false)
                return null;

            var volStatus = await melletorCommands.GetStatusAsync(cancellationToken);

            MelletorStatus status = volStatus;


            //If the instrument is in register mode, status will be null
            if (status == null)
                return null;

            var availableIds = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_MAXSAMPLEPOINTQTY, 0);

            if (status.SamplePointCount > (ushort)availableIds)
            {
                status.StatusErrors.Add(MelletorInstrumentStatusError.SamplePointCountOutofBounds);
            }

            var availableReadings = await melletorCommands.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_MAXREADINGQTY, 0);

            if (status.ReadingCount > (ushort)availableReadings)
            {
                status.StatusErrors.Add(MelletorInstrumentStatusError.ReadingCountOutofBounds);
            }

            var cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures | System.Globalization.CultureTypes.InstalledWin32Cultures);

            if (!string.IsNullOrWhiteSpace(status.CurrentDisplayLanguage))
            {
                var test = cultures.Where(x => x.Name == status.CurrentDisplayLanguage);

                if (test == null || !test.Any())
                {
                    status.StatusErrors.Add(MelletorInstrumentStatusError.InvalidLanguageCode);
                }
            }

            StatusErrors = status.StatusErrors;
            WiFiMode = status.WiFiMode;
            GPSState = status.GPSState;
            BluetoothMode = (status.BluetoothMode == 1);

            return new InstrumentStatus
            {
                BatteryPercentage = status.BatteryPercent,
                AvailableMemoryPercentage = 100 - status.MemoryUsedPercent,
                QtyOfIds = status.SamplePointCount,
                QtyOfReadings = status.ReadingCount,
                CurrentDisplayLanguage = status.CurrentDisplayLanguage,
                LastServiceDate = status.LastServiceDate,
                NextServiceDueDate = status.NextServiceDueDate,
                TimeOfMostRecentReading = status.TimeOfMostRecentReading,
                CellVoltage = status.CellVoltage,
                BatterySerial = status.BatterySerial
            };
        }

        private Microsoft.Extensions.Logging.ILogger<MelletorProtocolInstrument> instrumentLogger;

        public InstrumentInformation Information { get; set; }

        public bool IsConnected { get; set; }

        public Task<byte> DebugOutputControlAsync(uint flags)
        {
            return melletorCommands.DebugOutputControlAsync(flags);
        }
    }
}
