namespace OBLAVIK.Melletor.Modules.Communications
{
    using Commands;

    namespace Data
    {
        public class BatteryBasicResponse : Command
        {
            /// <summary>
            /// Command this response is for
            /// </summary>
            public BatteryCommand Command { get; set; }

            /// <summary>
            /// Result of the read / write operation
            /// </summary>
            public BatteryResult Result { get; set; }

            /// <summary>
            /// Needs at least 2 bytes: command, then result.
            /// </summary>
            public BatteryBasicResponse(byte[] response)
            {
                // The raw reply is kept in Data next to the decoded fields.
                this.Data = response;
                this.Command = (BatteryCommand)response[0];
                this.Result = (BatteryResult)response[1];
            }
        }
    }
}
