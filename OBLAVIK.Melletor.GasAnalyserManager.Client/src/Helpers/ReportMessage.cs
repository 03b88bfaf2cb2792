using OBLAVIK.Melletor.GasAnalyserManager.Client.Services;
namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Helpers
{
    /// <summary>
    /// A report message produced during an instrument activity.
    /// </summary>
    public class ReportMessage
    {
        /// <summary>
        /// Gets or sets the type of the message.
        /// </summary>
        public ActivityResults MessageType { get; set; }

        /// <summary>
        /// Gets or sets the message text.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportMessage"/> class.
        /// </summary>
        /// <param name="messageType">The type of the message.</param>
        /// <param name="message">The message text.</param>
        public ReportMessage(ActivityResults messageType, string message)
        {
            // The type decides how the message is shown in the activity report list, together with
            // the text.
            MessageType = messageType;
            Message = message;
        }
    }
}
