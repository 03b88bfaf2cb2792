// Stand-in for a Melletor instrument, a device that can't be had here. It answers the Melletor
// protocol (004's MelletorProtocolCommands) on a TCP port of 127.0.0.1 with 005's command, reply
// and property classes, and keeps its state as an instrument does: a folder standing for its file
// system, with its database /som.db (020's SoMDBContext) that SQL queries, file transfers, the
// database swap and deletes work on; its configuration parameters; its clock; and its sensor modules, each a stubs/ModuleStandIn behind MODULE_PASS_THRU that also
// gives the live readings. A reply's length is counted from the bytes written, as a record's rows
// vary in length. It can advertise itself over mDNS as the Wi-Fi discovery expects.
// Run by hand: dotnet run --project stubs/MelletorInstrument -- [port (19701)] [folder (melletor)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using OBLAVIK.Instruments.Communications.MelletorProtocol;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Instruments.Melletor.Models;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Melletor.Modules.Communications.Data;
using Semver;
using T = OBLAVIK.Instruments.Communications.MelletorProtocol.Data.MelletorDataTypes;

namespace MelletorInstrument
{
    public class MelletorInstrument : IDisposable
    {
        private class Query
        {
            public MelletorTableValue Table;
            public int Sent;
        }

        private readonly TcpListener listener;
        private readonly Dictionary<(byte Type, byte Id), MelletorPropertyValue> settings = new Dictionary<(byte, byte), MelletorPropertyValue>();
        private readonly Dictionary<int, Query> queries = new Dictionary<int, Query>();
        private readonly object exchangeLock = new object();
        private ServiceDiscovery advertiser;
        private FileStream openFile;
        private TimeSpan clockOffset;

        public string Folder { get; }
        public string SerialNumber { get; set; } = "GP00001";
        public IQModel Model { get; set; } = IQModel.GEMPRO;
        public string ProductName { get; set; } = "Melletor Pro";
        public SemVersion FirmwareVersion { get; set; } = new SemVersion(1, 2, 3);
        public Dictionary<byte, ModuleStandIn.ModuleStandIn> SensorModules { get; } = new Dictionary<byte, ModuleStandIn.ModuleStandIn>();
        /// <summary>The update process started: the manifest's CRC and the flags.</summary>
        public (uint Crc, byte Flags)? UpdateStarted { get; private set; }
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public string DatabasePath => Path.Combine(Folder, "som.db");
        public string ConnectionString => $"Data Source={DatabasePath};Pooling=False";

        /// <summary>
        /// An instrument whose file system is folder; a new som.db gets the tables of 020, the lookup
        /// rows of its units (3: %) and question types, and the instrument's one module (address 3,
        /// two channels: CH4 and CO2 in %).
        /// </summary>
        public MelletorInstrument(string folder, int port = 0)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            listener = new TcpListener(IPAddress.Loopback, port);
            using (var db = Open())
            {
                if (!File.Exists(DatabasePath))
                {
                    // The tables of 020's model. SQLite takes AUTOINCREMENT only on an INTEGER key, so
                    // a key declared INT (GasMixes) is left without it; the comments in default
                    // values would hide their closing brackets.
                    string script = Regex.Replace(db.Database.GenerateCreateScript(), @"( INT NOT NULL [^,\n]*) AUTOINCREMENT", "$1");
                    using (var connection = new SqliteConnection(ConnectionString))
                    using (var create = new SqliteCommand(Regex.Replace(script, @"\s*--[^)\n]*", ""), connection))
                    {
                        connection.Open();
                        create.ExecuteNonQuery();
                    }
                    db.Units.Add(new Units { UnitId = 3, Name = "%" });
                    foreach (var type in Enum.GetValues<OBLAVIK.Melletor.GasAnalyserManager.Data.QuestionTypes>())
                        db.QuestionTypes.Add(new OBLAVIK.Instruments.Melletor.Models.QuestionTypes { Id = (long)type + 1, Type = (long)type, Description = type.ToString() });
                    db.Modules.Add(new Modules { Id = 3, Type = (long)ModuleType.IRBenchDualPyro, NumberInChan = 2, SerialNumber = "M0001", BayNumber = 1, Present = 1 });
                    db.Channels.Add(new Channels { Id = (long)ChannelTypes.CH4, ShortName = "CH4", LongName = "Methane", Category = 1, UoM = 3 });
                    db.Channels.Add(new Channels { Id = (long)ChannelTypes.CO2, ShortName = "CO2", LongName = "Carbon dioxide", Category = 1, UoM = 3 });
                    db.ModuleChannels.Add(new ModuleChannels { Id = 1, ModuleId = 3, ChannelId = (long)ChannelTypes.CH4, SerialNumber = "M0001", PostFiltMax = 100 });
                    db.ModuleChannels.Add(new ModuleChannels { Id = 2, ModuleId = 3, ChannelId = (long)ChannelTypes.CO2, SerialNumber = "M0001", PostFiltMax = 100 });
                    db.SaveChanges();
                }
                foreach (var module in db.Modules.ToList())
                    SensorModules[(byte)module.Id] = new ModuleStandIn.ModuleStandIn(null) { Address = (byte)module.Id };
            }

