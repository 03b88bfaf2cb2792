namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    /// <summary>
    /// Defines the types of reading tags
    /// </summary>
    public enum ReadingTagDataType
    {
        /// <summary>
        /// Integer number
        /// </summary>
        Int = 0,
        /// <summary>
        /// Floating point number
        /// </summary>
        Float = 1,
        /// <summary>
        /// Text
        /// </summary>
        Text = 2,
        /// <summary>
        /// Option (list item)
        /// </summary>
        Option = 3
    }

    /// <summary>
    /// Defines the different RouteItem types
    /// </summary>
    public enum RouteItemTypes
    {
        /// <summary>
        /// An object of the RouteItem class referring to a top level group
        /// </summary>
        TopLevel = 0,
        /// <summary>
        /// An object of the RouteItem class referring to a second level group
        /// </summary>
        SecondLevel = 1,
        /// <summary>
        /// An object of the RouteItem class referring to a sample point group
        /// </summary>
        SamplePoint = 2
    }

    /// <summary>
    /// Defines the current state of the connection to the postgresql database
    /// </summary>
    public enum ServerStatus
    {
        /// <summary>
        /// The connection has not been started
        /// </summary>
        [System.ComponentModel.Description("Idle")]
        
        Idle = 0,
        /// <summary>
        /// Connecting to the database about to test the connection
        /// </summary>
        [System.ComponentModel.Description("Connecting")]
        
        Connecting = 1,
        /// <summary>
        /// Unlike its neighbours, this value carries no summary; its display text comes from the
        /// Description attribute, so changing that text changes what users see for this state.
        /// </summary>
        [System.ComponentModel.Description("Service connection failed")]
        FailedToConnectToService = 2,
        /// <summary>
        /// A connection has been specified but it has not been tested yet, so 
        /// is it a valid connection?
        /// </summary>
        [System.ComponentModel.Description("Could not connect to database")]
        NoDatabaseSpecified = 3,
        /// <summary>
        /// The database connection has been specified
        /// </summary>
        [System.ComponentModel.Description("Database connection specified")]
        ConnectionSpecified = 4,
        /// <summary>
        /// The application detected a test error
        /// </summary>
        [System.ComponentModel.Description("Connection error")]
        DatabaseConnectionError = 5,
        /// <summary>
        /// The database connection test was successful
        /// </summary>
        [System.ComponentModel.Description("Connection is good")]
        ConnectionIsGood = 6,
        /// <summary>
        /// The database exists but does not have any information in the 
        /// tables to check the version of the database schema the application
        /// detected that the database had no content
        /// </summary>
        [System.ComponentModel.Description("Database is empty")]
        DatabaseIsEmpty = 7,
        /// <summary>
        /// The schema information for the database does not match the application's
        /// requirement for a schema
        /// </summary>
        [System.ComponentModel.Description("Schema is out of date")]
        SchemaIsOutOfDate = 8,
        /// <summary>
        /// The database has been initialised but is empty
        /// </summary>
        [System.ComponentModel.Description("Database is initialized and empty")]
        DatabaseInitialisedAndEmpty = 9,
        /// <summary>
        /// The database has been initialised and configured ready for use
        /// </summary>
        [System.ComponentModel.Description("Database is initialized and configured")]
        DatabaseInitialisedAndConfigured = 10,
        /// <summary>
        /// The application has detected an error, and gone offline, the database
        /// can be configured at this point in time the instrument can be used
        /// for a small number of read only functions
        /// </summary>
        [System.ComponentModel.Description("Offline mode")]
        OfflineMode = 11,
        /// <summary>
        /// Configuration and other errors sit after OfflineMode with explicit numbers; new states
        /// should take the next free number instead of being inserted, so that stored or
        /// transmitted values keep their meaning.
        /// </summary>
        [System.ComponentModel.Description("Configuration error")]
        ConfigurationError = 12,
        /// <summary>
        /// Values are not range checked by the enum
        /// itself; an integer above 14 still casts to ServerStatus and simply has no Description
        /// attribute.
        /// </summary>
        [System.ComponentModel.Description("Other error")]
        OtherError = 13,
        /// <summary>
        /// The service is setting up the database
        /// </summary>
        [System.ComponentModel.Description("Database is initializing")]
        DatabaseIsInitializing = 14
    }

    /// <summary>
    /// Assessment rules for instrument measures
    /// </summary>
    public enum TriggerRules
    {
        /// <summary>
        /// Passes if the reading is equal to or greater than the configured limit
        /// </summary>
        Above = 1,
        /// <summary>
        /// Passes if the reading is within the configured limits
        /// </summary>
        Between = 2,
        /// <summary>
        /// Passes if the reading is equal too or smaller than the configured limit
        /// </summary>
        Below = 3,
        /// <summary>
        /// Passes if the reading is outside of the configured limits
        /// </summary>
        OutsideOf = 4
    }

    /// <summary>
    /// Defines the units of measure
    /// </summary>
    public enum UoM
    {
        /// <summary>
        /// Not applicatble or unknown value
        /// </summary>
        N_A = 0,
        /// <summary>
        /// Raw sensor value
        /// </summary>
        Raw = 1,
        /// <summary>
        /// A voltage measure (V)
        /// </summary>
        v = 2,
        /// <summary>
        /// Percentage
        /// </summary>
        Pct = 3,
        /// <summary>
        /// Parts per million
        /// </summary>
        ppm = 4,
        /// <summary>
        /// Parts per billion
        /// </summary>
        ppb = 5,
        /// <summary>
        /// Litres perhour
        /// </summary>
        LMH = 6,
        /// <summary>
        /// Centigrade
        /// </summary>
        C_deg = 7,
        /// <summary>
        /// Fahrenheit
        /// </summary>
        F_deg = 8,
        /// <summary>
        /// Kelvin
        /// </summary>
        K_deg = 9,
        /// <summary>
        /// Millimetre (the equivelent of 1/1000 of a metre)
        /// </summary>
        mm = 10,
        /// <summary>
        /// imperial units measure for accurate depth purposes
        /// </summary>
        Inches = 11,
        /// <summary>
        /// Metres
        /// </summary>
        m = 12,
        /// <summary>
        /// Imperial measure of length 
        /// </summary>
        ft = 13,
        /// <summary>
        /// Cubic metre per hour
        /// </summary>
        m3_h = 14,
        /// <summary>
        /// One second
        /// </summary>
        Seconds = 15,
        /// <summary>
        /// From here to deg the values have no summaries; the names are used as they stand, and
        /// each keeps its explicit number so the mapping between stored integers and units stays
        /// fixed when members are added.
        /// </summary>
        Millibar = 16,
        e3BTU_h = 17,
        MW = 18,
        KW = 19,
        deg = 20,
        /// <summary>
        /// Time or date
        /// </summary>
        Time_Date = 21,
        /// <summary>
        /// Metres per second
        /// </summary>
        m_s = 22,
        /// <summary>
        /// Litres per hour
        /// </summary>
        l_h = 23,
        /// <summary>
        /// Inches of Mercury
        /// </summary>
        Hg = 24,
        /// <summary>
        /// Inches of water
        /// </summary>
        H2O = 25,
        /// <summary>
        /// Standard cubic foot per minute
        /// </summary>
        SCFM = 26,
        /// <summary>
        /// Presuure in absolute terms
        /// </summary>
        PPATA = 27,
        /// <summary>
        /// Kilopascals
        /// </summary>
        KPA = 28,
        /// <summary>
        /// Atmosphere 
        /// </summary>
        AT = 29,
        /// <summary>
        /// Feet of fresh water
        /// </summary>
        FSW = 30,
        /// <summary>
        /// Metres of fresh water
        /// </summary>
        MSW = 31,
        /// <summary>
        /// Pounds per square Inch
        /// </summary>
        PSI = 32,
        /// <summary>
        /// Watter vapour
        /// </summary>
        rH = 33,
        /// <summary>
        /// Acidity or alkalinity - Henry Power of Hydrogen
        /// </summary>
        pH = 34,
        /// <summary>
        /// Bar
        /// </summary>
        Bar = 35,
        /// <summary>
        /// The last three units were appended after Bar with increasing numbers; further units
        /// should continue from 39 rather than reuse a gap, because a reused number would silently
        /// change the unit of already stored readings.
        /// </summary>
        PPMSEV = 36,
        Watt = 37,
        Minutes = 38
    }

    /// <summary>
    /// Defines the various user permissions in the database
    /// </summary>
    public enum UserPermission
    {

        /// <summary>
        /// A user with the permission UploadToInstrument
        /// </summary>
        UploadToInstrument = 1,
        /// <summary>
        /// A user with the permission DownloadFromInstrument
        /// </summary>
        DownloadFromInstrument = 2,
        /// <summary>
        /// A user with the permission ExportReadings
        /// </summary>
        ExportReadings = 3,
        /// <summary>
        /// A user with the permission ImportData
        /// </summary>
        ImportData = 4,
        /// <summary>
        /// A user with the permission CreateID
        /// </summary>
        CreateID = 5,
        /// <summary>
        /// A user with the permission EditID
        /// </summary>
        EditID = 6,
        /// <summary>
        /// A user with the permission DeleteID
        /// </summary>
        DeleteID = 7,
        /// <summary>
        /// A user with the permission CreateSLG
        /// </summary>
        CreateSLG = 8,
        /// <summary>
        /// A user with the permission EditSLG
        /// </summary>
        EditSLG = 9,
        /// <summary>
        /// A user with the permission DeleteSLG
        /// </summary>
        DeleteSLG = 10,
        /// <summary>
        /// A user with the permission CreateTLG
        /// </summary>
        CreateTLG = 11,
        /// <summary>
        /// A user with the permission EditTLG
        /// </summary>
        EditTLG = 12,
        /// <summary>
        /// A user with the permission DeleteTLG
        /// </summary>
        DeleteTLG = 13,
        /// <summary>
        /// A user with the permission CreateRoute
        /// </summary>
        CreateRoute = 14,
        /// <summary>
        /// A user with the permission EditRoute
        /// </summary>
        EditRoute = 15,
        /// <summary>
        /// A user with the permission DeleteRoute
        /// </summary>
        DeleteRoute = 16,
        /// <summary>
        /// A user with the permission CreateTech
        /// </summary>
        CreateTech = 17,
        /// <summary>
        /// A user with the permission EditTech
        /// </summary>
        EditTech = 18,
        /// <summary>
        /// A user with the permission DeleteTech
        /// </summary>
        DeleteTech = 19,
        /// <summary>
        /// A user with the permission CreateGasMix
        /// </summary>
        CreateGasMix = 20,
        /// <summary>
        /// A user with the permission EditGasMix
        /// </summary>
        EditGasMix = 21,
        /// <summary>
        /// A user with the permission DeleteGasMix
        /// </summary>
        DeleteGasMix = 22,
        /// <summary>
        /// A user with the permission ApproveUser
        /// </summary>
        ApproveUser = 23,
        /// <summary>
        /// A user with the permission EditUser
        /// </summary>
        EditUser = 24,
        /// <summary>
        /// A user with the permission DeleteUser
        /// </summary>
        DeleteUser = 25,
        /// <summary>
        /// A user with the permission ManageUserPW
        /// </summary>
        ManageUserPW = 26,
        /// <summary>
        /// A user who may see the technicians' PINs
        /// </summary>
        ACCESS_TECH_PIN = 27
    }

    /// <summary>
    /// Status errors reported for an instrument. Numbering starts at 0, so BatteryPctOutofBounds is
    /// also the default value of an uninitialised field of this type, and a zero cannot by itself
    /// be told apart from "no value set".
    /// </summary>
    public enum MelletorInstrumentStatusError
    {
        /// <summary>
        /// These values are plain sequential integers, not bit flags, so several errors at once
        /// cannot be combined into one value; a set of errors has to be held as a collection.
        /// </summary>
        BatteryPctOutofBounds = 0,
        InvalidLanguageCode = 1,
        MemoryUsedPctOutofBounds = 2,

        /// <summary>
        /// The blank line above does not change numbering; the values continue from 3 because every
        /// member is numbered explicitly.
        /// </summary>
        InvalidLastServiceDate = 3,
        InvalidNextServiceDate = 4,
        ReadingCountOutofBounds = 5,
        SamplePointCountOutofBounds = 6,
        InvalidRecentReadingTime = 7,
        InvalidGPSState = 8,
        InvalidBlueToothMode= 9,
        InvalidWifiMode = 10,
        /// <summary>
        /// CellVoltageOutOfBounds is the highest value at 11; new errors should take 12 onwards so
        /// existing numbers keep their meaning.
        /// </summary>
        CellVoltageOutOfBounds =11
    }
}
