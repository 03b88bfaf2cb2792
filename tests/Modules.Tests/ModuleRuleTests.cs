using System;
using System.Linq;
using System.Threading.Tasks;
using OBLAVIK.Melletor.Modules.Communications;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Melletor.Modules.Communications.Data;
using Xunit;

namespace Modules.Tests
{
    public class ModuleRuleTests
    {
        [Fact]
        public void PacketIsHeaderPayloadAndATwosComplementChecksum()
        {
            byte[] frame = SerialPacket.Create(1, 7, CommandCode.GetReading, new byte[] { 0, 0x02 }).ToBytes();
            // Worked checksum: 0x01 + 0x07 + 0x10 + 0x02 + 0x00 + 0x00 + 0x02 = 0x1c, and 0x100 -
            // 0x1c = 0xe4, so all eight bytes sum to zero modulo 256. The two bytes after the
            // command, 0x02 0x00, match the two-byte payload here.
            Assert.Equal(new byte[] { 0x01, 0x07, 0x10, 0x02, 0x00, 0x00, 0x02, 0xe4 }, frame);

            byte[] empty = SerialPacket.Create(0, 0xff, CommandCode.GetStatus, null).ToBytes();
            // A null payload gives zero length bytes and no payload; 0x00 + 0xff = 0xff, so the
            // checksum is 0x01.
            Assert.Equal(new byte[] { 0x00, 0xff, 0x00, 0x00, 0x00, 0x01 }, empty);
        }

        [Fact]
        public async Task ReplyWithABadChecksumIsRejected()
        {
            using var rig = new ModuleRig(startStandIn: false);
            var module = new SerialModuleTransport(null, rig.ModulePort, 57600);
            module.Open();
            var host = (SerialModuleTransport)rig.Connect().Transport;
            try
            {
                byte[] frame = SerialPacket.Create(0, 0, CommandCode.GetStatus, new byte[] { 0 }).ToBytes();
                // Index 5 is the single payload byte, after address, sequence, command and two
                // length bytes; flipping one bit of it leaves the checksum unbalanced.
                frame[5] ^= 0x40;
                module.SerialPort.Write(frame, 0, frame.Length);

                // The checksum failure comes back wrapped: the outer exception reports a receive
                // error and its inner exception carries the mismatch.
                var e = await Assert.ThrowsAsync<ModuleCommunicationsException>(() => host.ReceiveReplyAsync());
                Assert.Equal(PacketStatuses.ReceiveError, e.StatusCode);
                Assert.Equal(PacketStatuses.ChecksumMismatch, ((ModuleCommunicationsException)e.InnerException).StatusCode);
            }
            finally
            {
                module.Close();
            }
        }

        [Fact]
        public async Task CommandGoesToTheAddressTheTransportIsGiven()
        {
            using var rig = new ModuleRig(startStandIn: false);
            var module = new SerialModuleTransport(null, rig.ModulePort, 57600);
            module.Open();
            // The fourth argument is the address this transport puts in its packets, checked at
            // the module end below.
            var host = new SerialModuleTransport(null, rig.HostPort, 57600, 1);
            host.Open();
            try
            {
                await host.WriteCommandAsync(new ModuleCommand(CommandCode.GetStatus, null));
                var sync = new byte[1];
                // A single 0x55 sync byte goes out before the packet, so it is read and checked on
                // its own first.
                await module.ReadBytesAsync(sync, 0, 1);
                Assert.Equal(0x55, sync[0]);
                Assert.Equal((byte)1, (await SerialPacket.ReadAsync(module)).Address);
            }
            finally
            {
                host.Close();
                module.Close();
            }
        }

        [Fact]
        public async Task LifetimesAreResetWithTheResetLifetimeCommand()
        {
            using var rig = new ModuleRig(startStandIn: false);
            var module = new SerialModuleTransport(null, rig.ModulePort, 57600);
            module.Open();
            try
            {
                // Not awaited yet: the command must first be read and answered by the module end
                // below, or the reset would be waiting with nobody answering.
                var reset = rig.Connect().ResetLifeTimeAsync(DeviceTypeCode.Input, 1);
                await module.ReadBytesAsync(new byte[1], 0, 1);
                var command = await SerialPacket.ReadAsync(module);
                Assert.Equal(CommandCode.ResetLifetime, command.CommandCode);
                // The reply repeats the command's address, sequence and code; a payload of the
                // single byte 0 is read as ResultCode.OK.
                byte[] frame = SerialPacket.Create(command.Address, command.Sequence, command.CommandCode, new byte[] { 0 }).ToBytes();
                module.SerialPort.Write(frame, 0, frame.Length);
                Assert.Equal(ResultCode.OK, await reset);
            }
            finally
            {
                module.Close();
            }
        }