            // Identity (type 0) and configuration (type 4) parameters, as the instrument leaves
            // the factory.
            void Set(ConfigurationTypes type, int id, T dataType, object value) => settings[((byte)type, (byte)id)] = new MelletorPropertyValue(dataType, value);
            var identity = ConfigurationTypes.TYPE_CFG_IDENTITY;
            Set(identity, (int)IdentitySettings.IDENTITY_BRANDINGNAME, T.LengthPrefixedString, "Melletor");
            Set(identity, (int)IdentitySettings.IDENTITY_MAXREADINGQTY, T.U16, (ushort)1000);
            Set(identity, (int)IdentitySettings.IDENTITY_MAXSAMPLEPOINTQTY, T.U16, (ushort)500);
            foreach (int id in new[] { 2, 5, 10, 11, 12, 21, 35 })
                Set(identity, id, T.Boolean, id == 11 || id == 12);
            var cfg = ConfigurationTypes.TYPE_CFG_CFG;
            Set(cfg, 1, T.U16, (ushort)600);
            Set(cfg, 13, T.U16, (ushort)30);
            Set(cfg, 20, T.Single, 50f);
            Set(cfg, 44, T.U8, (byte)0);
            Set(cfg, 49, T.U8, (byte)1);
            Set(cfg, 50, T.U8, (byte)0);
            Set(cfg, 45, T.U8, (byte)0);
            foreach (int id in new[] { 5, 14, 23, 43, 51 })
                Set(cfg, id, T.Boolean, id == 5 || id == 14 || id == 51);
        }

        public static void Main(string[] args)
        {
            using var instrument = new MelletorInstrument(args.Length > 1 ? args[1] : "melletor", args.Length > 0 ? int.Parse(args[0]) : 19701);
            instrument.Start();
            instrument.Advertise();
            Console.WriteLine($"{instrument.ProductName} {instrument.SerialNumber} on 127.0.0.1:{instrument.Port}, som.db in {instrument.Folder}");
            Thread.Sleep(Timeout.Infinite);
        }

        public SoMDBContext Open()
        {
            return new SoMDBContext(new DbContextOptionsBuilder<SoMDBContext>().UseSqlite(ConnectionString).Options);
        }

