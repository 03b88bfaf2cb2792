/*
 * Holds a snapshot of instrument state, covering battery, memory, stored record counts, pump and
 * solenoid states and service dates, as plain settable properties with no logic; the nullable
 * members can stay null when a value was not supplied.
 */
using System;

namespace OBLAVIK.Instruments.Communications.Data
{

    /// <summary>
    /// Contains status information about the instruments current state
    /// </summary>
    public class InstrumentStatus
    {
        public bool BatteryAvailable { get; set; }

        public float? BatteryPercentage { get; set; }

        public float? BatteryVolts { get; set; }

        public float? AvailableMemoryPercentage { get; set; }

        public int? QtyOfReadings { get; set; }

        public int? QtyOfIds { get; set; }

        public int? QtyOfRoutes { get; set; }

        public int? QtyOfLevel1Groups { get; set; }

        public int? QtyOfLevel2Groups { get; set; }

        public PumpStates PumpState { get; set; }

        /// <summary>
        /// Typed as DigitalStates, so an unset solenoid reads as Unknown (0).
        /// </summary>
        public DigitalStates SolenoidState { get; set; }

        public DateTime? FactoryServiceDueDate { get; set; }

        public DateTime? AgentServiceDueDate { get; set; }

        public DateTime? LastServiceDate { get; set; }

        public DateTime? LastUserGasCheckDate { get; set; }

        public string? CurrentDisplayLanguage { get; set; }

        public DateTime? NextServiceDueDate { get; set; }

        public DateTime? TimeOfMostRecentReading { get; set; }

        /// <summary>
        /// Not nullable, unlike the battery readings, so it reads 0 when never set.
        /// </summary>
        public float CellVoltage { get; set; }

        public string BatterySerial { get; set; }
    }
}
