namespace OBLAVIK.Instruments.Communications
{
    using OBLAVIK.Instruments.Communications.Data;
    using OBLAVIK.Instruments.Communications.SamplePoints;
    using OBLAVIK.Melletor.GasAnalyserManager.Data;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Abstract base class implemented by protocols dealing with specific brands/model of instrument, 
    /// consisting of a set of functions to communicate with and control the instrument
    /// </summary>
    public abstract partial class Instrument : IInstrument
    {
        /// <summary>
        /// Information structure of the instrument.
        /// </summary>
        public InstrumentInformation Information { get; set; }

        /// <summary>
        /// Gets or sets the IsConnected property, which is defined in the IInstrument interface
        /// </summary>
        /// <value>true = connected</value>
        public abstract bool IsConnected { get; set; }

        /// <summary>
        /// Gets hold of the <see cref="GetInformationAsync" /> method, which is defined in the IInstrument 
        /// interface. The method returns <see cref="InstrumentInformation" /> structure but in a 
        /// NON BLOCKING way.
        /// </summary>
        /// <returns>Task Object.</returns>
        /// <param name="cancellationToken">The Cancellation Token.</param>
        public abstract Task<InstrumentInformation> GetInformationAsync(CancellationToken cancellationToken);

        /// <summary>
        /// (Not in use)
        /// </summary>
        public event InstrumentRemovedHandler Removed;

        /// <summary>
        /// Writes the sample point configuration to instrument.
        /// </summary>
        /// <returns>Task&lt;int&gt;.</returns>
        /// <param name="topLeveLGroupList">Top leve l group list.</param>
        /// <param name="progress">Progress.</param>
        /// <param name="token">Token.</param>
        public Task<int> WriteSamplePointConfigurationAsync(TopLevelGroupList topLeveLGroupList, IProgress<CommunicationProgress> progress, CancellationToken token)
        {
            // Returns a completed task with zero and never contacts the instrument; derived
            // protocols inherit this unless the base class is extended elsewhere.
            return (Task.FromResult<int>(0));
        }

        /// <summary>
        /// Gets a list of component versions in the instrument
        /// </summary>
        /// <returns></returns>
        public Task<List<ComponentVersion>> GetComponentVersionsAsync()
        {
            // Always yields a new empty list, so callers must treat an empty result as "no
            // versions reported" rather than as an error.
            return Task.Run(() => { return new List<ComponentVersion>(); });
        }
    }
}
