using OBLAVIK.Melletor.GasAnalyserManager.Data;


namespace OBLAVIK.Instruments.Communications
{
    /// <summary>
    /// Describes one measurement channel of a device, with its range and the units used to show and
    /// to store its readings.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Unique identifier for the channel on the current device.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Label for the channel. It is important that this label is unique.     
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Minimum value for the Channel.
        /// </summary>
        public double Minimum { get; set; }

        /// <summary>
        /// Maximum value for the Channel.
        /// </summary>
        public double Maximum { get; set; }

        /// <summary>
        ///ModuleId from which the channel reads data.
        /// </summary>
        public byte ModuleId { get; set; }

        /// <summary>
        /// What the channel is reading.
        /// </summary>
        public ChannelReadingTypes[] ReadingTypes { get; set; }

        /// <summary>
        /// The UoM used to present the data into an IReading.
        /// </summary>
        public Unit DisplayUoM { get; set; }

        /// <summary>
        /// The UoM in which the data is stored internally and sent to the next level GA.
        /// </summary>
        public Unit InternalUoM { get; set; }

        public override string ToString()
        {
            // Shows the display unit only, so two channels that differ only in internal unit print
            // the same text.
            return $"{Id}:{Name}({DisplayUoM}) {Minimum} to {Maximum}";
        }
    }
}
