namespace OBLAVIK.Instruments.Communications
{
    using System;

    /// <summary>
    /// Instrument communications exception class.
    /// </summary>
    /// <seealso cref="System.Exception" />
    public class InstrumentCommunicationsException : Exception
    {
        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the last command id.
        /// </summary>
        /// <value>The command.</value>
        public byte LastCommandId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="InstrumentCommunicationsException"/> class.
        /// </summary>
        /// <param name="errorCode">Error code.</param>
        /// <param name="message">Message.</param>
        public InstrumentCommunicationsException(int errorCode, byte command, string message = "") : base(message) 
        {
            // The error code and the id of the last command sent travel together, so a handler can
            // tell which request the failure belongs to.
            ErrorCode = errorCode;
            // Only a byte is kept, so command ids are limited to the range 0 to 255.
            LastCommandId = command;
        }
    }
}
