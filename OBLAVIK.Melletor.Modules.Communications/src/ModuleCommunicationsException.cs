using System;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{
    /// <summary>
    /// Exceptions relating to the Modules.Communications library
    /// </summary>
    public class ModuleCommunicationsException : Exception
    {
        /// <summary>
        /// Gets a value indicating the error code returned by the module for the command
        /// </summary>
        public byte ErrorCode { get; internal set; }

        /// <summary>
        /// Gets a value indicating the status code of the response from the module
        /// </summary>
        public PacketStatuses StatusCode { get; internal set; }

        /// <summary>
        /// Gets a value indicating the type of command that generating the exception
        /// </summary>
        public CommandCode CommandId { get; internal set; }

        /// <summary>
        /// ErrorCode is the module's own code for the command; StatusCode says how the exchange
        /// failed, and defaults to Unintialised when no packet status applies.
        /// </summary>
        public ModuleCommunicationsException(CommandCode commandId, string message, byte errorCode, PacketStatuses statusCode = PacketStatuses.Unintialised, Exception inner = null) : base(message, inner)
        {
            // All three values are kept on the exception so callers can branch on them without
            // parsing the message.
            this.CommandId = commandId;
            this.ErrorCode = errorCode;
            this.StatusCode = statusCode;
        }
    }
}
