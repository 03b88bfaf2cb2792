/*
 * Builds the request payload for a channel calibration. It holds the channel id and the command
 * byte, then a seven-byte timestamp for zero, span and save commands, and a four-byte float target
 * for span commands. The constructor sizes and fills the buffer in one pass, and ToBytes returns
 * it.
 */
using System;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Bits 0 to 2 pick the calibration set and bits 4 and 5 pick zero or span, so codes are
    /// combined, e.g. User | Span = 0x21. Codes from 0xc0 up are tested as whole values.
    /// </summary>
    [Flags]
    public enum CalibrateCommand : byte
    {
        Cancel = 0x00,
        User = 0x01,
        Agent = 0x02,
        Manufacturing = 0b100,
        
        Zero = 0b10000,
        Span = 0b100000,

        RestoreToAgentCalibration = 0xc0,
        RestoreToFactoryCalibration = 0xd0,
        Free = 0b11100000,
        Save = 0xf0
    }

    public class CalibrateChannel : Command
    {
        public const byte AllChannels = 0xff;
        public byte ChannelId { get; set; }
        public CalibrateCommand Command { get; set; }
        public DateTime? TimeStamp { get; set; }
        public float? SpanTarget { get; set; }
        
        public CalibrateChannel(byte channelId, CalibrateCommand command, DateTime? timeStamp, float? spanTarget)
        {
            ChannelId = channelId;
            Command = command;
            TimeStamp = timeStamp;
            SpanTarget = spanTarget;

            // Worked sizes: Cancel or Free gives 2 bytes, User | Zero (0x11) gives 9, User | Span
            // (0x21) gives 13 and Save gives 9.
            int len = 2;
            // Save is checked first because 0xf0 also carries the Zero and Span bits; without the
            // check it would be sized as a span command and get the extra four bytes. The other
            // whole codes (0xc0-0xe0) carry no timestamp, whatever Zero or Span bits they hold.
            if (command == CalibrateCommand.Save)
                len += 7;
            else if ((command & CalibrateCommand.RestoreToAgentCalibration) != CalibrateCommand.RestoreToAgentCalibration &&
                     ((command & CalibrateCommand.Zero) != 0 ||
                      (command & CalibrateCommand.Span) != 0))
            {
                len += 7;
                if ((command & CalibrateCommand.Span) != 0)
                    len += 4;
            }
            Data = new byte[len];
            Data[0] = channelId;
            Data[1] = (byte)command;
            // This test repeats the sizing above; if the two drift apart, the writes below go past
            // the end of the buffer.
            if (command == CalibrateCommand.Save ||
                ((command & CalibrateCommand.RestoreToAgentCalibration) != CalibrateCommand.RestoreToAgentCalibration &&
                 ((command & CalibrateCommand.Zero) != 0 || 
                  (command & CalibrateCommand.Span) != 0)))
            {
                // A null timestamp leaves bytes 2 to 8 at zero. The year takes two bytes, low byte
                // first, then one byte each from month to second.
                if (timeStamp.HasValue)
                {
                    Data[2] = (byte)(timeStamp.Value.Year & 0xff);
                    Data[3] = (byte)(timeStamp.Value.Year >> 8);
                    Data[4] = (byte)timeStamp.Value.Month;
                    Data[5] = (byte)timeStamp.Value.Day;
                    Data[6] = (byte)timeStamp.Value.Hour;
                    Data[7] = (byte)timeStamp.Value.Minute;
                    Data[8] = (byte)timeStamp.Value.Second;
                }
                if (command != CalibrateCommand.Save &&
                    (command & CalibrateCommand.Span) != 0)
                {
                    // Span codes need spanTarget set, as .Value on a null float? throws. The float
                    // fills bytes 9 to 12 in BitConverter's machine byte order.
                    Array.Copy(BitConverter.GetBytes(spanTarget.Value), 0,
                        Data, 9, 4);
                }
            }
        }

        public CalibrateChannel(byte[] receivedData)
        {
            
        }

        public byte[] ToBytes()
        {
            return Data;
        }
    }
}
