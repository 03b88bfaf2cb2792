/*
 * Holds one channel's calibration: a header of flags, linearisation mode and status, plus an
 * optional common set and user, agent and manufacturing sets whose concrete type follows the
 * linearisation mode. Parsing a get reply reads four header bytes, then each set the flag byte
 * marks, in the order common, user, agent, manufacturing, each taking its own DataLength. ToBytes
 * writes the sets a caller selects in that same order, so its output lines up with the parser.
 * Create builds a blank record with sets chosen by mode and leaves Common null.
 */
using System;
using System.Linq;
using OBLAVIK.Melletor.Modules.Communications.Data;

namespace OBLAVIK.Melletor.Modules.Communications.Commands
{
    /// <summary>
    /// Bit values are taken as they stand from the flag byte of a get reply, and ToBytes selects
    /// sets by the same bits.
    /// </summary>
    [Flags]
    public enum Calflags : int
    { 
        User = 0x01,
        Agent = 0x02, 
        Manufacturing = 0x04,
        Common = 0x08
    }
    
    public class CalibrationRecord
    {
        /// <summary>
        /// Set only when a reply is parsed; it names the sets that reply carried.
        /// </summary>
        public Calflags Flags { get; private set; }
        public LinMode LinearisationMode { get; private set; }
        public byte Status { get; private set; }

        /// <summary>
        /// Filled only by parsing a reply with the Common bit, or by the caller; Create leaves it
        /// null.
        /// </summary>
        public CommonCalSet Common { get; set; }
        
        public CalSet Manufacturing { get; set; }

        public CalSet Agent { get; set; }

        public CalSet User { get; set; }

        
        public CalibrationRecord()
        {
        }

        public CalibrationRecord(byte[] data)
        {
            InitialiseFromGetResponse(data);
        }

        /// <summary>
        /// The flag byte and length are worked out from the sets that f asks for and that are
        /// present, and the copy is driven by f. If f asks for a set that is null, that access
        /// throws.
        /// </summary>
        public byte[] ToBytes(Calflags f)
        {
            int len = 0;
            byte flags = 0;
            if (Common != null && (f & Calflags.Common) != 0)
            {
                flags |= 0b1000;
                len += Common.DataLength;
            }
            if (User != null && (f & Calflags.User) != 0)
            {
                flags |= 0b0001;
                len += User.DataLength;
            }
            if (Agent != null && (f & Calflags.Agent) != 0)
            {
                flags |= 0b0010;
                len += Agent.DataLength;
            }
            if (Manufacturing != null && (f & Calflags.Manufacturing) != 0)
            {
                flags |= 0b0100;
                len += Manufacturing.DataLength;
            }
            // Example: f = User | Agent with both sets present gives len = User.DataLength +
            // Agent.DataLength, with the user bytes first.
            byte[] retVal = new byte[len];
            int dataPtr = 0;
            // The copy order (common, user, agent, manufacturing) must match the parse order in
            // InitialiseFromGetResponse.
            if ((f & Calflags.Common) != 0)
            {
                Array.Copy(Common.GetBytes(), 0, retVal, dataPtr, Common.DataLength);
                dataPtr += Common.DataLength;
            }

            if ((f & Calflags.User) != 0)
            {
                Array.Copy(User.GetBytes(), 0, retVal, dataPtr, User.DataLength);
                dataPtr += User.DataLength;
            }
            if ((f & Calflags.Agent) != 0)
            {
                Array.Copy(Agent.GetBytes(), 0, retVal, dataPtr, Agent.DataLength);
                dataPtr += Agent.DataLength;
            }
            if ((f & Calflags.Manufacturing) != 0)
            {
                Array.Copy(Manufacturing.GetBytes(), 0, retVal, dataPtr, Manufacturing.DataLength);
                dataPtr += Manufacturing.DataLength;
            }
            return retVal;
        }
        
