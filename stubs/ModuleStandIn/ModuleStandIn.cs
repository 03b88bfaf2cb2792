// Stand-in for a sensor module, a device that can't be had here. It answers the SerialPacket
// frames of 018 (each after its 0x55 auto-baud byte) on a serial port, in tests one end of a pty
// pair made by socat, building its replies from 018's own command and reply classes. It keeps a
// status, its module information, two input channels (a raw value, a scale-and-offset calibration
// record, min/max), lookup tables, battery parameters and a flash memory for firmware updates.
// Other commands are answered NotYetImplemented.
// Run by hand: dotnet run --project stubs/ModuleStandIn -- <port>
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Melletor.Modules.Communications;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace ModuleStandIn
{
    public class ModuleStandIn
    {
        class InputChannelState
        {
            public float Raw;
            public float Min = float.MaxValue;
            public float Max = float.MinValue;
            public CalibrationRecord Calibration;
        }

        public byte Address { get; set; }
        private readonly string portName;
        private byte[] moduleInfo = new SetModuleInfo(ModuleType.IRBenchDualPyro, "M0001", "IR-DUAL-2").ToBytes();
        private readonly List<InputChannelState> channels = new List<InputChannelState>();
        private readonly Dictionary<byte, List<List<float>>> tables = new Dictionary<byte, List<List<float>>>();
        private BatteryParams battery = new BatteryParams { Command = BatteryCommand.ReadBatteryParameters, Capacity = 2600, ChargeVThreshold = 4200, DischargeVThreshold = 3000 };
        private readonly Dictionary<uint, byte> flash = new Dictionary<uint, byte>();
        private readonly List<byte> image = new List<byte>();
        private uint imageCrc, writeAddress;
        private ushort expectedBlocks, nextBlock;

        public ModuleStandIn(string portName)
        {
            this.portName = portName;
            foreach (float raw in new[] { 2000f, 500f })
            {
                var cal = CalibrationRecord.Create(LinMode.ScaleAndOffset);
                cal.Common = new CommonCalSet(1013f, 20f, 0f);
                foreach (DefaultCalSet set in new[] { cal.User, cal.Agent, cal.Manufacturing })
                    set.Slope = 0.01f;
                this.channels.Add(new InputChannelState { Raw = raw, Calibration = cal });
            }
            this.tables[0] = new List<List<float>> { new List<float> { 1000f, 500f, 0f }, new List<float> { 100f, 40f, 0f } };
        }

        public static void Main(string[] args)
        {
            new ModuleStandIn(args[0]).RunAsync(CancellationToken.None).Wait();
        }

        /// <summary>
        /// Serves requests until cancelled. A frame with a bad checksum, or for another address,
        /// gets no answer, as on a shared bus.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            var port = new SerialModuleTransport(null, this.portName, 57600);
            port.Open();
            port.SetReadTimeout(200);
            try
            {
                var sync = new byte[1];
                while (!cancellationToken.IsCancellationRequested)
                {
                    SerialPacket request;
                    try
                    {
                        if (await port.ReadBytesAsync(sync, 0, 1) != 1 || sync[0] != 0x55)
                            continue;
                        request = await SerialPacket.ReadAsync(port);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (request.Address != this.Address)
                        continue;

                    byte[] reply = SerialPacket.Create(this.Address, request.Sequence, request.CommandCode, this.Answer(request.CommandCode, request.Data)).ToBytes();
                    port.SerialPort.Write(reply, 0, reply.Length);
                }
            }
            finally
            {
                port.Close();
            }
        }

        private static byte[] Result(ResultCode code)
        {
            return new[] { (byte)code };
        }

        /// <summary>
        /// The reply payload to one request; also usable without a port (e.g. behind an
        /// instrument's module pass-through).
        /// </summary>
        public byte[] Answer(CommandCode code, byte[] data)
        {
            switch (code)
            {
                case CommandCode.GetStatus:
                    // The status is always OK here, whatever the channels or the flash hold.
                    return new[] { (byte)ModuleStatus.OK };
                case CommandCode.GetModuleInfo:
                    return this.moduleInfo;
                case CommandCode.SetModuleInfo:
                    this.moduleInfo = data;
                    return Result(ResultCode.OK);
                case CommandCode.GetReading:
                    return data[0] < this.channels.Count ? this.GetReading(data[0], (ReadingType)data[1]) : Result(ResultCode.InvalidIndex);
                case CommandCode.GetCalibration:
                    return data[0] < this.channels.Count ? this.GetCalibration(data[0], (Calflags)data[1]) : Result(ResultCode.InvalidIndex);
                case CommandCode.SetCalibration:
                    return data[0] < this.channels.Count ? this.SetCalibration(data) : Result(ResultCode.InvalidIndex);
                case CommandCode.CalibrateChannel:
                    return data[0] < this.channels.Count ? this.Calibrate(data) : Result(ResultCode.InvalidIndex);
                case CommandCode.GetCurve:
                    return this.GetCurve(data[0], data[1]);
                case CommandCode.SetCurve:
                    return this.SetCurve(new LookupTable(data));
                case CommandCode.ExtendedCmd:
                    return this.Battery(data);
                case CommandCode.EraseFlash:
                    this.flash.Clear();
                    return Result(ResultCode.OK);
                case CommandCode.BeginFirmwareUpdate:
                    this.imageCrc = BitConverter.ToUInt32(data, 0);
                    this.expectedBlocks = BitConverter.ToUInt16(data, 4);
                    this.nextBlock = 0;
                    this.image.Clear();
                    return Result(ResultCode.OK);
                case CommandCode.SetNextFlashWriteAddress:
                    this.writeAddress = BitConverter.ToUInt32(data, 0);
                    return Result(ResultCode.OK);
                case CommandCode.WriteFlash:
                    return this.WriteFlash(BitConverter.ToUInt16(data, 0), BitConverter.ToUInt16(data, 2), data.Skip(4).ToArray());
                case CommandCode.VerifyFlash:
                    return Result(this.nextBlock == this.expectedBlocks && Crc32.HashToUInt32(this.image.ToArray()) == this.imageCrc ? ResultCode.OK : ResultCode.Failure);
                case CommandCode.ReadModuleMemory:
                    uint address = BitConverter.ToUInt32(data, 0);
                    return Enumerable.Range(0, BitConverter.ToUInt16(data, 4))
                        .Select(i => this.flash.TryGetValue(address + (uint)i, out byte b) ? b : (byte)0xff).ToArray();
                default:
                    return Result(ResultCode.NotYetImplemented);
            }
        }

        private static DefaultCalSet ActiveSet(CalibrationRecord record)
        {
            return (DefaultCalSet)record.User;
        }

        /// <summary>
        /// The linearised value is (raw - offset) * slope of the user calibration set.
        /// </summary>
        private byte[] GetReading(byte channel, ReadingType flags)
        {
            InputChannelState ch = this.channels[channel];
            DefaultCalSet set = ActiveSet(ch.Calibration);
            float value = (ch.Raw - set.Offset) * set.Slope;
            ch.Min = Math.Min(ch.Min, value);
            ch.Max = Math.Max(ch.Max, value);

            var values = new List<float>();
            if ((flags & ReadingType.LinU) != 0) values.Add(value);
            if ((flags & ReadingType.LinF) != 0) values.Add(value);
            if ((flags & ReadingType.LinA) != 0 && (flags & ReadingType.ADC) != 0) values.Add(ch.Raw);
            if ((flags & ReadingType.FilteredADC) != 0) values.Add(ch.Raw);
            if ((flags & ReadingType.Min) != 0) values.Add(ch.Min);
            if ((flags & ReadingType.Max) != 0) values.Add(ch.Max);
            return new SetReading(channel, flags, (byte)ChnStat.Ok, values).ToBytes();
        }

        /// <summary>
        /// Reply: channel, flags, linearisation mode, status, then the sets named by flags.
        /// </summary>
        private byte[] GetCalibration(byte channel, Calflags flags)
        {
            CalibrationRecord record = this.channels[channel].Calibration;
            return new byte[] { channel, (byte)flags, (byte)record.LinearisationMode, 0 }.Concat(record.ToBytes(flags)).ToArray();
        }

        private byte[] SetCalibration(byte[] data)
        {
            CalibrationRecord record = this.channels[data[0]].Calibration;
            var received = new CalibrationRecord(new byte[] { data[0], data[1], (byte)record.LinearisationMode, 0 }.Concat(data.Skip(2)).ToArray());
            if ((received.Flags & Calflags.Common) != 0) record.Common = received.Common;
            if ((received.Flags & Calflags.User) != 0) record.User = received.User;
            if ((received.Flags & Calflags.Agent) != 0) record.Agent = received.Agent;
            if ((received.Flags & Calflags.Manufacturing) != 0) record.Manufacturing = received.Manufacturing;
            return Result(ResultCode.OK);
        }

        /// <summary>
        /// Zero takes the present raw value as the offset; Span sets the slope so that the
        /// present value reads the target. Both stamp the set named by the command's low bits.
        /// </summary>
        private byte[] Calibrate(byte[] data)
        {
            InputChannelState ch = this.channels[data[0]];
            var command = (CalibrateCommand)data[1];
            if (command == CalibrateCommand.Save || command == CalibrateCommand.Cancel)
                return Result(ResultCode.OK);

            var sets = new List<DefaultCalSet>();
            if ((command & CalibrateCommand.User) != 0) sets.Add((DefaultCalSet)ch.Calibration.User);
            if ((command & CalibrateCommand.Agent) != 0) sets.Add((DefaultCalSet)ch.Calibration.Agent);
            if ((command & CalibrateCommand.Manufacturing) != 0) sets.Add((DefaultCalSet)ch.Calibration.Manufacturing);
            if (sets.Count == 0 || data.Length < 9)
                return Result(ResultCode.InvalidArgument);

            var stamp = new DateTime(BitConverter.ToUInt16(data, 2), data[4], data[5], data[6], data[7], data[8]);
            foreach (DefaultCalSet set in sets)
            {
                if ((command & CalibrateCommand.Zero) != 0)
                {
                    set.Offset = ch.Raw;
                    set.Target = 0;
                }
                else
                {
                    float target = BitConverter.ToSingle(data, 9);
                    if (ch.Raw == set.Offset)
                        return Result(ResultCode.CalibrationError);
                    set.Slope = target / (ch.Raw - set.Offset);
                    set.Target = target;
                }
                set.DateTimeSet = stamp;
            }
            return Result(ResultCode.OK);
        }

        /// <summary>
        /// Column 255 asks for the table's status: table number, columns, rows.
        /// </summary>
        private byte[] GetCurve(byte table, byte column)
        {
            if (!this.tables.TryGetValue(table, out var columns))
                return Result(ResultCode.InvalidIndex);
            if (column == 255)
                return new[] { table, (byte)columns.Count, (byte)columns.Max(c => c.Count) };
            if (column >= columns.Count)
                return Result(ResultCode.InvalidColumn);

            var reply = new LookupTable(new byte[] { table, column });
            reply.Values.AddRange(columns[column]);
            return reply.ToBytes();
        }

        private byte[] SetCurve(LookupTable table)
        {
            if (!this.tables.TryGetValue(table.TableNumber, out var columns))
                this.tables[table.TableNumber] = columns = new List<List<float>>();
            if (table.Column > columns.Count)
                return Result(ResultCode.InvalidColumn);
            if (table.Column == columns.Count)
                columns.Add(table.Values);
            else
                columns[table.Column] = table.Values;
            return Result(ResultCode.OK);
        }

        private byte[] Battery(byte[] data)
        {
            var command = (BatteryCommand)data[0];
            switch (command)
            {
                case BatteryCommand.ReadBatteryParameters:
                    this.battery.Command = command;
                    return this.battery.ToBytes();
                case BatteryCommand.WriteBatteryParameters:
                    this.battery = new BatteryParams(data);
                    return new[] { data[0], (byte)BatteryResult.Success };
                default:
                    return new[] { data[0], (byte)BatteryResult.Error };
            }
        }

        private byte[] WriteFlash(ushort blockNumber, ushort blockSize, byte[] block)
        {
            if (blockNumber >= this.expectedBlocks)
                return Result(ResultCode.TooManyBlocks);
            if (blockNumber != this.nextBlock)
                return Result(ResultCode.BlockNumberSequenceError);
            if (blockSize != block.Length)
                return Result(ResultCode.DataLengthError);
            if (Enumerable.Range(0, block.Length).Any(i => this.flash.ContainsKey(this.writeAddress + (uint)i)))
                return Result(ResultCode.FlashIsNotErased);

            for (int i = 0; i < block.Length; i++)
                this.flash[this.writeAddress + (uint)i] = block[i];
            this.writeAddress += blockSize;
            this.image.AddRange(block);
            this.nextBlock++;
            return Result(ResultCode.OK);
        }
    }
}
