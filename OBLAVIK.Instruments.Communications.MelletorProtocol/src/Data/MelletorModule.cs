/*
 * Holds one module's description in positional form. The constructor unpacks an 18-item property
 * list by index, and ToPropertyList builds the same 18 items in the same order, so the two must
 * change together. The three constants are ModuleType values counted down from 255.
 */
using System;
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    // ReSharper disable InconsistentNaming
    public class MelletorModule
    {
        public const byte ModuleType_Invalid = 255;
        public const byte ModuleType_Virtual = 254;
        public const byte ModuleType_CalculatedChannel = 253;

        public byte Index { get; set; }
        // Hardware Address of Module
        public byte Address { get; set; }

        public byte Position { get; set; }
        // Type of Module e.g. pump module, analogue input module
        public byte ModuleType { get; set; }

        public ushort HardwareType { get; set; }

        public string SerialNumber { get; set; }

        public Version FirmwareVersion { get; set; }

        public Version BootloaderFirmwareVersion { get; set; }

        public DateTime? TimeFitted { get; set; }
        public DateTime? DateManufactured { get; set; }
        public DateTime? NextManufacturingServiceDueDate { get; set; }
        public DateTime? NextAgentServiceDueDate { get; set; }

        public byte Status { get; set; }

        public byte QtyInChannels { get; set; }
        public byte QtyOutChannels { get; set; }

        /// <summary>
        /// Items are read purely by position, with Position at index 1 and Address at 2, unlike the
        /// property order. Each cast unboxes, so the stored value must be exactly the named type; a
        /// boxed int at index 0 throws InvalidCastException, while date items may be null or a
        /// DateTime. A list shorter than 18 items throws at the first missing index.
        /// </summary>
        public MelletorModule(IList<MelletorPropertyValue> properties)
        {
            Index = (byte)properties[0].Value;
            Position = (byte)properties[1].Value;
            Address = (byte)properties[2].Value;
            ModuleType = (byte)properties[3].Value;
            HardwareType = (ushort)properties[4].Value;
            SerialNumber = (string)properties[5].Value;
            // Items 6 to 8 form major, minor and build. The bootloader version takes only major
            // and minor, so its Build is -1.
            FirmwareVersion = new Version((byte)properties[6].Value,
                                                            (byte)properties[7].Value,
                                                            (ushort)properties[8].Value);
            BootloaderFirmwareVersion = new Version((byte)properties[9].Value, (byte)properties[10].Value);
            DateManufactured = (DateTime?)properties[11].Value;
            TimeFitted = (DateTime?)properties[12].Value;
            NextManufacturingServiceDueDate = (DateTime?)properties[13].Value;
            NextAgentServiceDueDate = (DateTime?)properties[14].Value;
            Status = (byte)properties[15].Value;
            QtyInChannels = (byte)properties[16].Value;
            QtyOutChannels = (byte)properties[17].Value;
        }

        public MelletorModule() { }


        /// <summary>
        /// FirmwareVersion and BootloaderFirmwareVersion must be set, since the parameterless
        /// constructor leaves them null. Version parts are cast down, so in an unchecked context a
        /// major of 256 is written as 0, and the bootloader's Build is not written. Manufacturing
        /// and service dates go out as Date, TimeFitted as DateTime.
        /// </summary>
        public List<MelletorPropertyValue> ToPropertyList()
        {
            return new List<MelletorPropertyValue> {
                new MelletorPropertyValue(MelletorDataTypes.U8, Index),
                new MelletorPropertyValue(MelletorDataTypes.U8, Position),
                new MelletorPropertyValue(MelletorDataTypes.U8, Address),
                new MelletorPropertyValue(MelletorDataTypes.U8, ModuleType),
                new MelletorPropertyValue(MelletorDataTypes.U16, HardwareType),
                new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, SerialNumber),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)FirmwareVersion.Major ),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)FirmwareVersion.Minor ),
                new MelletorPropertyValue(MelletorDataTypes.U16, (ushort)FirmwareVersion.Build ),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)BootloaderFirmwareVersion.Major ),
                new MelletorPropertyValue(MelletorDataTypes.U8, (byte)BootloaderFirmwareVersion.Minor ),
                new MelletorPropertyValue(MelletorDataTypes.Date, DateManufactured),
                new MelletorPropertyValue(MelletorDataTypes.DateTime, TimeFitted),
                new MelletorPropertyValue(MelletorDataTypes.Date, NextManufacturingServiceDueDate),
                new MelletorPropertyValue(MelletorDataTypes.Date, NextAgentServiceDueDate),
                new MelletorPropertyValue(MelletorDataTypes.U8, Status),
                new MelletorPropertyValue(MelletorDataTypes.U8, QtyInChannels),
                new MelletorPropertyValue(MelletorDataTypes.U8, QtyOutChannels)
            };
        }


    }
    // ReSharper restore InconsistentNaming
}
