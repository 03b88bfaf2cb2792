using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using OBLAVIK.Melletor.Modules.Communications;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Melletor.Modules.Communications.Data;
using Xunit;

namespace Modules.Tests
{
    /// <summary>
    /// Each job through ModuleCommands, over a pty, against the stand-in module.
    /// </summary>
    public class ModuleJobTests
    {
        [Fact]
        public async Task DiscoveryFindsTheModuleOnTheListedPort()
        {
            using var rig = new ModuleRig();
            // Discovery is limited to the rig's host port, and the modules it finds are gathered
            // from FoundModules.
            var discovery = new SerialModuleDiscovery { SerialPortList = new List<string> { rig.HostPort }, LoggerFactory = NullLoggerFactory.Instance };
            var found = new List<IModuleCommands>();
            discovery.FoundModules.Subscribe(found.Add);

            await discovery.DiscoverAsync(CancellationToken.None);

            var module = Assert.Single(found);
            // The identifier is the port followed by /0.
            Assert.Equal($"{rig.HostPort}/0", module.ConnectionIdentifier);
            // This module was not made by Connect, so the rig would not close it; the test closes
            // it itself.
            await module.Close();
        }

        [Fact]
        public async Task InformationAndStatusAreRead()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            Assert.Equal(ModuleStatus.OK, (await module.GetStatusAsync()).ModuleStatus);
            // The information written here is what GetInformationAsync reads back below.
            Assert.Equal(ResultCode.OK, await module.SetModuleInfoAsync(ModuleType.S5Cell, "SN12345", "PN-77"));
            ModuleInfo info = await module.GetInformationAsync();
            Assert.Equal(ModuleType.S5Cell, info.ModuleType);
            Assert.Equal("SN12345", info.SerialNumber);
            Assert.Equal("PN-77", info.PartNumber);
        }

        [Fact]
        public async Task ReadingCarriesTheFieldsAskedFor()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            Reading reading = await module.GetReadingAsync(0, ReadingType.LinU | ReadingType.LinA | ReadingType.ADC | ReadingType.Max);

            Assert.Equal(20f, reading.LinU, 3);
            Assert.Equal(2000f, reading.ADC);
            Assert.Equal(20f, reading.Max, 3);
            Assert.Equal((byte)ChnStat.Ok, reading.ChannelStatus.ByteValue);
        }

        [Fact]
        public async Task CalibrationIsReadChangedAndWrittenBack()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            // Reads both the common and the user sets, but only the user set is changed, written
            // back and then read again on its own.
            CalibrationRecord record = await module.GetCalibrationAsync(0, Calflags.Common | Calflags.User);
            Assert.Equal(LinMode.ScaleAndOffset, record.LinearisationMode);
            Assert.Equal(1013f, record.Common.BaroAtCal);
            ((DefaultCalSet)record.User).Offset = 100f;
            Assert.Equal(ResultCode.OK, await module.SetCalibrationAsync(0, Calflags.User, record));

            var user = (DefaultCalSet)(await module.GetCalibrationAsync(0, Calflags.User)).User;
            Assert.Equal(100f, user.Offset);
        }

        [Fact]
        public async Task LookupTableIsReadAndWritten()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            LookupTable table = await module.GetLookupTableAsync(0, 1);
            Assert.Equal(new[] { 100f, 40f, 0f }, table.Values);
            table.Values = new List<float> { 90f, 45f, 5f };
            Assert.Equal(ResultCode.OK, await module.SetLookupTableAsync(table));

            Assert.Equal(new[] { 90f, 45f, 5f }, (await module.GetLookupTableAsync(0, 1)).Values);
            Assert.Equal(new byte[] { 0, 2, 3 }, (await module.GetLookupTableStatusAsync(0)).Data);
        }

        [Fact]
        public async Task BatteryParametersAreWrittenAndRead()
        {
            using var rig = new ModuleRig();
            var module = rig.Connect();

            // The arguments are capacity, charge threshold and discharge threshold, in the order
            // the read-back fields confirm.
            Assert.Equal(BatteryResult.Success, await module.SetBatteryParams(3200, 4150, 3100));

            BatteryParams read = await module.GetBatteryParams();
            Assert.Equal(BatteryCommand.ReadBatteryParameters, read.Command);
            Assert.Equal(3200u, read.Capacity);
            Assert.Equal(4150u, read.ChargeVThreshold);
            Assert.Equal(3100u, read.DischargeVThreshold);
        }

        [Fact]
        public async Task FirmwareIsWrittenAndVerified()
        {
            // The second block starts 0x10 = 16 bytes after the first, exactly where the first
            // block's 16 bytes end, so together they fill 24 contiguous bytes from 0x10000.
            var blocks = new List<(uint Address, byte[] Data)>
            {
                (0x10000, Convert.FromHexString("101112131415161718191A1B1C1D1E1F")),
                (0x10010, Convert.FromHexString("DEADBEEF01020304")),
            };
            // The whole image is the blocks joined in order, and its CRC-32 and the block count
            // open the update.
            byte[] image = blocks.SelectMany(b => b.Data).ToArray();

            using var rig = new ModuleRig();
            var module = rig.Connect();
            Assert.Equal(ResultCode.OK, await module.BeginFirmwareUpdateAsync(Crc32.HashToUInt32(image), (ushort)blocks.Count));
            Assert.Equal(ResultCode.OK, await module.EraseFlashAsync());
            // For each block the address is set before the write, and the write carries the block
            // index and length.
            for (int i = 0; i < blocks.Count; i++)
            {
                Assert.Equal(ResultCode.OK, await module.SetNextBlockAddressAsync(blocks[i].Address));
                Assert.Equal(ResultCode.OK, await module.WriteFlashAsync((ushort)i, (ushort)blocks[i].Data.Length, blocks[i].Data));
            }
            Assert.Equal(ResultCode.OK, await module.VerifyFirmwareUpdateAsync());

            // Reading 24 bytes from the first address must return the joined image.
            Assert.Equal(image, await module.ReadModuleMemory(0x10000, 24));
        }
    }
}
