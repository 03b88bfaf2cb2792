using System;
using System.IO;
using OBLAVIK.Instruments.Communications.DataTypes;
using System.Collections.Generic;
using OBLAVIK.Instruments.Communications;
namespace OBLAVIK.Instruments.Communications.IncaProtocol{
	/// <summary>
	/// Describes instrument capabilites and restrictions
	/// </summary>
	public class Capabilities
	{

		public const uint CAN_GET_CAPABILITES				= 0x00000001;
        public const uint CAN_SETIDFORMAT = 0x00000001;
        /// <summary>
        /// If set then GELGET_CD is supported
        /// </summary>
        public const uint CAN_GETCHANNELDATA = 0x00000001;
        /// <summary>
        /// If set then GETDATAFORMAT is supported
        /// </summary>
        public const uint CAN_GETDATAFORMAT = 0x00000001;
        /// <summary>
        /// If set then both GET_SITEIDS and SET_SITEIDS are supported
        /// </summary>
        public const uint CAN_GETSET_SITEIDS = 0x00000002;
		/// <summary>
		/// If set then GETCHANNELDATA (extended form) is supported.
		/// </summary>
		public const uint CAN_GET_EXTENDED_CD				= 0x00000004;

		/// <summary>
		/// If set then instr supports extended units of Measure
		/// </summary>
		public const uint CAN_GET_UNITS_ES					= 0x00000008;
		/// <summary>
		/// If set then GETSITESTATUS may return location IDs greater than 9
		/// </summary>
		public const uint CAN_GET_EXTENDED_SS				= 0x00000010;
		/// <summary>
		/// If set then instrument can be used with an ALTERNATE" editor
		/// </summary>
		public const uint CAN_ALTKEYPAD_1					= 0x00000020;
		/// <summary>
		/// If set then instrument can accept "press and hold" keypad requests
		/// </summary>
		public const uint CAN_PRESS_AND_HOLD				= 0x00000040;

		/// <summary>
		/// If set this bit implies that the instrument cannot support the
		/// SET_SITEIDS, GET_SITEIDS or the SET_PID opcodes allowing the host
		/// system to avoid.
		/// </summary>
		public const uint CANNOT_GETSET_IDS					= 0x00000080;
        /// <summary>
        /// Bit values for FeatureSupportFlags: V3 is bit 0 and SiteField is bit 1. The property is
        /// a uint, so testing it against these needs a cast.
        /// </summary>
        [Flags]
        public enum FeatureSupportFlag : int
        {
            V3          = 1,
            SiteField   = 1 << 1,
        }

        byte[] data;
        int length;

        /// <summary>
        /// Defaults used when no reply is parsed. All PID and SID counts and channel numbers are
        /// zero.
        /// </summary>
        public Capabilities()
        {
            MaxNoOfEvents = 271;
            MaxNoOfReadings = 1000;
            FeatureSupportFlags = 0;
            MaxNoOfPIDs = 0;
            PIDTitleChannelNumber = 0;
            PIDIndexChannelNumber = 0;
            MaxNoOfSIDs = 0;
            SIDIndexChannelNumber = 0;
            SIDTitleChannelNumber = 0;
        }

        /// <summary>
        /// Reply layout: events (2 bytes), readings (2), feature flags (4), PID count (2), PID
        /// title and index channels (1 each), then an optional 4-byte SID block. The first 12 bytes
        /// must be present, and iLen is checked only for the SID block.
        /// </summary>
        public Capabilities(byte[] cp, int iLen)
        {
            var i = 0;
            MaxNoOfEvents = MaxNoOfEvents.FromBytes(cp[i + 1], cp[i]); i += 2;
            MaxNoOfReadings = MaxNoOfReadings.FromBytes(cp[i + 1], cp[i]); i += 2;
            FeatureSupportFlags = FeatureSupportFlags.FromBytes(cp[i + 3], cp[i + 2], cp[i + 1], cp[i]); i += 4;
            MaxNoOfPIDs = MaxNoOfPIDs.FromBytes(cp[i + 1], cp[i]); i += 2;
            PIDTitleChannelNumber = cp[i];i++;
            PIDIndexChannelNumber = cp[i];i++;

            // The SID block is read only if 4 more bytes fit within iLen. iLen 12 leaves the SID
            // fields at zero, while iLen 16 reads them.
            if (i + 4 <= iLen)
            {
                MaxNoOfSIDs = MaxNoOfSIDs.FromBytes(cp[i + 1], cp[i]); i += 2;
                SIDTitleChannelNumber = cp[i];i++;
                SIDIndexChannelNumber = cp[i];i++;
            }
            else
            {
                MaxNoOfSIDs = 0;
                SIDIndexChannelNumber = 0;
                SIDTitleChannelNumber = 0;
            }

        }

