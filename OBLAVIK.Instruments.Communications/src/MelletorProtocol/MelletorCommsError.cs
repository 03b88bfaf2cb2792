namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
    /// <summary>
    /// A plain holder for an error message; it is not an Exception and is never thrown.
    /// </summary>
    public class MelletorCommsError
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MelletorCommsError"/> class.
        /// </summary>
        /// <param name="message">Message.</param>
        public MelletorCommsError(string message = null)
        {
            // The message defaults to null, not to an empty string.
            this.Message = message;
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }
    }
}