        public static CalibrationRecord Create(LinMode linmode)
        {
            var retVal = new CalibrationRecord()
            {
                LinearisationMode = linmode,
            };
            // SimpleTable and Table share TableCalSet, and both Series5 modes share Series5CalSet.
            // Every other mode, NotSet included, gets DefaultCalSet. The same switch sits in
            // InitialiseFromGetResponse, and the two must agree.
            switch (linmode)
            {
                case LinMode.TwoZoneScaleAndOffset:
                    retVal.User = new TwoZoneCalSet();
                    retVal.Agent = new TwoZoneCalSet();
                    retVal.Manufacturing = new TwoZoneCalSet();
                    break;
                case LinMode.SimpleTable:
                case LinMode.Table:
                    retVal.User = new TableCalSet();
                    retVal.Agent = new TableCalSet();
                    retVal.Manufacturing = new TableCalSet();
                    break;
                case LinMode.Series5ACellCalc:
                case LinMode.Series5ACellCalcAux:
                    retVal.User = new Series5CalSet();
                    retVal.Agent = new Series5CalSet();
                    retVal.Manufacturing = new Series5CalSet();
                    break;
                default:
                    retVal.User = new DefaultCalSet();
                    retVal.Agent = new DefaultCalSet();
                    retVal.Manufacturing = new DefaultCalSet();
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Gives the same result as the byte[] constructor.
        /// </summary>
        internal static CalibrationRecord CreateFromGetResponse(byte[] payload)
        {
            var retVal = new CalibrationRecord();
            retVal.InitialiseFromGetResponse(payload);
            return retVal;
        }
        
        internal void InitialiseFromGetResponse(byte[] data)
        {
            int ptr = 0;
            // Header layout: byte 0 channel, byte 1 flags, byte 2 linearisation mode, byte 3
            // status. Set data starts at byte 4.
            var channel = data[ptr++];
            Flags = (Calflags)data[ptr++];
            LinearisationMode = (LinMode)data[ptr++];
            Status = data[ptr++];
            ptr = 4;
            // All three sets are rebuilt on every parse, so a set the flags leave out holds a
            // fresh default object rather than data from an earlier reply.
            switch (LinearisationMode)
            {
                case LinMode.TwoZoneScaleAndOffset:
                    User = new TwoZoneCalSet();
                    Agent = new TwoZoneCalSet();
                    Manufacturing = new TwoZoneCalSet();
                    break;
                case LinMode.SimpleTable:
                case LinMode.Table:
                    User = new TableCalSet();
                    Agent = new TableCalSet();
                    Manufacturing = new TableCalSet();
                    break;
                case LinMode.Series5ACellCalc:
                case LinMode.Series5ACellCalcAux:
                    User = new Series5CalSet();
                    Agent = new Series5CalSet();
                    Manufacturing = new Series5CalSet();
                    break;
                default:
                    User = new DefaultCalSet();
                    Agent = new DefaultCalSet();
                    Manufacturing = new DefaultCalSet();
                    break;
            }

            // Unless flagged, Common keeps whatever it held before. Example: flags 0x09 (Common |
            // User) puts common at byte 4 and user at 4 + Common.DataLength.
            if ((Flags & Calflags.Common) != 0)
            {
                Common = new CommonCalSet();
                // Skip and Take copy the slice and stop at the end of the array without error, so
                // a short payload hands SetData fewer bytes than DataLength.
                byte[] b = data.Skip(ptr).Take(Common.DataLength).ToArray();
                Common.SetData(b);
                ptr += Common.DataLength;
            }

            if ((Flags & Calflags.User) != 0)
            {
                byte[] dest = data.Skip(ptr).Take(User.DataLength).ToArray();
                User.SetData(dest);
                ptr += User.DataLength;
            }

            if ((Flags & Calflags.Agent) != 0)
            {
                byte[] dest = data.Skip(ptr).Take(Agent.DataLength).ToArray();
                Agent.SetData(dest);
                ptr += Agent.DataLength;
            }

            if ((Flags & Calflags.Manufacturing) != 0)
            {
                byte[] dest = data.Skip(ptr).Take(Manufacturing.DataLength).ToArray();
                Manufacturing.SetData(dest);
                ptr += Manufacturing.DataLength;
            }
        }
    }
}
