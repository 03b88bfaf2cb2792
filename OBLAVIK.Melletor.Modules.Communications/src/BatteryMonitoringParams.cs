using System;

namespace OBLAVIK.Melletor.Modules.Communications
{
    using Commands;

    namespace Data
    {
        public class BatteryMonitoringParams : Command
        {
            /// <summary>
            /// Command this response is for
            /// </summary>
            public BatteryCommand Command { get; set; }

            public BatteryStatus Status { get; set; }

            public byte LastErrorId { get; set; }

            /// <summary>
            /// Device is Charging / Discharging
            /// </summary>
            public CDFlag ChargeDischargeFlag { get; set; }

            /// <summary>
            /// State of Charge of battery expressed in % of full charge level.
            /// </summary>
            public byte StateOfCharge { get; set; }

            /// <summary>
            /// Cell Voltage: battery cell voltage in mV based on Z0 ADC channel.
            /// </summary>
            public UInt32 Z0Voltage { get; set; }

            /// <summary>
            /// Needs at least 9 bytes: five single bytes, then a 4-byte little-endian Z0Voltage at
            /// offset 5.
            /// </summary>
            public BatteryMonitoringParams(byte[] data)
            {
                this.Data = data;
                this.Command = (BatteryCommand)data[0];
                this.Status = (BatteryStatus)data[1];
                this.LastErrorId = data[2];
                this.ChargeDischargeFlag = (CDFlag)data[3];
                this.StateOfCharge = data[4];
                this.Z0Voltage = BitConverter.ToUInt32(data, 5);
            }
        }
    }
}