        /// <summary>Takes connections until disposed, each served on its own.</summary>
        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        /// <summary>Advertises the instrument on this machine as the Wi-Fi discovery looks for it.</summary>
        public void Advertise()
        {
            // Only the loopback address is advertised, so this stub can be discovered only from
            // the same machine. An instrument on a network is reached at its own address.
            var profile = new ServiceProfile("IQ-" + SerialNumber, "_oblavik-iq._tcp", (ushort)Port, new[] { IPAddress.Loopback });
            profile.AddProperty("dev_sn", SerialNumber);
            profile.AddProperty("product_name", ProductName);
            advertiser = new ServiceDiscovery();
            advertiser.Advertise(profile);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        // A command: id, length (LE16), then the property count and properties.
                        var command = new MelletorCommand(reader.ReadByte());
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(reader.ReadUInt16())));
                        for (int count = body.BaseStream.Length > 0 ? body.ReadByte() : 0; count > 0; count--)
                            command.Properties.Add(MelletorPropertyValue.Create(body));
                        MelletorReply reply;
                        lock (exchangeLock)
                        {
                            try
                            {
                                reply = Answer(command);
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine($"Command 0x{command.CommandId:x2}: {ex.Message}");
                                reply = new MelletorReply(command.CommandId, MelletorReplyStatues.COMMAND_INTERNAL_ERROR);
                            }
                        }
                        var data = new MemoryStream();
                        var writer = new BinaryWriter(data);
                        writer.Write(new byte[] { reply.CommandId, reply.Status, 0, 0, (byte)reply.Properties.Count });
                        foreach (var p in reply.Properties)
                            p.Write(writer);
                        byte[] bytes = data.ToArray();
                        bytes[2] = (byte)(bytes.Length - 4);
                        bytes[3] = (byte)((bytes.Length - 4) >> 8);
                        stream.Write(bytes);
                    }
                }
                catch (Exception ex) when (ex is EndOfStreamException || ex is IOException)
                {
                    // The client went away.
                }
            }
        }

        private static MelletorReply Reply(MelletorCommand command, byte status, params MelletorPropertyValue[] properties)
        {
            return new MelletorReply(command.CommandId, status) { Properties = properties.ToList() };
        }

        private static MelletorReply Reply(MelletorCommand command, params MelletorPropertyValue[] properties)
        {
            return Reply(command, MelletorReplyStatues.COMMAND_OK, properties);
        }

        private static MelletorPropertyValue V(T type, object value) => new MelletorPropertyValue(type, value);

        private MelletorReply Answer(MelletorCommand command)
        {
            byte id = command.CommandId;
            object Arg(int i) => command.Properties[i].Value;
            if (id == MelletorCommandIds.GET_BASE_CONFIGURATION)
                return Reply(command, new MelletorBaseConfiguration
                {
                    ModelCode = (ushort)Model, ProductName = ProductName, SoMDataVersion = FirmwareVersion, SoMUIVersion = FirmwareVersion,
                    ReleaseVersion = FirmwareVersion, SerialNumber = SerialNumber, IsBluetoothFitted = true, IsWiFiFitted = true
                }.ToPropertyList().ToArray());
            if (id == MelletorCommandIds.GET_STATUS)
                return StatusReply(command);
            if (id == MelletorCommandIds.GET_CONFIGURATION_PARAMETER)
                return settings.TryGetValue(((byte)Arg(0), (byte)Arg(1)), out var value)
                    ? Reply(command, value) : Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
            if (id == MelletorCommandIds.SET_CONFIGURATION_PARAMETER)
            {
                if (!settings.ContainsKey(((byte)Arg(0), (byte)Arg(1))))
                    return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
                settings[((byte)Arg(0), (byte)Arg(1))] = command.Properties[3];
                return Reply(command);
            }
            if (id == MelletorCommandIds.GET_TIME)
            {
                var now = DateTime.Now + clockOffset;
                // The clock is the host clock shifted by the offset that SET_TIME stores in
                // memory, so a set time is lost when this stub stops. The first date and the
                // trailing fields are fixed null or zero values, not kept state.
                return Reply(command, V(T.U8, (byte)0), V(T.DateTime, null), V(T.DateTime, now), V(T.DateTime, now),
                    settings[(4, 44)], settings[(4, 45)], V(T.U8, (byte)0), V(T.U8, (byte)0), V(T.U8, (bool)settings[(4, 43)].Value ? (byte)1 : (byte)0));
            }
            if (id == MelletorCommandIds.SET_TIME)
            {
                var flags = (MelletorSetTimeDate)(byte)Arg(0);
                if (Arg(1) is DateTime time && (flags & MelletorSetTimeDate.SetTimeAndDate) != 0)
                    clockOffset = time - DateTime.Now;
                if ((flags & MelletorSetTimeDate.SetTimeAndDate) == 0)
                    return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
                return Reply(command);
            }
            if (id == MelletorCommandIds.GET_CHANNELS)
                return ChannelsReply(command);
            if (id == MelletorCommandIds.GET_LIVE_READINGS)
                return LiveReadings(command, (MelletorReadingTypes)(byte)Arg(0), (ushort[])Arg(1));
            if (id == MelletorCommandIds.READ_CURRENT_MODULES)
                return ReadModules(command);
            if (id == MelletorCommandIds.MODULE_PASS_THRU)
            {
                if (!SensorModules.TryGetValue((byte)Arg(0), out var module))
                    return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
                var raw = (byte[])Arg(1);
                return Reply(command, V(T.Array, module.Answer((CommandCode)raw[0], raw.Skip(3).ToArray())));
            }
            // The pump, solenoid and outputs switch; no reply of the protocol reads them back.
            if (id == MelletorCommandIds.PUMP_ON || id == MelletorCommandIds.PUMP_OFF || id == MelletorCommandIds.SOLENOID_OPEN
                || id == MelletorCommandIds.SOLENOID_CLOSE || id == MelletorCommandIds.CONTROL_DIGITAL_OUTPUT)
                return Reply(command);
            // This only checks that the requested control is a defined value and then replies.
            // Nothing on the stub changes, whatever control is asked for.
            if (id == MelletorCommandIds.CONTROL_DEVICE)
                return Reply(command, Enum.IsDefined((MelletorDeviceControls)(byte)Arg(0)) ? MelletorReplyStatues.COMMAND_OK : MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
            if (id == MelletorCommandIds.EXECUTE_SQL)
                return ExecuteSql(command, (SQLFlags)(ushort)Arg(0), (string)Arg(2));
            if (id == MelletorCommandIds.EXECUTE_SQL_GET_NEXT_RECORD)
                return NextRecords(command, (int)Arg(2));
            if (id == MelletorCommandIds.DELETE_DATA)
                return DeleteData(command, (StorageAreas)(ushort)Arg(0), command.Properties.Count > 1 ? (uint)Arg(1) : 0);
            if (id == MelletorCommandIds.PREPARE_READING_DOWNLOAD)
                return Reply(command, new[] { "select count(*) from ReadingMaster", "select count(*) from ReadingMaster where IsDownloaded <> 1",
                    "select count(*) from SamplePoints", "select count(*) from TopLevelGroup" }.Select(sql => V(T.U32, (uint)Scalar(sql))).ToArray());
            if (id == MelletorCommandIds.OPEN_FILE)
                return OpenFile(command, (string)Arg(0), (FileOpenModes)(byte)Arg(1));
            if (id == MelletorCommandIds.READ_FILE)
            {
                if (openFile == null || !openFile.CanRead)
                    return Reply(command, MelletorReplyStatues.COMMAND_NOT_VALID);
                var block = new byte[(ushort)Arg(0)];
                return Reply(command, V(T.Array, block.Take(openFile.Read(block, 0, block.Length)).ToArray()));
            }
            if (id == MelletorCommandIds.WRITE_FILE)
            {
                if (openFile == null || !openFile.CanWrite)
                    return Reply(command, MelletorReplyStatues.COMMAND_NOT_VALID);
                openFile.Write((byte[])Arg(0));
                return Reply(command);
            }
            if (id == MelletorCommandIds.CLOSE_FILE)
            {
                openFile?.Dispose();
                openFile = null;
                return Reply(command);
            }
            if (id == MelletorCommandIds.DELETE_FILE)
            {
                if (!File.Exists(Local((string)Arg(0))))
                    return Reply(command, MelletorReplyStatues.COMMAND_NO_DATA_AVAILABLE);
                File.Delete(Local((string)Arg(0)));
                return Reply(command);
            }
            if (id == MelletorCommandIds.GET_VERSION_INFO)
                return Reply(command, V(T.LengthPrefixedString, "SoM"), V(T.LengthPrefixedString, FirmwareVersion.ToString()));
            if (id == MelletorCommandIds.START_UPDATE_PROCESS)
                return StartUpdate(command, (uint)Arg(0), (byte)Arg(1));
            if (id == MelletorCommandIds.HOT_SWAP_FILE)
                return Reply(command, HotSwap(Local((string)Arg(0)), Local((string)Arg(1)), Local((string)Arg(2))));
            return Reply(command, MelletorReplyStatues.COMMAND_NOT_IMPLEMENTED);
        }

        private static string DeclaredType(SqliteConnection connection, string table, string column)
        {
            using var query = new SqliteCommand("select type from pragma_table_info($table) where name = $column", connection);
            query.Parameters.AddWithValue("$table", table);
            query.Parameters.AddWithValue("$column", column);
            return query.ExecuteScalar() as string;
        }

        private MelletorReply StatusReply(MelletorCommand command)
        {
            uint readings = (uint)Scalar("select count(*) from ReadingMaster");
            ushort maximum = (ushort)settings[(0, (byte)IdentitySettings.IDENTITY_MAXREADINGQTY)].Value;
            long? latest = Scalar("select max(TimeStamp_Low32) from ReadingMaster") as long?;
            // The status byte, language, GPS, Wi-Fi and signal fields are fixed in this stub, not
            // read from hardware. Only the counts, the memory percentage and the last reading time
            // come from som.db. For example, 250 readings against the maximum of 1000 give 250 *
            // 100 / 1000 = 25 percent.
            return Reply(command, V(T.U8, (byte)(0x80 | 100)), V(T.LengthPrefixedString, "en-GB"), V(T.U8, (byte)Math.Min(100, readings * 100 / maximum)),
                V(T.Date, null), V(T.Date, null), V(T.U16, (ushort)readings), V(T.U16, (ushort)(uint)Scalar("select count(*) from SamplePoints")),
                V(T.DateTime, latest.HasValue ? DateTime.UnixEpoch.AddSeconds(latest.Value) : null), V(T.U8, (byte)GpsMode.GNSSSTATE_NOT_INSTALLED),
                V(T.U8, (byte)1), V(T.U8, (byte)WifiMode.WIFI_CONNECTED), V(T.Single, 4.0f), V(T.U8, (byte)0), V(T.LengthPrefixedString, "B" + SerialNumber));
        }

        /// <summary>The input channels of the modules, in the order of ModuleChannels.</summary>
        private List<(ushort Code, byte Module, byte Index, byte UoM, byte Category, float Maximum)> ChannelList()
        {
            using var db = Open();
            return db.ModuleChannels.OrderBy(mc => mc.Id).ToList()
                .Select(mc => (mc, c: db.Channels.Find(mc.ChannelId)))
                .Select(x => ((ushort)x.mc.ChannelId, (byte)x.mc.ModuleId, (byte)db.ModuleChannels.Count(o => o.ModuleId == x.mc.ModuleId && o.Id < x.mc.Id),
                    (byte)(x.c?.UoM ?? 0), (byte)(x.c?.Category ?? 0), (float)x.mc.PostFiltMax)).ToList();
        }

        private MelletorReply ChannelsReply(MelletorCommand command)
        {
            var rows = ChannelList().Select((c, i) => new List<MelletorPropertyValue>
            {
                V(T.U8, MelletorChannel.DirectionIn), V(T.U16, c.Code), V(T.U8, (byte)i), V(T.U8, c.Module), V(T.U8, c.Index), V(T.U8, c.UoM),
                V(T.U8, c.UoM), V(T.U8, (byte)2), V(T.U8, c.Category), V(T.Single, -0.01f * c.Maximum), V(T.Single, 0f), V(T.Single, c.Maximum), V(T.Single, 1.01f * c.Maximum)
            }).ToList();
            return rows.Count == 0 ? Reply(command) : Reply(command, new MelletorMultiplePropertyArray { Rows = rows });
        }

        /// <summary>
        /// Each channel asks its module for the linearised value, the filtered ADC value and the
        /// minimum and maximum; the linear and filtered types all give the linearised value.
        /// </summary>
        private MelletorReply LiveReadings(MelletorCommand command, MelletorReadingTypes types, ushort[] codes)
        {
            var rows = new List<List<MelletorPropertyValue>>();
            foreach (var channel in ChannelList().Where(c => codes.Length == 0 || codes.Contains(c.Code)))
            {
                if (!SensorModules.TryGetValue(channel.Module, out var module))
                    continue;
                var answer = module.Answer(CommandCode.GetReading, new[] { channel.Index, (byte)(ReadingType.LinU | ReadingType.FilteredADC | ReadingType.Min | ReadingType.Max) });
                float Value(int i) => BitConverter.ToSingle(answer, 3 + 4 * i);
                var row = new List<MelletorPropertyValue> { V(T.U16, channel.Code), V(T.U8, (byte)(answer[2] << 1)), V(T.U8, (byte)0), V(T.U8, (byte)0) };
                foreach (MelletorReadingTypes type in Enum.GetValues<MelletorReadingTypes>().Where(t => (types & t) != 0))
                    row.Add(V(T.Single, type == MelletorReadingTypes.Raw ? Value(1) : type == MelletorReadingTypes.Minimum ? Value(2) : type == MelletorReadingTypes.Maximum ? Value(3) : Value(0)));
                rows.Add(row);
            }
            return rows.Count == 0 ? Reply(command) : Reply(command, new MelletorMultiplePropertyArray { Rows = rows });
        }

        private MelletorReply ReadModules(MelletorCommand command)
        {
            using var db = Open();
            var rows = db.Modules.Where(m => m.Present != 0).OrderBy(m => m.Id).ToList().Select(m => new MelletorModule
            {
                Index = (byte)m.Id, Position = (byte)m.BayNumber, Address = (byte)m.Id, ModuleType = (byte)m.Type, SerialNumber = m.SerialNumber,
                FirmwareVersion = new Version(1, 0, 0), BootloaderFirmwareVersion = new Version(1, 0), QtyInChannels = (byte)m.NumberInChan, QtyOutChannels = (byte)m.NumberOuChan
            }.ToPropertyList()).ToList();
            return rows.Count == 0 ? Reply(command) : Reply(command, new MelletorMultiplePropertyArray { Rows = rows });
        }

        private object Scalar(string sql)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var sqlCommand = new SqliteCommand(sql, connection);
            var value = sqlCommand.ExecuteScalar();
            return value is long n && sql.StartsWith("select count", StringComparison.OrdinalIgnoreCase) ? (object)(uint)n : value == DBNull.Value ? null : value;
        }

        /// <summary>
        /// A statement (Run with Close) is run at once. A query (Run without Close) replies with a
        /// Record: a record number column (004 reads a query's columns from 1), then the columns of
        /// the query, typed from their declared SQLite types (uint(n), int(n), real, text, wtext),
        /// every one nullable; the rows that do not fit come with EXECUTE_SQL_GET_NEXT_RECORD. Close
        /// alone ends the open queries.
        /// </summary>
        private MelletorReply ExecuteSql(MelletorCommand command, SQLFlags flags, string sql)
        {
            if ((flags & SQLFlags.Run) == 0)
            {
                queries.Clear();
                return Reply(command);
            }
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var sqlCommand = new SqliteCommand(sql, connection);
            if ((flags & SQLFlags.Close) != 0)
            {
                sqlCommand.ExecuteNonQuery();
                return Reply(command);
            }
            using var reader = sqlCommand.ExecuteReader();
            // A table column has the type its table declares; an expression the type of its first value.
            var declared = reader.GetSchemaTable().Rows.Cast<System.Data.DataRow>().Select(c => c["BaseTableName"] is string table && table != ""
                ? DeclaredType(connection, table, (string)c["BaseColumnName"]) : null).ToArray();
            var values = new List<object[]>();
            while (reader.Read())
            {
                values.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : reader.GetValue(i)).ToArray());
                for (int i = 0; i < declared.Length; i++)
                    declared[i] ??= reader.IsDBNull(i) ? null : reader.GetDataTypeName(i);
            }
            var table = new MelletorTableValue { Properties = new List<MelletorPropertyType> { new MelletorPropertyType(T.U32, "RecordNumber") } };
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var type = ColumnType(declared[i] ?? "");
                table.Properties.Add(new MelletorPropertyType(type | T.Nullable, reader.GetName(i), Math.Max(0, MelletorDataTypeInfo.SizeList[type | T.Nullable])));
            }
            foreach (var row in values)
                table.Rows.Add(new object[] { (uint)(table.Rows.Count + 1) }.Concat(row.Select((v, i) => v == null ? null : Convert(v, table.Properties[i + 1].DataType & ~T.Nullable))).ToList());
            // The record size is that of the longest row, so that a reply stays within a packet.
            table.RecordSize = (ushort)Math.Max(1, table.Rows.Select(r => r.Select((v, i) => MelletorPropertyValue.Write(new BinaryWriter(Stream.Null), table.Properties[i].DataType, v)).Sum()).DefaultIfEmpty(1).Max());
            table.TotalRecordsExpected = (uint)table.Rows.Count;
            var query = new Query { Table = table };
            queries[table.QueryIdentifier] = query;
            var reply = Reply(command, V(T.Record, table));
            table.Write(new BinaryWriter(Stream.Null));
            query.Sent = Math.Min(table.Rows.Count, table.MaximumRecordsPerRequest);
            return reply;
        }

        private MelletorReply NextRecords(MelletorCommand command, int queryIdentifier)
        {
            if (!queries.TryGetValue(queryIdentifier, out var query))
                return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
            if (query.Sent >= query.Table.Rows.Count)
                return Reply(command, MelletorReplyStatues.COMMAND_END_OF_RECORDS);
            var rows = new MelletorTableDataRows
            {
                Properties = query.Table.Properties, RecordSize = query.Table.RecordSize, MaximumRecordsPerRequest = query.Table.MaximumRecordsPerRequest,
                Rows = query.Table.Rows.Skip(query.Sent).Take(query.Table.MaximumRecordsPerRequest).ToList()
            };
            query.Sent += rows.Rows.Count;
            return Reply(command, V(T.RecordData, rows));
        }

        private static T ColumnType(string declared)
        {
            string type = declared.Replace(" ", "").ToLowerInvariant();
            string size = type.Contains('(') ? type.Substring(type.IndexOf('(') + 1).TrimEnd(')') : "";
            if (type.StartsWith("uint"))
                return size == "1" ? T.U8 : size == "2" ? T.U16 : T.U32;
            if (type.StartsWith("int") && type != "integer")
                return size == "1" ? T.S8 : size == "2" ? T.S16 : T.S32;
            if (type == "integer" || type == "")
                return T.U32;
            if (type.StartsWith("real") || type.StartsWith("double") || type.StartsWith("float"))
                return T.Double;
            return T.LengthPrefixedWideString;
        }

        private static object Convert(object value, T type)
        {
            switch (type)
            {
                case T.U8: return System.Convert.ToByte(value);
                case T.S8: return System.Convert.ToSByte(value);
                case T.U16: return System.Convert.ToUInt16(value);
                case T.S16: return System.Convert.ToInt16(value);
                case T.U32: return System.Convert.ToUInt32(value);
                case T.S32: return System.Convert.ToInt32(value);
                case T.Double: return System.Convert.ToDouble(value);
                default: return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>id 0 deletes the whole area; else the reading or sample point with that id.</summary>
        private MelletorReply DeleteData(MelletorCommand command, StorageAreas areas, uint id)
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            void Run(string sql)
            {
                using var sqlCommand = new SqliteCommand(sql, connection, transaction);
                sqlCommand.Parameters.AddWithValue("$id", (long)id);
                sqlCommand.ExecuteNonQuery();
            }
            string one = id == 0 ? "" : " where ReadingMasterID = $id";
            if (areas == StorageAreas.All || (areas & StorageAreas.Readings) != 0)
            {
                Run("delete from ReadingDetails" + one);
                Run("delete from ReadingModules" + one);
                Run("delete from ReadingMaster" + (id == 0 ? "" : " where ID = $id"));
            }
            if (areas == StorageAreas.All || (areas & StorageAreas.SamplePoints) != 0)
            {
                Run("delete from RouteItems" + (id == 0 ? "" : " where SamplePointID in (select ID from SamplePoints where SamplePointID = $id)"));
                Run("delete from SamplePointsUsage" + (id == 0 ? "" : " where ID in (select ID from SamplePoints where SamplePointID = $id)"));
                Run("delete from SamplePoints" + (id == 0 ? "" : " where SamplePointID = $id"));
            }
            transaction.Commit();
            return Reply(command);
        }

        /// <summary>A path of the instrument (either slash) inside its folder.</summary>
        private string Local(string path)
        {
            return Path.Combine(Folder, path.Replace('\\', '/').TrimStart('/'));
        }

        private MelletorReply OpenFile(MelletorCommand command, string path, FileOpenModes mode)
        {
            openFile?.Dispose();
            openFile = null;
            string local = Local(path);
            if ((mode & FileOpenModes.WRITE) == 0)
            {
                if (!File.Exists(local))
                    return Reply(command, MelletorReplyStatues.COMMAND_NO_DATA_AVAILABLE);
                openFile = File.OpenRead(local);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                var fileMode = (mode & FileOpenModes.OPEN_APPEND) == FileOpenModes.OPEN_APPEND ? FileMode.Append
                    : (mode & FileOpenModes.OPEN_ALWAYS) != 0 ? FileMode.OpenOrCreate
                    : (mode & FileOpenModes.CREATE_ALWAYS) != 0 ? FileMode.Create
                    : (mode & FileOpenModes.CREATE_NEW) != 0 ? FileMode.CreateNew : FileMode.Open;
                if (fileMode == FileMode.Open && !File.Exists(local) || fileMode == FileMode.CreateNew && File.Exists(local))
                    return Reply(command, MelletorReplyStatues.COMMAND_ACCESS_DENIED);
                openFile = new FileStream(local, fileMode, FileAccess.Write);
            }
            return Reply(command, V(T.U32, (uint)openFile.Length));
        }

        /// <summary>
        /// Puts source in place of target, keeping target under backup: 6 when there is no source,
        /// 3 when the target can't be backed up, as 004's HotSwapDb reads them.
        /// </summary>
        private byte HotSwap(string source, string target, string backup)
        {
            if (!File.Exists(source))
                return 6;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                if (File.Exists(target))
                    File.Move(target, backup, true);
            }
            catch (IOException)
            {
                return 3;
            }
            File.Move(source, target);
            return 0;
        }

        /// <summary>
        /// The update starts when /update/manifest.txt has the CRC given and names an update
        /// package (FILE,name,crc,version) that is there with its CRC; the instrument then runs
        /// the release the manifest names.
        /// </summary>
        private MelletorReply StartUpdate(MelletorCommand command, uint crc, byte flags)
        {
            string manifest = Local("/update/manifest.txt");
            if (!File.Exists(manifest) || Crc(File.ReadAllBytes(manifest)) != crc)
                return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
            var fields = File.ReadAllText(manifest).Split(',');
            string package = fields.Length < 4 ? null : Local("/update/" + fields[1]);
            if (package == null || !File.Exists(package) || Crc(File.ReadAllBytes(package)).ToString() != fields[2])
                return Reply(command, MelletorReplyStatues.COMMAND_INVALID_ARGUMENT);
            // Nothing is installed and nothing restarts. The stub only records the CRC and flags
            // and reports the manifest's version from then on.
            UpdateStarted = (crc, flags);
            FirmwareVersion = SemVersion.Parse(fields[3], SemVersionStyles.Any);
            return Reply(command);
        }

        /// <summary>The instrument's file CRC: CCITT (0x1021) from 0xffff, its value not cut to 16 bits.</summary>
        private static uint Crc(byte[] data)
        {
            uint crc = 0xffff;
            foreach (byte b in data)
            {
                uint entry = (uint)(((crc >> 8) & 0xff) ^ b) << 8;
                for (int bit = 0; bit < 8; bit++)
                    entry = (entry & 0x8000) != 0 ? ((entry << 1) ^ 0x1021) & 0xffff : (entry << 1) & 0xffff;
                crc = (crc << 8) ^ entry;
            }
            return crc;
        }

        public void Dispose()
        {
            advertiser?.Dispose();
            listener.Stop();
            openFile?.Dispose();
        }
    }
}