		public ushort MaxNoOfEvents { get; private set; }

        public ushort MaxNoOfReadings { get; private set; }

		public uint FeatureSupportFlags { get; internal set; }

		public ushort MaxNoOfPIDs { get; private set; }

		public byte PIDTitleChannelNumber { get; private set; }

		public byte PIDIndexChannelNumber { get; private set; }

        public ushort MaxNoOfSIDs { get; private set; }

        public byte SIDTitleChannelNumber { get; private set; }

        public byte SIDIndexChannelNumber { get; private set; }
    } /// <summary>
      /// IncaChannel - The list of channels on the instrument. There is a
      /// channel for PIDs too. Each channel, has one or more associated UoMs. 
      /// </summary>
      /// 
    public class ChannelsData :  List<IncaChannel> {

        public ChannelsData()
        {

        }
        /// <summary>
        /// Layout is one count byte, then that many channels read in sequence, so at most 255
        /// channels. Reading stops at the count, not at iLen.
        /// </summary>
        public ChannelsData(byte [] buffer, int iLen)
        {

            BinaryReader iReader = new BinaryReader(new MemoryStream(buffer));
            byte NOChannels = iReader.ReadByte();
            for (int i = 0; i < NOChannels; i++)
            {
                IncaChannel m_Channels = new IncaChannel(iReader);
                Add(m_Channels);
            }
        }

		/// <summary>
		/// Returns the first channel with this number, or null.
		/// </summary>
		public IncaChannel GetChannelByNumber(int channelNumber)
		{
			foreach(var channel in this)
			{
				if( channel.Number == channelNumber)
				{
					return channel;
				}
			}
			return null;
		}

        public IncaChannel this[ string Name]
        {
            get 
            {
                foreach (var m_Channel in this)
                {
                    // Case-sensitive, culture-aware comparison. Returns the first match, or null.
                    if (String.Compare(m_Channel.Name, Name) == 0)
                        return m_Channel;
                }
                return null;
            }
        }
    }

	public class UoMs
	{
		public const byte NONE = 0x00;
		public const byte PERCENT = 0x01;
		public const byte PPM = 0x02;
		public const byte DEGC = 0x03;
		public const byte MB = 0x04;
		public const byte VOLTS = 0x05;
		public UoMs ()
		{
		}
	}





    /// <summary>
    /// DataFormat class, returns the indices of the data format, i.e. whether the data is 
    /// BgStatus = 0, main display = 2, reading = 3, Site I.D. = 4, etc.
    /// e.g. format byte = 0x02 05 00 02 01 04, this means the format is from the point of view of 
    /// 5 elements per reading as follows: Main cell = element 2, Bg status = element 0, Reading = element 2
    /// Units = element 1 and Site ID = element 4
    /// </summary>
    public class DataFormat : List<byte>
    {
		public const int SITE_ID_FORMAT = 0;
		public const int LOC_ID_FORMAT = 1;
		public const int READING_FORMAT = 2;
		public const int EVENT_FORMAT = 3;

        public DataFormat()
        {

        }



        /// <summary>
        /// indices[0] is a count followed by that many indices. {2, 5, 0, 9} gives [5, 0] and the 9
        /// is ignored. The array must hold count + 1 bytes.
        /// </summary>
        public DataFormat(byte[] indices)
        {
             var iLen = indices[0];
             for (var i = 1; i <= iLen; i++)
             {
                 this.Add(indices[i]);
             }
        }
    }
}
