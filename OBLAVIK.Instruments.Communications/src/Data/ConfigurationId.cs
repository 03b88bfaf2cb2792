namespace OBLAVIK.Instruments.Communications.Data
{
    /// <summary>
    /// Assigns indexes to all possible configuration values in the Instrument Configuration class.
    /// </summary>
    public enum ConfigurationId
    {
        /// <summary>
        /// Is the GNSS module fitted to the device
        /// </summary>
        GNSSInstalled,
        /// <summary>
        /// Is the GNSS module enabled for use.
        /// </summary>
        GNSSEnabled,
        /// <summary>
        /// Is Navigation in use
        /// </summary>
        NavigationEnabled,
        /// <summary>
        /// Can the analyser show questions to the users
        /// </summary>
        UserPromptsEnabled,
        /// <summary>
        /// Is Technician sign in enabled
        /// </summary>
        TechnicianLoginInstalled,
        /// <summary>
        /// can the technician sign in
        /// </summary>
        TechnicianLoginEnabled,
        /// <summary>
        /// Delay time before the automatic power off
        /// </summary>
        AutoPowerOffDelaysSeconds,
        /// <summary>
        /// is the automatic power off enabled
        /// </summary>
        AutoPowerOffEnabled,
        /// <summary>
        /// if GNSS both supported and not enabled then the device implies it's running its own
        /// clock and date configuration system.
        /// </summary>
        CanDisableGNSS,
        /// <summary>
        /// can set the clock from GNSS
        /// </summary>
        SetClockFromGNSS,
        /// <summary>
        /// is bluetooth installed
        /// </summary>
        BluetoothInstalled,
        /// <summary>
        /// is wifi installed
        /// </summary>
        WiFiInstalled,
        /// <summary>
        /// is the screen intensity going to reduce when it's not in use.
        /// </summary>
        AutoBacklightEnabled,
        /// <summary>
        /// How long will the intensity reduce
        /// </summary>
        BacklightDimDelaySeconds,
        /// <summary>
        /// the pattern to display the instruments clock
        /// </summary>
        DateFormat,
        /// <summary>
        /// the time format to display the instrument clock
        /// </summary>
        TimeFormat,
        /// <summary>
        /// can we set the clock directly
        /// </summary>
        CanSetAdvancedClock,
        /// <summary>
        /// are they in in day light saving
        /// </summary>
        InDST,
        /// <summary>
        /// time zone ID for setting/desetting DST
        /// </summary>
        TimeZoneId,
        /// <summary>
        /// volumetric flow rate at which the pump should be shut off before anything attempts to read data.
        /// </summary>
        FlowFailPoint,
        /// <summary>
        /// the length of the sample point or sample group field width
        /// </summary>
        IDLabelLength,
        /// <summary>
        /// the maximum number of reads the instrument can hold in memory.
        /// </summary>
        MaximumReadingCount,
        /// <summary>
        /// the maximum number of sample points or groups
        /// </summary>
        MaximumSamplePointCount,
        /// <summary>
        /// the maximum number of questions asked of the technician for ID prompts.
        /// </summary>
        MaximumIDQuestionCount,
        /// <summary>
        /// the maximum number of questions asked of the tech. about the site
        /// </summary>
        MaximumSiteQuestionCount,
        /// <summary>
        /// is the instrument MCerts certified
        /// </summary>
        IsMCertsCertified,
        /// <summary>
        /// does it have a flow sensor installed
        /// </summary>
        InternalFlowInstalled,
        /// <summary>
        /// can it control the solenoid
        /// </summary>
        CanControlSolenoid,
        /// <summary>
        /// can it control the pump
        /// </summary>
        CanControlPump,
        /// <summary>
        /// what sort of readings does it support. 
        /// </summary>
        SupportedReadingTypes,
        /// <summary>
        /// can this instrument read channel data direct from the analyser board.
        /// </summary>
        CanReadChannelData,
        /// <summary>
        /// can it reset the analyser back to the default calibration values.
        /// </summary>
        CanRestoreCalToFactory,
        /// <summary>
        /// can it switch the back light on or off
        /// </summary>
        CanControlBackLight,
        /// <summary>
        /// can you set the power off delay time
        /// </summary>
        CanSetPowerOffDelayTime,
        /// <summary>
        /// is the automaticly reducing the back lights brightness enabled
        /// </summary>
        IsAutoDimEnabled,
        /// <summary>
        /// How many seconds of idle before the screen dims
        /// </summary>
        AutoDimDelaySeconds,
        /// <summary>
        /// how long to apply pump power before allowing a power off request
        /// </summary>
        PowerOffPurgeTime,
        /// <summary>
        /// can we ask for residual N
        /// </summary>
        ReadResidualN,
        /// <summary>
        /// Is the instrument connected to Gamsoft.
        /// </summary>
        GamsoftConnected,
        /// <summary>
        /// Can you edit the sample point name readings are logged against.
        /// </summary>
        CanEditID,
        /// <summary>
        /// the temperature that instrument modules that can log temperature are set to.
        /// </summary>
        DefaultRecordTemperature,
        /// <summary>
        /// the ambient pressure that instruments that can log pressure are set to.
        /// </summary>
        DefaultRecordPressure,
        /// <summary>
        /// stores the instrument last read position.
        /// </summary>
        GPSLocation,
        /// <summary>
        /// stores the global position of the instrument.
        /// </summary>
        GPSPosition,
        /// <summary>
        /// offset of the instrument clock from UTC.
        /// </summary>
        TimeZoneOffset,
        /// <summary>
        /// milliseconds between live readings.
        /// </summary>
        MeasurementInterval,
        /// <summary>
        /// seconds over which readings are averaged.
        /// </summary>
        AveragingTime,
        /// <summary>
        /// the reference channel value expected when no gas is present.
        /// </summary>
        ExpectedRefPresent,
        /// <summary>
        /// is barometric pressure measured.
        /// </summary>
        BarometricPressureEnabled,
        /// <summary>
        /// are readings converted to volume.
        /// </summary>
        SetToVol,
    }
}
