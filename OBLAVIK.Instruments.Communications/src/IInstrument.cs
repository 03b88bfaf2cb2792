using OBLAVIK.Instruments.Communications.MelletorProtocol;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Instruments.Communications.Data;
using InstrumentConfiguration = OBLAVIK.Instruments.Communications.Data.InstrumentConfiguration;
using OBLAVIK.Instruments.Communications.SamplePoints;
using OBLAVIK.Melletor.GasAnalyserManager.Data;

namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Handler signature for the Removed event; the args carry which device was dropped from the
    /// known list.
    /// </summary>
    public delegate void InstrumentRemovedHandler(object sender, InstrumentRemovedEventArgs device);

    /// <summary>
    /// Common contract every analyser family implements, so callers can drive any instrument
    /// without knowing its wire protocol.
    /// </summary>
    public interface IInstrument
    {
        /// <summary>
        /// Event raised when an instrument disappears form the list of known devices
        /// </summary>
        event InstrumentRemovedHandler Removed;

        /// <summary>
        /// Connect to the A3, This method shall also collect instrument information, file versions and calibration values, this collection may be synchronous or asynchronous,on return this call to Connect will also have returned in the same state.
        /// Synchronous Connections will block the calling thread until they are complete.
        /// Asynchronous Connections shall run their own threads and return to the caller as soon as possible.
        /// </summary>
        /// <returns>True if Connection was established else False</returns>
        Task<Boolean> ConnectAsync();

        /// <summary>
        /// Disconnect the instrument from the Host.
        /// This method once called shall ensure all management threads are stopped and Instrument Information shall be cleared.
        /// </summary>
        void Disconnect();

     
        /// <summary>
        /// A boxed copy of the latest instrument information
        /// </summary>
        InstrumentInformation Information { get; set; }

        /// <summary>
        /// provided for compatibility to GNSS Classes Already developed as part of the Melletor Boomer project. 
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken);

        /// <summary>
        /// True while the instrument is connected to the Host.
        /// </summary>
        bool IsConnected { get; }


        /// <summary>
        ///     Collects Instrument Information From the Datalogger, this call is blocking until it returns.
        /// </summary>
        /// <param name="cancellationToken">
        ///     Used to cancel the collection of the Instrument information, Cancels can be requested
        ///     from another thread.
        /// </param>
        /// <returns>Instrument Information Class that represents a boxed copy of the current state of the instrument.</returns>
        /// <remarks>
        ///     Collection of statuses may not occur instantaneously, however, on return the class can be considered a single snap
        ///     shot of the current state of the instrument.
        /// </remarks>
        Task<InstrumentStatus> GetStatusAsync(CancellationToken cancellationToken);


        /// <summary>
        ///     Used to Set the current time of the Instrument.
        /// </summary>
        /// <param name="time">
        ///     The current time that shall be set
        ///     <remarks>No timezone conversions are implemented within the code,</remarks>
        /// </param>
        /// <param name="cancellationToken">
        ///     Used to cancel the set time command, Cancels can be requested
        ///     from another thread.
        /// </param>
        /// <returns>True if the time was set else false</returns>
        /// <exception cref="NotImplementedException">
        /// Instruments that do not support time setting will return this exception
        /// </exception>
        Task<bool> SetCurrentTimeAsync(DateTime time, CancellationToken cancellationToken);


        /// <summary>
        ///     Used to read the instruments current time.
        /// </summary>
        /// <param name="cancellationToken">
        ///     Used to cancel the get time command, Cancels can be requested
        ///     from another thread.
        /// </param>
        /// <returns>
        ///     The current Time set in the instrument.
        ///     <remarks>No timezone conversions are implemented within the code,</remarks>
        /// </returns>
        /// <exception cref="NotImplementedException">
        /// Instruments that do not support time reading will return this exception
        /// </exception>
        Task<DateTime> GetCurrentTimeAsync(CancellationToken cancellationToken);


        /// <summary>
        ///     Requests that the instrument change the state of a single output controlled by the instrument.
        /// </summary>
        /// <param name="output"> The Output to Control </param>
        /// <param name="newState"> The State the output is to go to </param>
        /// <param name="cancellationToken">
        ///     Cancellation token used to cancel the request.
        ///     Cancels can be requested from another thread.
        /// </param>
        /// <returns>True if the state of the output was changed, else false</returns>
        /// <exception cref="InstrumentNotSupportedException">The device doesn't support the specifies output</exception>
        Task<bool> ControlOutputAsync(DigitalOutputs output, DigitalStates newState,
            CancellationToken cancellationToken);
        
        /// <summary>
        /// Separate from ControlOutputAsync so an implementation can run pump switching through its
        /// own command path.
        /// </summary>
        Task<bool> TurnOnOffPump(DigitalOutputs output, DigitalStates newState, CancellationToken cancellationToken);

        /// <summary>
        /// Counterpart of TurnOnOffPump for the solenoid outputs, Solenoid1 and Solenoid2.
        /// </summary>
        Task<bool> TurnOnOffSolenoid(DigitalOutputs output, DigitalStates newState,
            CancellationToken cancellationToken);

        /// <summary>
        ///     Requests that the instrument change the state of a single output controlled by the instrument.
        /// </summary>
        /// <param name="output"> The Output to Control </param>
        /// <param name="newState"> The State the output is to go to </param>
        /// <param name="cancellationToken">
        ///     Cancellation token used to cancel the request.
        ///     Cancels can be requested from another thread.
        /// </param>
        /// <returns>True if the state of the output was changed, else false</returns>
        /// <exception cref="InstrumentNotSupportedException">the device doesn't support the specifies output</exception>
        /// <exception cref="ArgumentOutOfRangeException">The output only accepts a single bit to set not multiple bits.</exception>
        Task<bool> ControlOutputAsync(DigitalOutputs output, ushort newState, CancellationToken cancellationToken);

        /// <summary>
        /// The data argument is untyped; its expected shape depends on the ControlCommands value
        /// passed.
        /// </summary>
        Task<bool> ControlDeviceAsync(ControlCommands output, Object data, CancellationToken cancellationToken);

        /// <summary>
        /// Copies down the latest complete event log, will always be 100% if not cancelled.
        /// </summary>
        /// <param name="percent">Progress indicator, cumulative % complete of all events collected</param>
        /// <param name="cancellationToken">Used to cancel the function execution asynchronously.</param>
        /// <returns>Event log containing all entries in the event log.</returns>
        /// <exception cref="OperationCanceledException">If the Cancellation token is set during download</exception>
        Task<EventLog> GetEventLogAsync(IProgress<int> percent, CancellationToken cancellationToken);

        /// <summary>
        /// Copies down the list of all channels supported by the analyser, 
        /// channels define properties that can be read from the instrument.
        /// Together with the the GetReadings Call it can be used to read individual channel readings from the instrument
        /// </summary>
        /// <param name="cancellationToken">Used to cancel the function execution asynchronously.</param>
        /// <returns>List of Channels</returns>
        /// <exception cref="G5000BadResponseException">If an unexpected response is returned</exception>
        /// <exception cref="G5000NoResponseException">If after multiple retries the device fails to send a response</exception>
        /// <remarks>Not all Channels are available for all get readings calls</remarks>
        Task<List<Channel>> GetChannelsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Collects all readings from the specified channels of the type provided.
        /// </summary>
        /// <param name="channels">A List of nominal channels to collect data for.</param>
        /// <param name="readingTypes">A set of reading modes that indicates the type of data to collect for the selected channels</param>
        /// <param name="cancellationToken">  Used to cancel the function execution asynchronously.</param>
        /// <returns>List of Channel Readings from the instrument</returns>
        /// <exception cref="G5000BadResponseException">If an unexpected response is returned</exception>
        /// <exception cref="G5000NoResponseException">If after multiple retries the device fails to send a response</exception>
        /// <remarks>Not all reading types are available on all channels available on the instrument.</remarks>
        Task<List<ChannelReading>> GetChannelReadingsAsync(List<Int32> channels, ChannelReadingTypes readingTypes,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns an IFirmwareUpdate object that carries out the update; this call only prepares
        /// the instrument for it.
        /// </summary>
        Task<IFirmwareUpdate> PrepareForFirmwareUpdateAsync(
            FirmwareUpdateConfiguration configuration,
            CancellationToken token);

        /// <summary>
        /// MemoryAreas is a flags enum, so several areas can be combined in one call; All is zero
        /// and cannot be tested with HasFlag.
        /// </summary>
        Task<bool> DeleteMemoryAreaAsync(MemoryAreas areas, CancellationToken token);

        /// <summary>
        /// Reads how sample points are grouped on the instrument before any sample points are
        /// written.
        /// </summary>
        Task<SamplePointOrganisation> GetSamplePointOrganisationAsync(CancellationToken token);

        /// <summary>
        /// Progress reports an int here, unlike the CommunicationProgress used by the other write
        /// calls.
        /// </summary>
        Task<int> WriteSamplePointsCollectionAsync(SamplePointDataSet dataSet, IProgress<int> progress,
            CancellationToken token);

        /// <summary>
        /// Writes the group hierarchy rather than individual points; the returned count depends on
        /// the implementation.
        /// </summary>
        Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList,
            IProgress<CommunicationProgress> progress, CancellationToken token);

        /// <summary>
        /// Flags select which debug channels the instrument emits; the returned byte is the
        /// instrument's reply.
        /// </summary>
        Task<byte> DebugOutputControlAsync(uint flags);

        /// <summary>
        /// blockSize sets the transfer chunk size; fileMode decides how the remote file is created
        /// or opened.
        /// </summary>
        Task<int> WriteFileAsync(string filename, string remoteTargetFile, FileMode fileMode, int blockSize,
            IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);

        /// <summary>
        /// Copies a remote file to a local path, reporting progress per block.
        /// </summary>
        Task<int> ReadFileAsync(string remoteFilename, string localFilename, IProgress<CommunicationProgress> progress,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes no cancellation token, so a started delete cannot be cancelled by the caller.
        /// </summary>
        Task<int> DeleteFileAsync(string remoteFilename);

        /// <summary>
        /// Returns the instrument's position as last known to it.
        /// </summary>
        Task<LocationInformation> GetLocationAsync();

        /// <summary>
        /// The cancellation token sits before resetMeasured, which is the opposite of every other
        /// method's parameter order, so check argument order when calling.
        /// </summary>
        Task<ReadingSet> GetReadingsAsync(IProgress<CommunicationProgress> progress, CancellationToken cancellationToken,
            bool resetMeasured);
        
        /// <summary>
        /// Lists the modules fitted to the instrument, such as sensors and control boards.
        /// </summary>
        Task<ModulesList> GetInstalledModulesAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Returns only success or failure; any GPS settings read are kept by the implementation.
        /// </summary>
        Task<Boolean> GetGpsConfigurationAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Reads the whole configuration as one snapshot; values are indexed by ConfigurationId.
        /// </summary>
        Task<InstrumentConfiguration> GetConfigurationAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns a count from the write rather than a bool.
        /// </summary>
        Task<int> SetConfigurationAsync(InstrumentConfiguration configuration, CancellationToken cancellationToken);
        
        /// <summary>
        /// Result is keyed first by one byte and then by another, holding raw config values read
        /// from the named file.
        /// </summary>
        Task<Dictionary<byte, Dictionary<byte, Object>>> GetConfigValuesAsync(string file, CancellationToken Token);

        /// <summary>
        /// passes the raw packet to the module, a Packet is a fully assembled and validate frame from SPC400 or SPC Modbus
        /// </summary>
        /// <param name="moduleAddress">Data address of the module</param>
        /// <param name="rawPacket">The data to pass to the module</param>
        /// <returns>Byte array containing module response</returns>
        Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte[] rawPacket);
        
        /// <summary>
        /// Helper Function to create the required byte SPC400 packet for module passthrough from the command id and data
        /// </summary>
        /// <param name="moduleAddress">Data address of the module</param>
        /// <param name="commandId">the message command request</param>
        /// <param name="commandData">the Data assoctiated with the message</param>
        /// <returns>The raw response data from the device</returns>
        Task<byte[]> ModulePassThroughAsync(byte moduleAddress, byte commandId, byte[] commandData);

        /// <summary>
        /// Writes the technician list and returns the number written.
        /// </summary>
        Task<Int32> WriteTechniciansAsync(List<Technician> list, IProgress<CommunicationProgress> progress,
            CancellationToken cancellationToken);

        /// <summary>
        /// Reads back the technicians stored on the instrument.
        /// </summary>
        Task<List<Technician>> ReadTechniciansAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The object that the users can add command handlers to, allowing them to react to information sent by the instrument.
        /// </summary>
        /// <remarks>Some instruments cannot support this and will return null.</remarks>
        Object InstrumentCommandHandler { get; }


        /// <summary>
        /// Read tablular data from the instrument database
        /// </summary>
        /// <param name="table">The table name</param>
        /// <param name="whereClause">fully stated where clause</param>
        /// <param name="maxRecords">The maximum number of records to retrieve</param>
        /// <param name="offset">Number of records to offset the return by</param>
        /// <returns>Table with all results in it.</returns>
        Task<DataTable> ReadTable(string table, string whereClause, int maxRecords, int offset);

        /// <summary>
        /// Execute the specified command on the instruments sql server
        /// </summary>
        /// <param name="sql">Fully stated SQL command</param>
        /// <returns>Number of Rows Affected by command execution</returns>
        Task<int> ExecuteCommandSQL(string sql);

        /// <summary>
        /// Execute a result returning command on the instrument SQL server
        /// </summary>
        /// <param name="sql">A fully stated SQL query statement</param>
        /// <returns>A DataTable containing all the records that the SQL query collected.</returns>
        Task<DataTable> ExecuteCommandSQLQuery(string sql);

        /// <summary>
        /// Uploads a standard datatable to the instrument without mapping
        /// </summary>
        /// <param name="dataTable">A legacy format datatable, expecting to have the exact column namings and types used. </param>
        /// <returns>number of rows updated by the call.</returns>
        Task<int> UploadData(DataTable dataTable);

        /// <summary>
        /// Reports the versions of the firmware and software components installed.
        /// </summary>
        Task<List<ComponentVersion>> GetComponentVersionsAsync();

        /// <summary>
        /// Reads the gas mixes stored on the instrument.
        /// </summary>
        Task<List<GasMix>> ReadGasMixesAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// With replaceExisting set, the stored mixes are replaced instead of added to.
        /// </summary>
        Task<Int32> WriteGasMixesAsync(IList<GasMix> mixes, bool replaceExisting, IProgress<CommunicationProgress> progress,
            CancellationToken cancellationToken);

        /// <summary>
        /// Writes sampling routes; the routes reference sample points, so those must already be on
        /// the instrument.
        /// </summary>
        Task<int> WriteRoutesAsync(IList<SamplingRoute> routes, IProgress<CommunicationProgress> progress, CancellationToken cancellationToken);

        /// <summary>
        /// Writes alarm and target settings for sample points.
        /// </summary>
        Task<Int32> WriteGenericAlarmsAsync(List<AlarmTargetSetting> Alarms, IProgress<CommunicationProgress> progress, CancellationToken token);

        /// <summary>
        /// Clears stored readings and returns the count reported.
        /// </summary>
        Task<Int32> DeleteReadings(IProgress<CommunicationProgress> progress, CancellationToken token);

        /// <summary>
        /// Clears stored sample points; routes and readings that refer to them may be affected on
        /// the instrument.
        /// </summary>
        Task<Int32> DeleteSamplePoints(IProgress<CommunicationProgress> progress, CancellationToken token);
    }
}
