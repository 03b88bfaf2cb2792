using System;
using System.Linq;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{
    namespace Data
    {
        /// <summary>
        /// Response data as defined in PD-04 SmartFET General Control and Monitoring Interface.
        /// </summary>
        public class BatteryMonitoringParams_All : Command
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
            /// Battery cell voltage in mV based on Z0 ADC channel.
            /// </summary>
            public UInt32 Z0Voltage { get; set; }

            /// <summary>
            /// Current drawn from the battery.
            /// </summary>
            public int CurrentDraw { get; set; }

            /// <summary>
            /// Voltage on NTC pin in mV.
            /// </summary>
            public UInt32 NTCVoltage { get; set; }

            /// <summary>
            /// Raw count based on voltage measurement on external ADC. Reference is the Vcc of MCU.
            /// </summary>
            public UInt16 ExternalADCCount { get; set; }

            /// <summary>
            /// Raw count based on voltage measurement on internal ADC. Reference is the Vcc of MCU.
            /// </summary>
            public UInt16 Z0ADCChannel { get; set; }

            /// <summary>
            /// Battery temperature in degrees C.
            /// </summary>
            public float Temperature { get; set; }

            /// <summary>
            /// Time to fully discharge battery at current rate in minutes.
            /// </summary>
            public UInt32 TimeToEmpty { get; set; }

            /// <summary>
            /// Time to charge battery ( from 85% to full charge at 0.1C) in minutes
            /// </summary>
            public UInt32 TimeToFull { get; set; }

            /// <summary>
            /// Needs at least 37 bytes: 5 single bytes, then fields at offsets 5, 9, 13, 17, 19,
            /// 21, 25 and 33.
            /// </summary>
            public BatteryMonitoringParams_All(byte[] data)
            {
                this.Data = data;
                this.Command = (BatteryCommand)data[0];
                this.Status = (BatteryStatus)data[1];
                this.LastErrorId = data[2];
                this.ChargeDischargeFlag = (CDFlag)data[3];
                this.StateOfCharge = data[4];

                int offset = 5;

                this.Z0Voltage = BitConverter.ToUInt32(data, offset);
                offset += 4;
                
                // Signed, unlike the other values, so it can hold a negative reading.
                this.CurrentDraw = BitConverter.ToInt32(data, offset);
                offset += 4;

                this.NTCVoltage = BitConverter.ToUInt32(data, offset);
                offset += 4;

                this.ExternalADCCount = BitConverter.ToUInt16(data, offset);
                offset += 2;

                this.Z0ADCChannel = BitConverter.ToUInt16(data, offset);
                offset += 2;

                // A 4-byte IEEE float as stored on the host, not a scaled integer.
                this.Temperature = BitConverter.ToSingle(data, offset);
                offset += 4;

                this.TimeToEmpty = BitConverter.ToUInt32(data, offset);
                offset += 8;

                this.TimeToFull = BitConverter.ToUInt32(data, offset);
            }
        }
    }
}
