/*
 * Declares the operations on one connected module as async methods. Writes mostly return a
 * ResultCode and reads a parsed object, while the battery calls return BatteryResult. It also
 * exposes the transport and a connection identifier.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using OBLAVIK.Melletor.Modules.Communications.Commands;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications
{
    public interface IModuleCommands
    {
        /// <summary>
        /// Exposes the IModuleTransport for raw reads and writes.
        /// </summary>
        IModuleTransport Transport { get; }
        string ConnectionIdentifier { get; }
        /// <summary>
        /// expectedBlockQty is a ushort, as is the blockNumber given to WriteFlashAsync, so block
        /// counts stay within 0 to 65535.
        /// </summary>
        Task<ResultCode> BeginFirmwareUpdateAsync(uint crc, ushort expectedBlockQty);
        /// <summary>
        /// The arguments match the CalibrateChannel constructor's. When passed to it, span codes
        /// need a target, since it reads spanTarget.Value.
        /// </summary>
        Task<ResultCode> CalibrateChannelAsync(byte channelId, CalibrateCommand command, System.DateTime? timeStamp = null,
            float? spanTarget = null);
        Task<ResultCode> CalibrateChannelAsync(CalibrateChannel arguments);
        Task Close();
        Task<ResultCode> ControlModuleAsync(ModuleControlType type);
        Task<ResultCode> EraseFlashAsync();
        Task<List<ushort>> GetADCReadingsAsync();
        /// <summary>
        /// flags chooses which sets to ask for. Parsing a reply with CalibrationRecord follows the
        /// flag byte inside the reply instead.
        /// </summary>
        Task<CalibrationRecord> GetCalibrationAsync(byte ch, Calflags flags);
        Task<CalibrationLimits> GetCalibrationLimitsAsync(byte ch);
        Task<float> GetCompensation(byte index);
        /// <summary>
        /// dateType picks the manufacture, manufacture-service or agent-service date, and the date
        /// may come back null.
        /// </summary>
        Task<System.DateTime?> GetDateAsync(DateRequest dateType);
        Task<List<byte>> GetDigipotValuesAsync();
        Task<FirmwareVersion> GetFirmwareVersionAsync();
        Task<ModuleInfo> GetInformationAsync();
        Task<InputChannel> GetInputChannelAsync(byte channel);
        Task<InfoPage> GetInputChannelInfoTechnicalAsync(byte ch, InfoPageType pageType);
        Task<Lifetimes> GetLifeTimesAsync(DeviceTypeCode code, byte channel);
        Task<LookupTable> GetLookupTableAsync(byte tableNumber, byte columnNo);
        Task<LookupTableStatus> GetLookupTableStatusAsync(byte tableId);
        Task<BulbControlParameters> GetModuleParameters();
        Task<byte> GetOutputAsync(byte outputChannel);
        Task<OutputCalibration> GetOutputCalibrationAsync(byte ch);
        Task<OutputChannel> GetOutputChannelAsync(byte channel);
        Task<OversampleSettings> GetOversampleSettingsAsync();
        Task<ProtocolVersion> GetProtocolVersionAsync();
        /// <summary>
        /// flags selects reading fields with ReadingType bits, e.g. Status | ADC.
        /// </summary>
        Task<Reading> GetReadingAsync(byte channel, ReadingType flags);
        Task<Statistics> GetStatisticsAsync();
        Task<Status> GetStatusAsync();
        Task<ResultCode> ResetLifeTimeAsync(DeviceTypeCode type, byte channel, uint maxlife = 0);
        Task<ResultCode> ResetMinMaxAsync(byte channel);
        Task<ResultCode> SetAddressAsync(byte newAddress);
        /// <summary>
        /// flags uses the same Calflags bits that CalibrationRecord.ToBytes selects sets by.
        /// </summary>
        Task<ResultCode> SetCalibrationAsync(byte channel, Calflags flags, CalibrationRecord record);
        Task<ResultCode> SetCalibrationLimitsAsync(byte ch, CalibrationLimits limits);
        Task<ResultCode> SetCompensationAsync(byte index, float value);
        /// <summary>
        /// Accepts a null date as well as a value.
        /// </summary>
        Task<ResultCode> SetDateAsync(DateRequest dateType, System.DateTime? newValue);
        Task<ResultCode> SetDigipotValuesAsync(List<byte> potValues);
        Task<ResultCode> SetInputChannelInfoAsync(InputChannel inputChannel);
        Task<ResultCode> SetInputChannelInfoTechnicalAsync(InfoPage page);
        Task<ResultCode> SetLookupTableAsync(LookupTable table);
        Task<ResultCode> SetModuleInfoAsync(ModuleType moduleType, string serial, string pn);
        Task<ResultCode> SetModuleParametersAsync(BulbControlParameters parameters);
        Task<ResultCode> SetNextBlockAddressAsync(uint address);
        Task<ResultCode> SetOutputAsync(byte outputChannel, byte value);
        Task<ResultCode> SetOutputCalibrationAsync(byte ch, OutputCalibration calibration);
        Task<ResultCode> SetOutputChannelInfoAsync(OutputChannel outputChannel);
        Task<ResultCode> SetOversampleSettingsAsync(OversampleSettings newSettings);
        Task<ResultCode> SetReadingAsync(byte channel, ReadingType flags, Reading reading);
        Task<ResultCode> SetReadingModeAsync(ReadingMode mode);
        Task<ResultCode> StartSelfTestAsync();
        Task<ResultCode> UnlockConfigAsync(ulong unlockCode);
        Task<ResultCode> VerifyFirmwareUpdateAsync();
        Task<ResultCode> WriteFlashAsync(ushort blockNumber, ushort blockSize, byte[] data);
        /// <summary>
        /// bytes is a ushort, so one call asks for at most 65535 bytes.
        /// </summary>
        Task<byte[]> ReadModuleMemory(uint address, ushort bytes);
        /// <summary>
        /// BatteryResult has Success = 1 and Error = 0, unlike ResultCode, where 0 is OK.
        /// </summary>
        Task<BatteryGeneralParams> GetBatteryGeneralParams();
        Task<BatteryResult> SetBatteryGeneralParams(System.DateTime manufacture, System.DateTime rtc, string serial);
        Task<BatteryParams> GetBatteryParams();
        Task<BatteryResult> SetBatteryParams(uint capacity, uint charge, uint discharge);
        Task<BatteryPeripheralsParams> GetBatteryPeripheralsParams();
        Task<BatteryResult> SetBatteryPeripheralsParams(uint draw, uint consumption, uint sleep);
        Task<BatteryMonitoringParams> GetBatterMonitoringParams();
        Task<BatteryMonitoringParams_All> GetBatteryMonitoringParams_All();
        Task<BatteryStats> GetBatteryStatistics();
        Task<BatteryResult> SetBatteryRTC(System.DateTime rtc);
    }
}
