            /*
             * Parses an instrument status reply, given as an indexed list of property values, into
             * battery, language, memory, service, count, GPS, radio and cell-voltage properties,
             * and writes most of them back to a list. The constructor checks values as it reads
             * them and appends an error code to StatusErrors for each one that is out of range or
             * not a date. Callers can then inspect that list instead of catching exceptions for
             * those cases. StatusErrors is created only by the list constructor, so after the
             * parameterless constructor it is null.
             */
            using System;
            using System.Collections.Generic;
            using OBLAVIK.Melletor.GasAnalyserManager.Data;

            namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
            {
                // ReSharper disable InconsistentNaming
                public class MelletorStatus
                {
                    public bool BatteryAvailable { get; set; }
                    public byte BatteryPercent { get; set; }
                    public byte BluetoothMode { get; set; }
                    public WifiMode WiFiMode { get; set; }
                    public string CurrentDisplayLanguage { get; set; }
                    public byte MemoryUsedPercent { get; set; }
                    public DateTime? LastServiceDate { get; set; }
                    public DateTime? NextServiceDueDate { get; set; }
                    public DateTime? TimeOfMostRecentReading { get; set; }
                    public GpsMode GPSState { get; set; }
                    public ushort ReadingCount { get; set; }
                    public ushort SamplePointCount { get; set; }
                    public Single CellVoltage { get; set; }
                    public string BatterySerial { get; set; }

                    /// <summary>
                    /// Error codes are added in the order the checks run. An empty list means no
                    /// check failed.
                    /// </summary>
                    public List<MelletorInstrumentStatusError> StatusErrors;

                    public MelletorStatus()
                    {
                    }

                    /// <summary>
                    /// Each property sits at a fixed index. Index 12 is never read, and index 13,
                    /// the battery serial, is optional. Problems in the data are collected in
                    /// StatusErrors instead of being thrown.
                    /// </summary>
                    public MelletorStatus(IList<MelletorPropertyValue> properties)
                    {
                        // Created before any value is read, so every later check can add to it.
                        StatusErrors = new List<MelletorInstrumentStatusError>();
                        // Bit 7 flags that a battery is present, and the low 7 bits hold the
                        // charge percent. For example, 0xE4 gives present and 100.
                        byte batteryStatus = (byte)properties[0].Value;
                        BatteryAvailable = (batteryStatus & 0x80) != 0;
                        BatteryPercent = (byte)(batteryStatus & 0x7F);

                        // Seven bits can hold up to 127, so values above 100 are flagged as
                        // unreliable.
                        if(BatteryPercent > 100) {
                            StatusErrors.Add(MelletorInstrumentStatusError.BatteryPctOutofBounds);
                        }

                        // Only the three date casts sit inside try blocks. An exception from this
                        // cast, or from any other cast here, leaves the constructor.
                        CurrentDisplayLanguage = (string)properties[1].Value;
                        // Memory percent arrives as a full byte, so values from 0 to 255 are
                        // possible. A value above 100 is still stored, and the error only records
                        // it.
                        MemoryUsedPercent = (byte)properties[2].Value;

                        if(MemoryUsedPercent > 100) {
                            StatusErrors.Add(MelletorInstrumentStatusError.MemoryUsedPctOutofBounds);
                        }

                        // A value of the wrong type is recorded as an error instead of aborting
                        // the whole status parse.
                        try {
                            LastServiceDate = (DateTime?)properties[3].Value;
                        }
                        catch(InvalidCastException) {
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidLastServiceDate);
                        }

                        try {
                            NextServiceDueDate = (DateTime?)properties[4].Value;
                        }
                        catch(InvalidCastException) {
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidNextServiceDate);
                        }

                        // Both counts are 16-bit values, so each ranges from 0 to 65535.
                        ReadingCount = (ushort)properties[5].Value;
                        SamplePointCount = (ushort)properties[6].Value;

                        try {
                            TimeOfMostRecentReading = (DateTime?)properties[7].Value;
                        }
                        catch(InvalidCastException) {
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidRecentReadingTime);
                        }

                        // The value is cast to byte first and then to the enum. Only
                        // GNSSSTATE_FAILED is flagged, so any other byte is kept without an error,
                        // including one with no named member.
                        GPSState = (GpsMode)(byte)properties[8].Value;
                        if(GPSState == GpsMode.GNSSSTATE_FAILED) {
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidGPSState);
                        }

                        // Values 0 and 1 pass. Values 2 to 255 are flagged but still stored.
                        BluetoothMode = (byte)properties[9].Value;
                        if(BluetoothMode > 1) {
                            // this is an invalid mode
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidBlueToothMode);
                        }

                        // Only WIFI_DISABLED_NOT_FITTED is flagged. Other byte values are stored
                        // without an error.
                        WiFiMode = (WifiMode)(byte)properties[10].Value;
                        if(WiFiMode == WifiMode.WIFI_DISABLED_NOT_FITTED) {
                            StatusErrors.Add(MelletorInstrumentStatusError.InvalidWifiMode);
                        }

                        // Example: 3.7 passes, while 4.2 and -0.1 are flagged. NaN fails both
                        // comparisons, so it is stored without an error.
                        CellVoltage = (Single)properties[11].Value;
                        // Cell voltages outside 0 to 4 V are flagged.
                        if(CellVoltage < 0 || CellVoltage > 4f) {
                            StatusErrors.Add(MelletorInstrumentStatusError.CellVoltageOutOfBounds);
                        }

                        // Older replies may not include the serial number.
                        if(properties.Count >= 14) {
                            // With exactly 13 values, BatterySerial stays null. Index 12 is
                            // skipped either way.
                            BatterySerial = (string)properties[13].Value;
                        }
                    }

                    /// <summary>
                    /// Writes only 12 values and leaves out the battery-present bit, so this list
                    /// does not round-trip through the constructor.
                    /// </summary>
                    public IList<MelletorPropertyValue> ToPropertyList()
                    {
                        // Positions 0 to 11 match the constructor's indices. Example: a battery
                        // that is present at 100 percent is written as 100 (0x64), not 0xE4.
                        // BatterySerial is not written.
                        return new List<MelletorPropertyValue> {
                            new MelletorPropertyValue(MelletorDataTypes.U8, BatteryPercent),
                            new MelletorPropertyValue(MelletorDataTypes.LengthPrefixedString, CurrentDisplayLanguage),
                            new MelletorPropertyValue(MelletorDataTypes.U8, MemoryUsedPercent),
                            new MelletorPropertyValue(MelletorDataTypes.Date, LastServiceDate),
                            new MelletorPropertyValue(MelletorDataTypes.Date, NextServiceDueDate),
                            new MelletorPropertyValue(MelletorDataTypes.U16, ReadingCount),
                            new MelletorPropertyValue(MelletorDataTypes.U16, SamplePointCount),
                            new MelletorPropertyValue(MelletorDataTypes.DateTime, TimeOfMostRecentReading),
                            new MelletorPropertyValue(MelletorDataTypes.U8, GPSState),
                            new MelletorPropertyValue(MelletorDataTypes.U8, BluetoothMode),
                            new MelletorPropertyValue(MelletorDataTypes.U8, WiFiMode),
                            new MelletorPropertyValue(MelletorDataTypes.Single, CellVoltage)
                        };
                    }
                }
                // ReSharper restore InconsistentNaming
            }
