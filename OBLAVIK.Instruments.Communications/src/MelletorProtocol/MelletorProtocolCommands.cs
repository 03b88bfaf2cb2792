/*
 * Wraps a MelletorProtocol in typed calls. Each public method packs its arguments as typed
 * property values, hands them to ExchangeAsync, and turns the reply's status byte or properties
 * into a result. ExchangeAsync holds a one-slot semaphore from send to receive, so concurrent
 * callers wait their turn. On I/O, timeout, socket or disposed-object errors it raises CommsError
 * and then rethrows. Multi-step transfers need their calls in a fixed order: ExecuteSQLQuery, then
 * GetNextSQLRecord until it returns null; PrepareWriteTableDataAsync, then
 * WriteAdditionalTableRowsAsync with the returned status object; and OpenFileAsync, then block
 * reads or writes, then CloseFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.Data;
using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
using OBLAVIK.Melletor.GasAnalyserManager.Data;
using Semver;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// The Melletor command layer: each method sends one command (ids in MelletorCommandIds) over
    /// the protocol stream and reads its reply. Commands are sent one at a time, so a reply always
    /// belongs to the command before it. A broken connection raises CommsError. The request and
    /// reply layouts of the commands are chosen: the repo does not give them.
    /// </summary>
    public class MelletorProtocolCommands
    {
        /// <summary>
        /// The protocol is supplied by the constructor and is shared with it; this class never
        /// disposes it.
        /// </summary>
        private readonly MelletorProtocol protocol;
        /// <summary>
        /// This semaphore allows one holder at a time, so a send and its receive are never split by
        /// another caller's exchange.
        /// </summary>
        private readonly SemaphoreSlim exchangeLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Handlers run synchronously inside the catch block, before the exception reaches the
        /// awaiting caller.
        /// </summary>
        public event EventHandler<MelletorCommsError> CommsError;

        public MelletorProtocolCommands(MelletorProtocol protocol)
        {
            this.protocol = protocol;
        }

        /// <summary>
        /// Sends a command with the given property values and returns the reply.
        /// </summary>
        private async Task<MelletorReply> ExchangeAsync(byte commandId, IEnumerable<MelletorPropertyValue> properties = null, int? queryIdentifier = null)
        {
            // Properties are appended in the order they are given. Each caller lists them in the
            // order the command expects.
            var command = new MelletorCommand(commandId);
            if (properties != null)
            {
                foreach (var p in properties)
                    command.Properties.Add(p);
            }

            // The command is built before the lock is taken, so only the stream exchange is
            // serialised.
            await exchangeLock.WaitAsync();
            try
            {
                await protocol.SendAsync(command);
                // When a query identifier is given, the receive call gets it as well; in this
                // class only GetNextSQLRecord passes one.
                return queryIdentifier.HasValue ? await protocol.ReceiveAsync(queryIdentifier.Value) : await protocol.ReceiveAsync();
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is SocketException || ex is ObjectDisposedException)
            {
                CommsError?.Invoke(this, new MelletorCommsError(ex.Message));
                throw;
            }
            finally
            {
                // Releasing the lock in finally means a failed exchange does not block every later
                // command.
                exchangeLock.Release();
            }
        }

        private static MelletorPropertyValue Value(MelletorDataTypes type, object value)
        {
            return new MelletorPropertyValue(type, value);
        }

        public async Task<MelletorBaseConfiguration> GetBaseConfigurationAsync(CancellationToken token)
        {
            // The reply status is not checked here; the properties are parsed whatever the status.
            var reply = await ExchangeAsync(MelletorCommandIds.GET_BASE_CONFIGURATION);
            return new MelletorBaseConfiguration(reply.Properties);
        }

        /// <summary>
        /// Null when the instrument does not give its status (for example in register mode).
        /// </summary>
        public async Task<MelletorStatus> GetStatusAsync(CancellationToken token)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_STATUS);
            // A status other than COMMAND_OK yields null rather than an exception.
            return reply.Status == MelletorReplyStatues.COMMAND_OK ? new MelletorStatus(reply.Properties) : null;
        }

        public async Task<object> GetConfigurationParameterAsync(ConfigurationTypes type, byte id, byte subId = 0)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_CONFIGURATION_PARAMETER, new[]
            {
                Value(MelletorDataTypes.U8, (byte)type), Value(MelletorDataTypes.U8, id), Value(MelletorDataTypes.U8, subId)
            });
            // Null covers two cases: a failed status and an OK reply that has no properties.
            return reply.Status == MelletorReplyStatues.COMMAND_OK && reply.Properties.Count > 0 ? reply.Properties[0].Value : null;
        }

        /// <summary>
        /// Without a data type the value is sent as the Melletor type of its .NET type.
        /// </summary>
        public async Task<byte> SetConfigurationParameterAsync(byte type, byte id, byte subId, object value, MelletorDataTypes? dataType = null)
        {
            // A MelletorCommand is built here only to use its Add helpers for typing the values.
            // Only its Properties list is sent, and ExchangeAsync copies it into a fresh command.
            var command = new MelletorCommand(MelletorCommandIds.SET_CONFIGURATION_PARAMETER);
            command.Add(type);
            command.Add(id);
            command.Add(subId);
            if (dataType.HasValue)
                command.Properties.Add(Value(dataType.Value, value));
            else
                command.Add(value);
            var reply = await ExchangeAsync(command.CommandId, command.Properties);
            // The raw status byte is returned, and callers compare it with COMMAND_OK themselves.
            return reply.Status;
        }

        /// <summary>
        /// Each channel comes as one single-row Multiple value: direction, channel code, then the
        /// channel record that MelletorInputChannel or MelletorOutputChannel reads. A count of 0
        /// asks for every channel from the first index on.
        /// </summary>
        public async Task<List<MelletorChannel>> GetChannelsAsync(byte firstIndex, byte count, bool detailed, CancellationToken token)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_CHANNELS, new[]
            {
                Value(MelletorDataTypes.U8, firstIndex), Value(MelletorDataTypes.U8, count), Value(MelletorDataTypes.Boolean, detailed)
            });
            var result = new List<MelletorChannel>();
            // Only Multiple-array properties are read, and any other property in the reply is
            // ignored.
            foreach (var property in reply.Properties.Select(p => p.Value).OfType<MelletorMultiplePropertyArray>())
            {
                foreach (var row in property.Rows)
                {
                    // Skipping two values drops the direction and the channel code, so the channel
                    // constructors see the record starting at its own fields.
                    var record = row.Skip(2).ToList();
                    // Any direction other than DirectionOut is built as an input channel. The cast
                    // is an unboxing, so row[0] must hold a boxed byte, or InvalidCastException is
                    // thrown.
                    MelletorChannel channel = (byte)row[0].Value == MelletorChannel.DirectionOut
                        ? (MelletorChannel)new MelletorOutputChannel(record)
                        : new MelletorInputChannel(record);
                    // row[1] must likewise hold a boxed ushort for this unboxing to succeed.
                    channel.ChannelType = (ushort)row[1].Value;
                    result.Add(channel);
                }
            }
            return result;
        }

        /// <summary>
        /// Live readings of the given channels (none: every channel). The reply is one Multiple
        /// value with a row per channel: channel code, status, secondary status, mode, then one
        /// value per reading type asked for.
        /// </summary>
        public async Task<List<MelletorReading>> GetChannelReadingsAsync(ushort[] channels, ChannelReadingTypes readingTypes, CancellationToken token)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_LIVE_READINGS, new[]
            {
                Value(MelletorDataTypes.U8, (byte)readingTypes), Value(MelletorDataTypes.U16 | MelletorDataTypes.Array, channels)
            });
            var result = new List<MelletorReading>();
            foreach (var property in reply.Properties.Select(p => p.Value).OfType<MelletorMultiplePropertyArray>())
            {
                foreach (var row in property.Rows)
                    result.Add(new MelletorReading((ushort)row[0].Value, (MelletorReadingTypes)(int)readingTypes, row.Skip(1).ToList()));
            }
            return result;
        }

        /// <summary>
        /// The same readings, one MelletorChannelReading per channel carrying the values of every
        /// reading type asked for.
        /// </summary>
        public async Task<List<MelletorChannelReading>> GetChannelsReadingsListAsync(byte readingTypes, List<int> channels, CancellationToken token)
        {
            // Channel codes are narrowed to ushort and wrap in an unchecked context; for example,
            // 65537 becomes 1.
            var readings = await GetChannelReadingsAsync(channels.Select(c => (ushort)c).ToArray(), (ChannelReadingTypes)readingTypes, token);
            // Every reading is built with the same flag set, so each one holds a value for each
            // requested type.
            return readings.Select(r => new MelletorChannelReading(r, (ChannelReadingTypes)readingTypes)).ToList();
        }

        public async Task<List<MelletorModule>> GetModulesAsync()
        {
            var reply = await ExchangeAsync(MelletorCommandIds.READ_CURRENT_MODULES);
            var result = new List<MelletorModule>();
            foreach (var property in reply.Properties.Select(p => p.Value).OfType<MelletorMultiplePropertyArray>())
            {
                foreach (var row in property.Rows)
                    result.Add(new MelletorModule(row));
            }
            return result;
        }

        public async Task<CurrentMelletorTime> GetTimeAsync(CancellationToken token)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_TIME);
            return new CurrentMelletorTime(reply.Properties);
        }

        /// <summary>
        /// flags says which of the values the instrument takes; a value not given is sent as 0.
        /// </summary>
        public async Task<byte> SetTimeAsync(MelletorSetTimeDate flags, DateTime? time, byte? timeZoneId, byte? dst, byte? dateFormat, byte? twelveHourClock, byte? setFromGnss, CancellationToken token)
        {
            // The properties go in this order: flags, time, zone, DST, date format, 12-hour clock,
            // GNSS. time is passed as given and may be null, while each byte option falls back to
            // 0 through ??.
            var reply = await ExchangeAsync(MelletorCommandIds.SET_TIME, new[]
            {
                Value(MelletorDataTypes.U8, (byte)flags), Value(MelletorDataTypes.DateTime, time),
                Value(MelletorDataTypes.U8, timeZoneId ?? 0), Value(MelletorDataTypes.U8, dst ?? 0),
                Value(MelletorDataTypes.U8, dateFormat ?? 0), Value(MelletorDataTypes.U8, twelveHourClock ?? 0),
                Value(MelletorDataTypes.U8, setFromGnss ?? 0)
            });
            return reply.Status;
        }

        public async Task<byte> ControlDigitalOutputAsync(byte output, ushort state)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.CONTROL_DIGITAL_OUTPUT, new[]
            {
                Value(MelletorDataTypes.U8, output), Value(MelletorDataTypes.U16, state)
            });
            return reply.Status;
        }

        /// <summary>commandId is PUMP_ON or PUMP_OFF.</summary>
        public async Task<byte> TurnOnOffPump(byte commandId)
        {
            // No properties are sent; the command id alone selects the action.
            return (await ExchangeAsync(commandId)).Status;
        }

        /// <summary>commandId is SOLENOID_OPEN or SOLENOID_CLOSE.</summary>
        public async Task<byte> TurnOnOffSolenoid(byte commandId)
        {
            return (await ExchangeAsync(commandId)).Status;
        }

        public async Task<byte> ControlDeviceAsync(MelletorDeviceControls control, object data, CancellationToken token)
        {
            var command = new MelletorCommand(MelletorCommandIds.CONTROL_DEVICE);
            command.Add((byte)control);
            // data is added only when it is non-null, and its wire type is chosen by command.Add
            // from its .NET type.
            if (data != null)
                command.Add(data);
            return (await ExchangeAsync(command.CommandId, command.Properties)).Status;
        }

        public async Task<byte> DeleteStorageAreaAsync(StorageAreas areas, CancellationToken token)
        {
            // All of the area flags are sent together as one U16.
            return (await ExchangeAsync(MelletorCommandIds.DELETE_DATA, new[] { Value(MelletorDataTypes.U16, (ushort)areas) })).Status;
        }

        /// <summary>id 0 deletes every sample point.</summary>
        public async Task<byte> DeleteSamplePointsAsync(uint id, CancellationToken token)
        {
            // Both delete-by-id methods reuse DELETE_DATA and differ only in the area code that
            // comes before the U32 id.
            return (await ExchangeAsync(MelletorCommandIds.DELETE_DATA, new[]
            {
                Value(MelletorDataTypes.U16, (ushort)StorageAreas.SamplePoints), Value(MelletorDataTypes.U32, id)
            })).Status;
        }

        /// <summary>id 0 deletes every reading.</summary>
        public async Task<byte> DeleteReadingsAsync(uint id, CancellationToken token)
        {
            return (await ExchangeAsync(MelletorCommandIds.DELETE_DATA, new[]
            {
                Value(MelletorDataTypes.U16, (ushort)StorageAreas.Readings), Value(MelletorDataTypes.U32, id)
            })).Status;
        }

        /// <summary>Runs a statement; returns the reply status.</summary>
        public async Task<int> ExecuteSQLCommand(SQLFlags flags, uint size, string sql)
        {
            // The statement goes as a length-prefixed string, and flags and size are sent
            // unchanged.
            var reply = await ExchangeAsync(MelletorCommandIds.EXECUTE_SQL, new[]
            {
                Value(MelletorDataTypes.U16, (ushort)flags), Value(MelletorDataTypes.U32, size), Value(MelletorDataTypes.LengthPrefixedString, sql)
            });
            return reply.Status;
        }

        /// <summary>
        /// Runs a query. The reply holds a Record value: the columns and the first rows; the rest
        /// come through GetNextSQLRecord.
        /// </summary>
        public async Task<MelletorTableValue> ExecuteSQLQuery(SQLFlags flags, uint size, string sql)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.EXECUTE_SQL, new[]
            {
                Value(MelletorDataTypes.U16, (ushort)flags), Value(MelletorDataTypes.U32, size), Value(MelletorDataTypes.LengthPrefixedString, sql)
            });
            // If the reply has no Record value, an empty table is returned, so the caller always
            // gets an object whose ReplyStatus it can check.
            var table = reply.Properties.Select(p => p.Value).OfType<MelletorTableValue>().FirstOrDefault() ?? new MelletorTableValue();
            table.ReplyStatus = reply.Status;
            return table;
        }

        /// <summary>Null once the query has no more rows.</summary>
        public async Task<MelletorTableDataRows> GetNextSQLRecord(SQLFlags flags, uint size, int queryIdentifier)
        {
            // The query identifier is sent both in the payload and to the receive call.
            var reply = await ExchangeAsync(MelletorCommandIds.EXECUTE_SQL_GET_NEXT_RECORD, new[]
            {
                Value(MelletorDataTypes.U16, (ushort)flags), Value(MelletorDataTypes.U32, size), Value(MelletorDataTypes.S32, queryIdentifier)
            }, queryIdentifier);
            // A non-OK status ends the iteration. An OK reply without a rows value also returns
            // null through FirstOrDefault.
            if (reply.Status != MelletorReplyStatues.COMMAND_OK)
                return null;
            return reply.Properties.Select(p => p.Value).OfType<MelletorTableDataRows>().FirstOrDefault();
        }

        /// <summary>
        /// Starts writing rows into a table: sends the columns and as many rows as one command
        /// holds; WriteAdditionalTableRowsAsync sends the rest.
        /// </summary>
        public async Task<MelletorTableStatus> PrepareWriteTableDataAsync(string tableName, byte mode, DataTable data)
        {
            var table = new MelletorTableValue { Properties = new List<MelletorPropertyType>() };
            foreach (DataColumn column in data.Columns)
            {
                // A column's "nativetype" extended property, when it holds a MelletorDataTypes,
                // overrides the mapping from the column's .NET type.
                var type = column.ExtendedProperties["nativetype"] is MelletorDataTypes native ? native : MelletorDataTypeInfo.GetTypeAsMelletorDataType(column.DataType);
                table.Properties.Add(new MelletorPropertyType(type, column.ColumnName, MelletorDataTypeInfo.SizeList[type]));
            }
            table.CalculateRecordSize();
            table.TotalRecordsExpected = (uint)data.Rows.Count;
            // Rows per command is (1000 minus the header) divided by RecordSize, using integer
            // division. For example, a 16-byte header and a 12-byte record give 984 / 12 = 82
            // rows. A RecordSize of 0 throws DivideByZeroException.
            int header = 13 + table.Properties.Sum(p => p.TypeSize);
            var status = new MelletorTableStatus
            {
                QueryIdentifier = table.QueryIdentifier,
                TableName = tableName,
                MaxRecordsPerCommand = (1000 - header) / table.RecordSize,
                SourceData = data,
                RecordSize = table.RecordSize,
                Properties = table.Properties
            };
            // The first batch always starts at row 0.
            table.Rows = Rows(data, 0, status.MaxRecordsPerCommand);
            var reply = await ExchangeAsync(MelletorCommandIds.WRITE_TABLE, new[]
            {
                Value(MelletorDataTypes.LengthPrefixedString, tableName), Value(MelletorDataTypes.U8, mode), Value(MelletorDataTypes.Record, table)
            });
            status.CommandReplyStatus = reply.Status;
            status.RowsTransferred = table.Rows.Count;
            // Offset becomes the number of rows already sent, which is where
            // WriteAdditionalTableRowsAsync continues.
            status.Offset = table.Rows.Count;
            return status;
        }

        /// <summary>
        /// This method does not check whether rows remain. The caller repeats it only while Offset
        /// is below SourceData.Rows.Count.
        /// </summary>
        public async Task<MelletorTableStatus> WriteAdditionalTableRowsAsync(MelletorTableStatus status)
        {
            var rows = new MelletorTableDataRows
            {
                Properties = status.Properties,
                RecordSize = status.RecordSize,
                MaximumRecordsPerRequest = (ushort)status.MaxRecordsPerCommand,
                Rows = Rows(status.SourceData, status.Offset, status.MaxRecordsPerCommand)
            };
            var reply = await ExchangeAsync(MelletorCommandIds.SQL_WRITE_NEXT_RECORD, new[]
            {
                Value(MelletorDataTypes.S32, status.QueryIdentifier), Value(MelletorDataTypes.RecordData, rows)
            });
            status.CommandReplyStatus = reply.Status;
            status.RowsTransferred = rows.Rows.Count;
            // The same status object is updated and returned, with Offset advanced by the rows
            // actually sent.
            status.Offset += rows.Rows.Count;
            return status;
        }

        private static IList<List<object>> Rows(DataTable data, int offset, int count)
        {
            // DBNull is turned into null for the encoder. Skip and Take keep the table's row
            // order.
            return data.Rows.Cast<DataRow>().Skip(offset).Take(count)
                .Select(r => r.ItemArray.Select(v => v == DBNull.Value ? null : v).ToList()).ToList();
        }

        public async Task<PrepareDownloadResult> PrepareForReadingDownloadAsync()
        {
            var reply = await ExchangeAsync(MelletorCommandIds.PREPARE_READING_DOWNLOAD);
            // The reply must hold at least four properties at fixed positions, each a boxed uint.
            return new PrepareDownloadResult
            {
                ReadingCount = (uint)reply.Properties[0].Value,
                ReadingNotDownloadedCount = (uint)reply.Properties[1].Value,
                SamplePointCount = (uint)reply.Properties[2].Value,
                TopLevelGroupCount = (uint)reply.Properties[3].Value
            };
        }

        /// <summary>Puts source in place of target, keeping target as backup; returns the reply status.</summary>
        public async Task<byte> HotSwapFile(string source, string target, string backup, CancellationToken token)
        {
            return (await ExchangeAsync(MelletorCommandIds.HOT_SWAP_FILE, new[]
            {
                Value(MelletorDataTypes.LengthPrefixedString, source), Value(MelletorDataTypes.LengthPrefixedString, target), Value(MelletorDataTypes.LengthPrefixedString, backup)
            })).Status;
        }

        public async Task<bool> StartFirmwareUpdate(uint crc, byte flags)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.START_UPDATE_PROCESS, new[]
            {
                Value(MelletorDataTypes.U32, crc), Value(MelletorDataTypes.U8, flags)
            });
            // Only COMMAND_OK counts as success, and every other status gives false.
            return reply.Status == MelletorReplyStatues.COMMAND_OK;
        }

        /// <summary>Hands a raw packet to the module at moduleAddress and returns its raw answer.</summary>
        public async Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.MODULE_PASS_THRU, new[]
            {
                Value(MelletorDataTypes.U8, moduleAddress), Value(MelletorDataTypes.Array, rawPacket)
            });
            // The as cast gives null when the first property is not a byte array.
            return reply.Properties.Count > 0 ? reply.Properties[0].Value as byte[] : null;
        }

        /// <summary>The reply holds a name and a version text per component.</summary>
        public async Task<List<ComponentVersion>> GetComponentVersionsAsync()
        {
            var reply = await ExchangeAsync(MelletorCommandIds.GET_VERSION_INFO);
            var result = new List<ComponentVersion>();
            // Properties are read in name/version pairs, and an odd trailing property is ignored;
            // for example, five properties yield two components. Version text that
            // SemVersion.Parse cannot read throws.
            for (int i = 0; i + 1 < reply.Properties.Count; i += 2)
                result.Add(new ComponentVersion((string)reply.Properties[i].Value, SemVersion.Parse((string)reply.Properties[i + 1].Value, SemVersionStyles.Any)));
            return result;
        }

        public async Task<byte> DebugOutputControlAsync(uint flags)
        {
            return (await ExchangeAsync(MelletorCommandIds.DEBUG_OUTPUT_CONTROL, new[] { Value(MelletorDataTypes.U32, flags) })).Status;
        }

        /// <summary>Opens a file on the instrument; returns the reply status and the file's size.</summary>
        public async Task<(byte Status, uint Size)> OpenFileAsync(string path, FileOpenModes mode)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.OPEN_FILE, new[]
            {
                Value(MelletorDataTypes.LengthPrefixedString, path), Value(MelletorDataTypes.U8, (byte)mode)
            });
            // The size is reported as 0 when the reply carries no property.
            return (reply.Status, reply.Properties.Count > 0 ? (uint)reply.Properties[0].Value : 0);
        }

        /// <summary>Reads up to count bytes from the open file; an empty block ends it.</summary>
        public async Task<byte[]> ReadFileBlockAsync(ushort count)
        {
            var reply = await ExchangeAsync(MelletorCommandIds.READ_FILE, new[] { Value(MelletorDataTypes.U16, count) });
            // Unlike most commands here, a non-OK status throws instead of being returned.
            if (reply.Status != MelletorReplyStatues.COMMAND_OK)
                throw new IOException($"READ_FILE failed with status {reply.Status}");
            // A reply with no property gives an empty array, which the caller treats as the end of
            // the file.
            return reply.Properties.Count > 0 ? (byte[])reply.Properties[0].Value : new byte[0];
        }

        public async Task<byte> WriteFileBlockAsync(byte[] block)
        {
            // Only the block is sent, with no path or handle, just as with READ_FILE and
            // CLOSE_FILE.
            return (await ExchangeAsync(MelletorCommandIds.WRITE_FILE, new[] { Value(MelletorDataTypes.Array, block) })).Status;
        }

        public async Task<byte> CloseFileAsync()
        {
            return (await ExchangeAsync(MelletorCommandIds.CLOSE_FILE)).Status;
        }

        public async Task<byte> DeleteFileAsync(string path)
        {
            return (await ExchangeAsync(MelletorCommandIds.DELETE_FILE, new[] { Value(MelletorDataTypes.LengthPrefixedString, path) })).Status;
        }
    }
}