        [Fact]
        public async Task OneByteReplyIsTheModulesErrorCode()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            var e = await Assert.ThrowsAsync<ModuleCommunicationsException>(() => module.GetReadingAsync(9, ReadingType.LinU));
            Assert.Equal((byte)ResultCode.InvalidIndex, e.ErrorCode);
            Assert.Equal(CommandCode.GetReading, e.CommandId);
        }

        [Fact]
        public async Task NoAnswerGivesUpAfterTheRetries()
        {
            // Nothing reads or answers on the module port, so the command is retried until the
            // retries run out.
            using var rig = new ModuleRig(startStandIn: false);
            var module = rig.Connect();

            var e = await Assert.ThrowsAsync<ModuleCommunicationsException>(() => module.GetStatusAsync());
            Assert.Equal(PacketStatuses.RetryFailure, e.StatusCode);
        }

        [Fact]
        public void CalibrationReplySetsFollowInFlagOrder()
        {
            var common = new CommonCalSet(1000f, 21f, 0.5f);
            var agent = new DefaultCalSet(new DateTime(2025, 1, 2, 3, 4, 5), 2.5f, 0.1f, 1.2f);
            // Reply layout: channel 3, the flags byte, the LinMode byte and a 0 byte, then the
            // flagged sets in flag order, common before agent.
            byte[] reply = new byte[] { 3, (byte)(Calflags.Common | Calflags.Agent), (byte)LinMode.ScaleAndOffset, 0 }
                .Concat(common.GetBytes()).Concat(agent.GetBytes()).ToArray();

            var record = new CalibrationRecord(reply);

            Assert.Equal(21f, record.Common.TempAtCal);
            var read = (DefaultCalSet)record.Agent;
            Assert.Equal(agent.DateTimeSet, read.DateTimeSet);
            Assert.Equal(1.2f, read.Slope);
            // The user set is not flagged, so it is left as a default set whose slope reads 0.
            Assert.Equal(0f, ((DefaultCalSet)record.User).Slope);

            // Written back, a set asked for is sent alone: channel, flags, then that set's bytes.
            byte[] written = new SetCalibration(Calflags.Agent, 3, record).ToBytes();
            Assert.Equal(new byte[] { 3, (byte)Calflags.Agent }.Concat(agent.GetBytes()), written);
        }

        [Fact]
        public void CalibrateChannelPayloadDependsOnTheCommand()
        {
            var when = new DateTime(2024, 6, 7, 8, 9, 10);

            // 13 bytes: channel 2, command byte 0x21, year 2024 as 0xe8 0x07 (0x07e8, low byte
            // first), month, day, hour, minute and second one byte each, then the 4-byte span.
            byte[] span = new CalibrateChannel(2, CalibrateCommand.User | CalibrateCommand.Span, when, 12.5f).ToBytes();
            Assert.Equal(13, span.Length);
            Assert.Equal(new byte[] { 2, 0x21, 0xe8, 0x07, 6, 7, 8, 9, 10 }, span.Take(9));
            Assert.Equal(12.5f, BitConverter.ToSingle(span, 9));

            // Save carries the timestamp but no span: 2 + 7 = 9 bytes.
            Assert.Equal(9, new CalibrateChannel(2, CalibrateCommand.Save, when, null).ToBytes().Length);
            Assert.Equal(new byte[] { 2, 0 }, new CalibrateChannel(2, CalibrateCommand.Cancel, null, null).ToBytes());
            // The whole codes carry no timestamp or span, whatever Zero or Span bits they hold.
            Assert.Equal(new byte[] { 2, 0xe0 }, new CalibrateChannel(2, CalibrateCommand.Free, null, null).ToBytes());
            Assert.Equal(new byte[] { 2, 0xd0 }, new CalibrateChannel(2, CalibrateCommand.RestoreToFactoryCalibration, null, null).ToBytes());
        }
    }
}
