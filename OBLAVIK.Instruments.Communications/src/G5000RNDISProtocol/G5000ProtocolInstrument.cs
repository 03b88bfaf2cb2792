/*
 * Drives an instrument through its HTTP interface. GET requests read status, configuration
 * settings, logical channels, software and the clock, and POST requests control outputs, reset or
 * power off, switch USB mode and move files. Replies are XML, read into data classes by
 * XmlContentAsTypeAsync. The constructor taking a URL sets the base address and a unit table.
 * ConnectAsync then creates the shared HttpClient and probes sys/status, which also fills
 * Information, so the other device requests need ConnectAsync to have run first. GetChannelsAsync
 * builds channels from logical channels plus per-channel settings and caches them, and
 * GetInstalledModulesAsync reuses that cache.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Net.Http;
using OBLAVIK.Instruments.Communications.G5000RNDISProtocol.Data;
using System.Threading.Tasks;
using System.Threading;
using System.Net;
using System.Reflection;
using Microsoft.Extensions.Logging;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using OBLAVIK.Instruments.Communications.UPnP;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.SamplePoints;
using System.Diagnostics.CodeAnalysis;
using Module = OBLAVIK.Instruments.Communications.Data.Module;

namespace OBLAVIK.Instruments.Communications.G5000RNDISProtocol
{
    [ExcludeFromCodeCoverage]

    public partial class G5000ProtocolInstrument : IInstrument
    {
        /// <summary>
        /// Base address of the device's HTTP server. Only the URL constructor sets it, and
        /// ConnectAsync builds the HttpClient from it.
        /// </summary>
        private string presentationURL;
        /// <summary>
        /// Event log decoder, loaded from the embedded XML resource by both constructors.
        /// </summary>
        private EventLogDecoder g5000EventLogDecoder;
        /// <summary>
        /// Unit table from CreateNativeG2000Units, set only by the URL constructor.
        /// GetChannelsAsync looks channel units up in it by symbol.
        /// </summary>
        private UnitsOfMeasurement uoms;
        private int upnpSearchIdentifier { get; set; }

        /// <summary>
        /// Holds ConnectAsync's forTest argument while the status probe runs, and is set true once
        /// the probe succeeds.
        /// </summary>
        private bool connectedForDiscovery;
        /// <summary>
        /// Created anew by each ConnectAsync call and disposed by Disconnect. The request methods
        /// use it directly, so calling them before ConnectAsync fails on a null client.
        /// </summary>
        private HttpClient client;
        private ILogger<G5000ProtocolInstrument> logger;
        private ILoggerFactory loggerFactory;
        /// <summary>
        /// Channel list last built by GetChannelsAsync; it is null until the first build.
        /// </summary>
        private List<OBLAVIK.Instruments.Communications.Channel> channelCache;

        /// <summary>
        /// Exposes the HttpClient itself, so it is null before ConnectAsync.
        /// </summary>
        public object InstrumentCommandHandler { get { return client; } }

        /// <summary>
        /// Builds the decoder but leaves presentationURL and uoms unset, so ConnectAsync and
        /// GetChannelsAsync need the URL constructor instead.
        /// </summary>
        public G5000ProtocolInstrument(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<G5000ProtocolInstrument>();
            logger.LogTrace("Construct G5000ProtocolInstrument");
            XmlSerializer s2 = new XmlSerializer(typeof(EventLogDecoder));
            // GetManifestResourceStream returns null when no resource has this exact name, and the
            // StreamReader constructor then throws, so the embedded name must match the resource's
            // namespace path.
            using (System.IO.StreamReader s3 = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("OBLAVIK.Instruments.Communications.G5000RNDISProtocol.G5000EventLog.xml")))
            {
                 g5000EventLogDecoder = (EventLogDecoder)EventLogDecoder.Load(s3);
            }
        }

        /// <summary>
        /// Sets the base address used by ConnectAsync, loads the event log decoder the same way as
        /// the other constructor, and builds the unit table.
        /// </summary>
        public G5000ProtocolInstrument(string url, ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<G5000ProtocolInstrument>();
            logger.LogTrace("Construct G5000ProtocolInstrument for {url} ", url);
            
            presentationURL = url;
            XmlSerializer s2 = new XmlSerializer(typeof(EventLogDecoder));
            using (System.IO.StreamReader s3 = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("OBLAVIK.Instruments.Communications.G5000RNDISProtocol.G5000EventLog.xml")))
            {
                 g5000EventLogDecoder = (EventLogDecoder)EventLogDecoder.Load(s3);
            }
            uoms = CreateNativeG2000Units();
        }

        /// <summary>
        /// Loads the unit list and writes the DeviceId given in the table below onto each listed
        /// unit. Most are found by key and three by symbol; units not listed are left as Load
        /// returned them.
        /// </summary>
        private UnitsOfMeasurement CreateNativeG2000Units()
        {

            string s1 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var list = UnitsOfMeasurement.Load();

            list["N/A"].DeviceId = 0;
            list["Raw"].DeviceId = 1;
            list.FindBySymbol("%").DeviceId = 2;
            list.FindBySymbol("ppm").DeviceId = 3;
            list.FindBySymbol("mBar").DeviceId = 13;
            list["in_i'H2O"].DeviceId = 20;
            list["in_i'Hg"].DeviceId = 9;
            list["celcius"].DeviceId = 4;
            list["degF"].DeviceId = 5;
            // Two units, mlperhour and kpa, get -1 rather than a value of their own.
            list["mlperhour"].DeviceId = -1;
            list["scfm"].DeviceId = 21;
            list["m3/h"].DeviceId = 8;
            list["kilowatt"].DeviceId = 18;
            list["e3BTU/h"].DeviceId = 14;
            list["kpa"].DeviceId = -1;
            list["metrespersecond"].DeviceId = 17;
            list["litresperhour"].DeviceId = 19;
            list["volt"].DeviceId = 10;
            list["LMH"].DeviceId = 22;

            return list;
        }


        /// <summary>
        /// Epoch for FromUnixTime. It is built without a DateTimeKind, so dates derived from it are
        /// Unspecified, not UTC.
        /// </summary>
        private static readonly DateTime s1970 = new DateTime(1970, 1, 1);
        /// <summary>
        /// Filled by GetInformationAsync, which ConnectAsync calls. PrepareForFirmwareUpdateAsync
        /// reads its serial number.
        /// </summary>
        public InstrumentInformation Information { get; set; }
        public bool IsConnected { get; set; }

        public event InstrumentRemovedHandler Removed;

        /// <summary>
        /// Interface entry point; it connects as a normal connection, not a test one.
        /// </summary>
        public Task<bool> ConnectAsync()
        {
            return ConnectAsync(false);
        }

        /// <summary>
        /// Each call makes a fresh HttpClient with a five-minute timeout and a response buffer
        /// limit of 256*1024*25 = 6,553,600 bytes. Any exception from the status probe is logged at
        /// debug level and turned into false. Success leaves Information filled.
        /// </summary>
        public async Task<bool> ConnectAsync(bool forTest = false)
        {

            this.connectedForDiscovery = forTest;
            client = new HttpClient() { BaseAddress = new Uri(presentationURL), Timeout = new TimeSpan(0, 5, 0), MaxResponseContentBufferSize = 256*1024*25 };
            try
            {
                // The probe is the full GetInformationAsync. A reply that fails XML parsing, or
                // that has a non-numeric model code, also counts as not connected.
                await this.GetInformationAsync(CancellationToken.None);
            }
            catch (Exception e)
            {
                logger.LogDebug("Failed to connected to {ip}", presentationURL);
                return false;
            }
            this.connectedForDiscovery = true;
            logger.LogDebug("Connected to {ip}", presentationURL);
            return true;
        }


        /// <summary>
        /// Disposes the HttpClient but keeps the reference, so requests made afterwards hit a
        /// disposed client. ConnectAsync must run again to replace it.
        /// </summary>
        public void Disconnect()
        {
            if (client != null)
            {
                client.Dispose();
            }
            logger.LogDebug("Disconnected from {ip}", presentationURL);
        }


        /// <summary>
        /// Makes two requests: sys/status for the model, serial number and firmware version, then
        /// the System/Branding setting for the brand. Int32.Parse throws on a model code that is
        /// not an integer. The result is stored in Information and also returned.
        /// </summary>
        public async Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken)
        {
            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("sys/status", cancellationToken);

            Status stat = await response.XmlContentAsTypeAsync<Status>();
            Information = new InstrumentInformation()
            {
                Port = presentationURL,
                ModelCode = Int32.Parse(stat.ModelCode),
                ModelName = stat.ModelName,
                SerialNumber = stat.SerialNumber,
                Platform = HardwarePlatform.G5000,
                FirmwareVersion = stat.Version,
                Brand = (await this.GetDeviceSettingAsync("System", "Branding")).StringValue
            };

            logger.LogDebug("GetInformationAsync got {SerialNumber}", Information.SerialNumber);
            return Information;
        }

        /// <summary>
        /// Combines three kinds of data: the full logical channel list, a single read of channel
        /// 15, and four Status settings. The group counts, pump state and solenoid state are fixed
        /// values and are not read from the device.
        /// </summary>
        public async Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken)
        {

            logger.LogDebug("GetStatusAsync started");

            InstrumentStatus status = new InstrumentStatus();

            var channelData = await GetAllChannelReadingsAsync();
            // Channel 15 is read on its own through hw/channels, while BatteryPercentage comes
            // from logical channel 56 of the full list. Both use the Lin value.
            var batteryVoltsReading = await this.GetChannelReadingAsync(15);

            status.BatteryVolts = (Single)(batteryVoltsReading.Lin);
            status.BatteryPercentage = (Single)(channelData.GetByLogicalChannel(56).Lin);
            

            status.QtyOfLevel1Groups = 0;
            
            status.QtyOfLevel2Groups = 0;
            
            // Each date setting holds seconds since 1970 and is converted by FromUnixTime. A
            // setting with no number leaves its status date at the default.
            var sd = await GetDeviceSettingAsync("Status", "NextAgentServiceDate");
            if (sd.NumberValue != null) status.AgentServiceDueDate = FromUnixTime((UInt64)sd.NumberValue);

            var fd = await GetDeviceSettingAsync("Status", "NextFullServiceDate");
            if (fd.NumberValue != null) status.FactoryServiceDueDate = FromUnixTime((UInt64)fd.NumberValue);

            var lc = await GetDeviceSettingAsync("Status", "LastFacCalDate");
            if (lc.NumberValue != null) status.LastServiceDate =  FromUnixTime((UInt64)lc.NumberValue);

            // This one is also skipped when the value is 0, so a value of 0 gives no date instead
            // of the epoch itself.
            var lu = await GetDeviceSettingAsync("Status", "LastUserCalCheckDate");
            if (lu.NumberValue != null && lu.NumberValue > 0) status.LastUserGasCheckDate = FromUnixTime((UInt64)lu.NumberValue);

            status.PumpState = PumpStates.Unknown;
            status.SolenoidState = DigitalStates.Unknown;
         
            logger.LogDebug("GetStatusAsync completed");
            return status;
        }


        /// <summary>
        /// GETs hw/channels/_{id} and returns the reading of the first channel in the reply; for
        /// example, id 15 gives hw/channels/_15.
        /// </summary>
        private async Task<GasReading> GetChannelReadingAsync(int channelId)
        {
            var response = await this.client.GetAsync(string.Format("hw/channels/_{0}", channelId));
            var cs = await response.XmlContentAsTypeAsync<GasChannels>();
            GasReading outReading = cs[0].Reading;

            return outReading;
        }

        /// <summary>
        /// GETs every logical channel with adconly=0. GetChannelReadingsAsync and GetStatusAsync
        /// pick their channels out of this one reply.
        /// </summary>
        private async Task<LogicalChannels> GetAllChannelReadingsAsync()
        {
            var response = await this.client.GetAsync("logchans?adconly=0");

            return await response.XmlContentAsTypeAsync<LogicalChannels>();
        }

        /// <summary>
        /// Adds the seconds to s1970. For example, 86400 gives the day after the epoch, and 90
        /// gives the epoch plus a minute and a half.
        /// </summary>
        private static DateTime FromUnixTime(UInt64 secondsSince1970)
        {
            return s1970.AddSeconds(secondsSince1970);
        }

        /// <summary>
        /// Reads one setting with GET config/{category}/{parameter}?detail=1; for example,
        /// ("System", "Branding") gives config/System/Branding?detail=1. A setting is returned only
        /// when the reply holds exactly one; zero or several give null.
        /// </summary>
        public async Task<DeviceSetting> GetDeviceSettingAsync(string category, string parameter)
        {

            var list = new DeviceSettings();
            list.Add(new DeviceSetting() { Name = "n" });
            var serializer2 = new XmlSerializer(typeof(DeviceSettings));
            using (var sww = new StringWriter())
            {
                serializer2.Serialize(sww, list);
                var test = sww.ToString();
            }



            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("config/" + category + "/" + parameter + "?detail=1");

            DeviceSettings dsLevel1 = await response.XmlContentAsTypeAsync<DeviceSettings>();

            if (dsLevel1.Count == 1)
            {
                return dsLevel1[0];
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Without a category the request is config?detail=1; with "Chn" it is config/Chn?detail=1.
        /// The reply list is returned unfiltered, and GetChannelsAsync searches it by Category and
        /// Name.
        /// </summary>
        public async Task<DeviceSettings> GetDeviceSettingsAsync(string category = null)
        {
            var list = new DeviceSettings();
            list.Add(new DeviceSetting() { Name = "n" });
            var serializer2 = new XmlSerializer(typeof(DeviceSettings));
            using (var sww = new StringWriter())
            {
                serializer2.Serialize(sww, list);
                var test = sww.ToString();
            }

            StringBuilder queryBuilder = new StringBuilder();

            if (category != null)
            {
                queryBuilder.Append("/" + category);
            }

            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("config" + queryBuilder.ToString()+ "?detail=1");

            DeviceSettings settingResponses = await response.XmlContentAsTypeAsync<DeviceSettings>();

            return settingResponses;
        }

        /// <summary>
        /// GETs sw and returns the software component list parsed from the reply.
        /// </summary>
        public async Task<Apps> GetSoftwareComponentsAsync(CancellationToken cts)
        {
            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("sw");
            var cs = await response.XmlContentAsTypeAsync<Apps>();
            
            return cs;
        }

        /// <summary>
        /// Posts the time as XML to clock. The status code is not checked, so true means only that
        /// the request completed.
        /// </summary>
        public async Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken)
        {
            System.Net.Http.HttpResponseMessage response = await this.client.PostAsync("clock", new XmlContent<DateTime>(time), cancellationToken);
            return true;
        }

        /// <summary>
        /// GETs clock and parses the reply as an XML DateTime.
        /// </summary>
        public async Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken)
        {
            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("clock");
            var time = await response.XmlContentAsTypeAsync<DateTime>();
            return time;
        }

        /// <summary>
        /// Posts to sys/usb/{mode}, with the enum value written by name. A reply gives true only
        /// for HTTP 200 and false for any other status. Any exception, including a dropped
        /// connection, is treated as success and returns true.
        /// </summary>
        public async Task<bool> SetUSBModeAsync(USBModes mode)
        {
            try
            {
                System.Net.Http.HttpResponseMessage response = await this.client.PostAsync(string.Format("sys/usb/{0}", mode), null);
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch (Exception error)
            {
                // assume the exception is ok
            }

            return true;
        }

        /// <summary>
        /// Fetches every logical channel once, then builds one ChannelReading per requested id, in
        /// request order. A repeated id yields a repeated entry.
        /// </summary>
        public async Task<List<ChannelReading>> GetChannelReadingsAsync(List<int> channelIds, ChannelReadingTypes readingTypes,
            CancellationToken cancellationToken)
        {

            List<int> ids = channelIds;
               
            var channelResults = await this.GetAllChannelReadingsAsync();

            List<ChannelReading> returnReadings = new List<ChannelReading>();
            foreach (int id in ids)
            {
                var channelValues = new Dictionary<ChannelReadingTypes, ChannelValue>();
                ReadingStatus status = ReadingStatus.NoData;

                var channelResult = channelResults.Find((c) => { return c.LogicalChannelNo == id; });

                // For example, a device status of 2 with Filtered | UserLinear requested gives two
                // values, both marked Topped. Status 3 and any unlisted code both give NoData.
                switch (channelResult.Status)
                {
                    case 3:
                        status = ReadingStatus.NoData;
                        break;
                    case 4:
                        status = ReadingStatus.Error;
                        break;
                    case 1:
                        status = ReadingStatus.Bottomed;
                        break;
                    case 2:
                        status = ReadingStatus.Topped;
                        break;
                    case 0:
                        status = ReadingStatus.Good;
                        break;
                    default:
                        status = ReadingStatus.NoData;
                        break;
                }

                // Reading types are flags. Only the requested ones get a dictionary entry, and all
                // of them share the same status. Filtered takes the filtered value, UserLinear the
                // linear one, and Logarithmic the LinZ field.
                if ((readingTypes & ChannelReadingTypes.Filtered) == ChannelReadingTypes.Filtered)
                {
                    channelValues[ChannelReadingTypes.Filtered] = new ChannelValue()
                    {
                        Number = channelResult.Filtered,
                        Status = status
                    };
                }

                if ((readingTypes & ChannelReadingTypes.UserLinear) == ChannelReadingTypes.UserLinear)
                {
                    channelValues[ChannelReadingTypes.UserLinear] = new ChannelValue()
                    {
                        Number = channelResult.Lin,
                        Status = status
                    };
                }

                if ((readingTypes & ChannelReadingTypes.Logarithmic) == ChannelReadingTypes.Logarithmic)
                {
                    channelValues[ChannelReadingTypes.Logarithmic] = new ChannelValue()
                    {
                        Number = channelResult.LinZ,
                        Status = status
                    };
                }

                // Requesting no known flag still adds an entry for the id, with an empty Values
                // dictionary.
                returnReadings.Add(new ChannelReading() { Id = id, Values = channelValues });

            }

            return returnReadings;
        }

        /// <summary>
        /// Unknown and Error are refused before any request. On sends 1 and every other state sends
        /// 0; for example, pump off posts hw/pump/0. Only the pump and Solenoid1 are handled, and
        /// other outputs return false. The reply status is not checked, so true means the post
        /// completed.
        /// </summary>
        public async Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken)
        {
            if (newState == DigitalStates.Unknown || newState == DigitalStates.Error)
            {
                return false;
            }

            int state = (newState == DigitalStates.On) ? 1 : 0;
            switch (output)
            {
                case DigitalOutputs.Pump:
                    await client.PostAsync(string.Format("hw/pump/{0}", state), null);
                    return true;
                case DigitalOutputs.Solenoid1:
                    await client.PostAsync(string.Format("hw/solenoid/{0}", state), null);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Needs Information from a prior connect, because the updater is created with its serial
        /// number. No device request is made here, and the updater starts with status Connected.
        /// </summary>
        public Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(FirmwareUpdateConfiguration configuration, CancellationToken token)
        {
            return Task.FromResult<IFirmwareUpdate>(new G5000FirmwareUpdater(Information.SerialNumber, configuration, loggerFactory) { Status = FirmwareUpdateStatuses.Connected });
        }

        /// <summary>
        /// Maps each flag to the device's memory area names; SamplePoints covers both IDs and
        /// Comments. No recognised flag gives false. Each area is deleted with the files request
        /// (FileOp Delete) named by the area, the one delete request of the G5000 interface that
        /// the repo gives; true when every area was deleted.
        /// </summary>
        public Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token)
        {
            // The work runs through Task.Run. The token can only stop it from starting, as it is
            // not passed on to the deletes.
            return Task.Run(async () =>
            {
                // Example: Readings | EventLog gives the list readings, events, so two deletes are
                // posted.
                var list = new List<String>();

                if ((areas & MemoryAreas.All) != 0)
                {
                    list.Add("All");
                }
                if ((areas & MemoryAreas.Readings) != 0)
                {
                    list.Add("readings");
                }
                if ((areas & MemoryAreas.SamplePoints) != 0)
                {
                    list.Add("IDs");
                    list.Add("Comments");
                }
                if ((areas & MemoryAreas.EventLog) != 0)
                {
                    list.Add("events");
                }
                if ((areas & MemoryAreas.Routes) != 0)
                {
                    list.Add("Routes");
                }
                if ((areas & MemoryAreas.SiteQuestions) != 0)
                {
                    list.Add("Questions");
                }
                if ((areas & MemoryAreas.Technicians) != 0)
                {
                    list.Add("Technicians");
                }

                if (list.Count == 0) return false;

                bool results = true;
                foreach (var area in list)
                {
                    // The compound &= evaluates its right side every time, so every area is tried
                    // even after one fails. Any non-200 status makes the result false.
                    results &= await DeleteFileAsync(area) == (int)HttpStatusCode.OK;
                }
                return results;
            }, token);
        }


        public async Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token)
        {
            SamplePointOrganisation spo = new SamplePointOrganisation();

            System.Net.Http.HttpResponseMessage response = await this.client.GetAsync("ids");
            var content = response.ContentAsXml();

            return spo;
        }

        /// <summary>
        /// The method is not async, so the NotSupportedException is thrown at the call itself
        /// rather than stored in a returned task.
        /// </summary>
        public Task<byte> DebugOutputControlAsync(UInt32 flags)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The files request with FileOp Delete, as WriteFileAsync sends it before a write; the raw
        /// HTTP status is returned, as WriteFileAsync returns it.
        /// </summary>
        public async Task<int> DeleteFileAsync(string remoteFilename)
        {
            // remoteFilename is split with Path; for example, logs/a.csv gives FilePath logs and
            // FileName a.csv.
            var fileTransfer = new FileTransfer { FileOp = "Delete", FilePath = Path.GetDirectoryName(remoteFilename), FileName = Path.GetFileName(remoteFilename) };
            HttpResponseMessage response = await this.client.PostAsync("files", new XmlContent<FileTransfer>(fileTransfer));
            return (int)response.StatusCode;
        }

        /// <summary>
        /// Create mode first posts a Delete for the target and ignores its reply; other modes go
        /// straight to the write. The write body is a FileTransfer XML document assembled by hand
        /// in memory, with the file's bytes as base64 in FileContent. It is posted to files, and
        /// the HTTP status is returned as an int.
        /// </summary>
        public async Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken)
        {
            switch (fileMode)
            {
                case FileMode.Create:

                    FileTransfer fileTransfer2 = new FileTransfer();
                    fileTransfer2.FileOp = "Delete";
                    fileTransfer2.FilePath = Path.GetDirectoryName(remoteTargetFile);
                    fileTransfer2.FileName = Path.GetFileName(remoteTargetFile);

                    HttpResponseMessage response1 = await this.client.PostAsync("files", new XmlContent<FileTransfer>(fileTransfer2), cancellationToken);

                    break;
            }
            // contentStream must stay open until the post below. The using declarations dispose
            // the writers, and with them this stream, only when the method returns.
            MemoryStream contentStream = new MemoryStream();
            using StreamWriter contentWriter = new StreamWriter(contentStream);
            await contentWriter.WriteAsync("<FileTransfer>");
            await contentWriter.WriteAsync($"<FileName>{Path.GetFileName(remoteTargetFile)}</FileName>");
            await contentWriter.WriteAsync($"<FilePath>{Path.GetDirectoryName(remoteTargetFile)}</FilePath>");
            await contentWriter.WriteAsync("<FileOp>Write</FileOp>");
            await contentWriter.WriteAsync("<FileFrom></FileFrom>");
            await contentWriter.WriteAsync("<FileContent>");
            // Flushing here pushes the opening tags into the stream before the base64 bytes are
            // copied in behind them. Without it, the buffered tags would land after the content.
            contentWriter.Flush();
            using (FileStream sourceStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                // ToBase64Transform turns the file into base64 text, whose characters need no XML
                // escaping inside FileContent.
                using (var base64Stream = new CryptoStream(sourceStream, new ToBase64Transform(), CryptoStreamMode.Read))
                    await base64Stream.CopyToAsync(contentStream).ConfigureAwait(false);
            }
            contentWriter.Flush();
            using StreamWriter contentWriter2 = new StreamWriter(contentStream);
            await contentWriter2.WriteAsync("</FileContent></FileTransfer>");
            contentWriter2.Flush();
            // Rewinding lets StreamContent send the body from its start.
            contentStream.Position = 0;

            string tempFile = System.IO.Path.GetTempFileName();
            using (FileStream fileStream = new FileStream(tempFile, FileMode.Append, FileAccess.Write))
            {
                // WriteTo copies the whole buffer without moving Position, so the stream is still
                // at 0 for the post.
                contentStream.WriteTo(fileStream);
            }

            var c = new StreamContent(contentStream);
            System.Net.Http.HttpResponseMessage response = await this.client.PostAsync("files", c);

            File.Delete(tempFile);

            return (int)response.StatusCode;
        }

        /// <summary>
        /// Always lists two fixed modules, then adds one module per optional channel found in the
        /// channel list: 200, 201 (paired with 202) and 203. Each optional module sits at position
        /// 1 and cannot be swapped by the user. It takes its name, maximum and unit symbol from its
        /// channel, and reads its last user and factory calibration dates from the Chn{id}
        /// settings.
        /// </summary>
        public async Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken)
        {
            var list = new ModulesList();

            // Infrared module at position 1 with CH4 and CO2, each up to 100 %.
            var infraRed = new Module()
            {
                HardwareType = ModuleHardwareTypes.Infrared,
                Parameters = new List<ModuleParameter>(),
                Position = 1,
                Status = ModuleStatuses.Working
            };

            infraRed.Parameters.Add(new ModuleGasParameter() { Name = "CH4", Maximum = 100, UoMName = "%" });
            infraRed.Parameters.Add(new ModuleGasParameter() { Name = "CO2", Maximum = 100, UoMName = "%" });

            // Electrochemical module at position 2 with O2 up to 25 %.
            var ecm = new Module()
            {
                HardwareType = ModuleHardwareTypes.Electrochemical,
                Parameters = new List<ModuleParameter>(),
                Position = 2,
                Status = ModuleStatuses.Working
            };
            ecm.Parameters.Add(new ModuleGasParameter() { Name = "O2", Maximum = 25, UoMName = "%" });

            list.Add(infraRed);
            list.Add(ecm);

            // Uses the cached channel list when one exists, so channels added since the last
            // uncached GetChannelsAsync are not seen.
            var channels = await GetChannelsAsync(cancellationToken);

            // Adds the ExtO2 as a module if there is one fitted. 
            var extO2 = channels.Find((c) => { return c.Id == 200; });
            if (extO2 != null)
            {
                var extModule = new Module()
                {
                    CanUserSwap = false,
                    Position = 1,
                    HardwareType = ModuleHardwareTypes.Electrochemical,
                    Status = ModuleStatuses.Working,
                    Parameters = new List<ModuleParameter>
                                {
                                new ModuleGasParameter()
                                {
                                    Name = extO2.Name,
                                    Maximum = extO2.Maximum,
                                    UoMName = extO2.DisplayUoM.PrintSymbol
                                }
                                }
                };

                // A calibration date is set only when exactly one matching setting comes back; its
                // number is read as seconds since 1970.
                var lastUserCalDate = await GetDeviceSettingAsync("Chn200", "LastUserCalDate");
                if (lastUserCalDate != null)
                {
                    extModule.LastUserCalibrationDate = FromUnixTime((UInt64)lastUserCalDate.NumberValue.Value);
                }

                var lastFacCalDate = await GetDeviceSettingAsync("Chn200", "LastFactoryCalDate");
                if (lastFacCalDate != null)
                {
                    extModule.LastFactoryCalibrationDate = FromUnixTime((UInt64)lastFacCalDate.NumberValue.Value);
                }

                list.Add(extModule);
            }

            // Adds the CarbonMonoxide as a module if there is one fitted. 
            var COExt1 = channels.Find((c) => { return c.Id == 201; });
            if (COExt1 != null)
            {
                var parameters = new List<ModuleParameter>
                                {
                                new ModuleGasParameter()
                                {
                                    Name = COExt1.Name,
                                    Maximum = COExt1.Maximum,
                                    UoMName = COExt1.DisplayUoM.PrintSymbol
                                }
                                };
                // Channel 202 is taken as the second parameter of the 201 module and is expected
                // to be present whenever 201 is.
                var COExt2 = channels.Find((c) => { return c.Id == 202; });
                parameters.Add(new ModuleGasParameter()
                {
                    Name = COExt2.Name,
                    Maximum = COExt2.Maximum,
                    UoMName = COExt2.DisplayUoM.PrintSymbol
                });


                var extModule = new Module()
                {
                    CanUserSwap = false,
                    Position = 1,
                    HardwareType = ModuleHardwareTypes.Electrochemical,
                    Status = ModuleStatuses.Working,
                    Parameters = parameters
                };


                // Same calibration lookups as for channel 200, under category Chn201.
                var lastUserCalDate = await GetDeviceSettingAsync("Chn201", "LastUserCalDate");
                if (lastUserCalDate != null)
                {
                    extModule.LastUserCalibrationDate = FromUnixTime((UInt64)lastUserCalDate.NumberValue.Value);
                }

                var lastFacCalDate = await GetDeviceSettingAsync("Chn201", "LastFactoryCalDate");
                if (lastFacCalDate != null)
                {
                    extModule.LastFactoryCalibrationDate = FromUnixTime((UInt64)lastFacCalDate.NumberValue.Value);
                }

                list.Add(extModule);
            }


            // Adds the Hydrogen as a module if there is one fitted. 
            var hyR = channels.Find((c) => { return c.Id == 203; });
            if (hyR != null)
            {
                var parameters = new List<ModuleParameter>
                                {
                                new ModuleGasParameter()
                                {
                                    Name = hyR.Name,
                                    Maximum = hyR.Maximum,
                                    UoMName = hyR.DisplayUoM.PrintSymbol
                                }
                                };

                var extModule = new Module()
                {
                    CanUserSwap = false,
                    Position = 1,
                    HardwareType = ModuleHardwareTypes.Electrochemical,
                    Status = ModuleStatuses.Working,
                    Parameters = parameters
                };

                // Same calibration lookups again, under category Chn203.
                var lastUserCalDate = await GetDeviceSettingAsync("Chn203", "LastUserCalDate");
                if (lastUserCalDate != null)
                {
                    extModule.LastUserCalibrationDate = FromUnixTime((UInt64)lastUserCalDate.NumberValue.Value);
                }

                var lastFacCalDate = await GetDeviceSettingAsync("Chn203", "LastFactoryCalDate");
                if (lastFacCalDate != null)
                {
                    extModule.LastFactoryCalibrationDate = FromUnixTime((UInt64)lastFacCalDate.NumberValue.Value);
                }

                list.Add(extModule);
            }


            return list;
        }

        /// <summary>
        /// Returns fixed values without contacting the device; BluetoothInstalled and
        /// NavigationEnabled get null entries. The reading types listed are the three flags that
        /// GetChannelReadingsAsync fills.
        /// </summary>
        public Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult<InstrumentConfiguration>(new InstrumentConfiguration()
            {
                [ConfigurationId.WiFiInstalled] = new ConfigurationSetting(false, true),
                [ConfigurationId.BluetoothInstalled] = null,
                [ConfigurationId.GNSSEnabled] = new ConfigurationSetting(false, false),
                [ConfigurationId.CanDisableGNSS] = new ConfigurationSetting(false, false),
                [ConfigurationId.NavigationEnabled] = null,
                [ConfigurationId.SupportedReadingTypes] = new ConfigurationSetting(ChannelReadingTypes.Logarithmic | ChannelReadingTypes.UserLinear |
                                        ChannelReadingTypes.Filtered, true),
                [ConfigurationId.AutoPowerOffDelaysSeconds] = new ConfigurationSetting(30, true),
                [ConfigurationId.MaximumIDQuestionCount] = new ConfigurationSetting(3, true),
                [ConfigurationId.MaximumSiteQuestionCount] = new ConfigurationSetting(5, true),
                [ConfigurationId.MaximumSamplePointCount] = new ConfigurationSetting(2000, true),
                [ConfigurationId.MaximumReadingCount] = new ConfigurationSetting(4000, true),
                [ConfigurationId.CanControlPump] = new ConfigurationSetting(true, true),
                [ConfigurationId.CanControlSolenoid] = new ConfigurationSetting(false, true)

            });
        }

        /// <summary>
        /// Both reset commands post sys/reset and both power-off commands post sys/off, so the
        /// controlled, hard and purge distinctions are not passed on. Any other command throws
        /// NotSupportedException before any request is made.
        /// </summary>
        public async Task<Boolean> ControlDeviceAsync(ControlCommands output, Object data, CancellationToken cancellationToken)
        {
            String commandName;
            switch (output)
            {
                case ControlCommands.ControlledReset:
                case ControlCommands.HardReset:
                    commandName = "reset";
                    break;
                case ControlCommands.PowerOffWithoutPurge:
                case ControlCommands.PowerOffWithPurge:
                    commandName = "off";
                    break;
                default:
                    throw new NotSupportedException();
            }
            try
            {
                // True only for HTTP 200; any other status gives false.
                System.Net.Http.HttpResponseMessage response = await client.PostAsync($"sys/{commandName}", null);
                return (response.StatusCode == HttpStatusCode.OK);
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // This is OK, for some reason the server doesn't send a response.
                return true;
            }
        }

        /// <summary>
        /// Interface overload; it serves the cached list when there is one.
        /// </summary>
        public Task<List<OBLAVIK.Instruments.Communications.Channel>> GetChannelsAsync(CancellationToken cancellationToken)
        {
            return this.GetChannelsAsync(cancellationToken, true);
        }

        /// <summary>
        /// With getFromCache true and a cache present, the cached list object itself is returned,
        /// so changes a caller makes to it show up in later calls. Otherwise the method requests
        /// the logical channels and all Chn settings, builds the list and replaces the cache.
        /// </summary>
        public async Task<List<OBLAVIK.Instruments.Communications.Channel>> GetChannelsAsync(CancellationToken cancellationToken, Boolean getFromCache)
        {
            if (getFromCache && channelCache != null)
            {
                return channelCache;
            }
            System.Net.Http.HttpResponseMessage response = await client.GetAsync("logchans?adconly=0&detail=0");
            var logchans = await response.XmlContentAsTypeAsync<LogicalChannels>();

            

            List<OBLAVIK.Instruments.Communications.Channel> returnList = new List<OBLAVIK.Instruments.Communications.Channel>();

            var listOfAllChannelSetting = await GetDeviceSettingsAsync("Chn");
         

            foreach (LogicalChannel logChan in logchans)
            {
                // Logical channels without a short name are left out of the list.
                if (!String.IsNullOrEmpty(logChan.ShortName))
                {
                    // Defaults are 0 and double.MaxValue. Example: if MinReading is found for Chn5
                    // but MaxReading is missing, Find returns null and the catch ends the block,
                    // so the channel gets the MinReading value with maximum double.MaxValue. A
                    // setting that is found but has no number gives null, which GetValueOrDefault
                    // turns into 0.
                    double? minimum = 0.0;
                    double? maximum = double.MaxValue;
                    try
                    {
                        // Settings are matched by Category Chn{n} and by Name MinReading or
                        // MaxReading; for example, logical channel 12 gives Chn12.
                        string catName = String.Format("Chn{0}", logChan.LogicalChannelNo);
                        minimum = listOfAllChannelSetting.Find((c) =>
                        {
                            return c.Category == catName && c.Name == "MinReading";
                        }).NumberValue;
                        maximum = listOfAllChannelSetting.Find((c) =>
                        {
                            return c.Category == catName && c.Name == "MaxReading";
                        }).NumberValue;
                    }
                    catch (Exception e)
                    {
                    }

                    // uoms is set only by the URL constructor; the unit is looked up by the symbol
                    // the device reports for the channel.
                    var Unit = uoms.FindBySymbol(logChan.Units);
                    returnList.Add(new OBLAVIK.Instruments.Communications.Channel()
                    {
                        Id = logChan.LogicalChannelNo,
                        Minimum = minimum.GetValueOrDefault(),
                        DisplayUoM = Unit,
                        Name = logChan.ShortName,
                        Maximum = maximum.GetValueOrDefault()
                    });
                }
            }

            // The new list replaces the cache even when the call asked to bypass it.
            this.channelCache = returnList;

            return returnList;

        }
    }
}
