/*
 * Builds up the payload bytes of a response as fragments arrive, together with a success flag and
 * a response command code, which start as false and NOTSET.
 */
using System.Collections.Generic;

namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    public class INCAResponse
    {
        List<byte> data = new List<byte>();
        public INCAResponse()
        {
            Success = false;
            ResponseCode = CommandCode.NOTSET;
            data.Clear();
        }
        public bool Success { get; set; }    
        public CommandCode ResponseCode { get; set; }

        public bool Append(byte[] fragment, int offset, int length)
        {
            bool appended = false;
            // An out-of-range slice is rejected as a whole: nothing is added and false is
            // returned. For example, offset 4 with length 3 on a 6-byte fragment is rejected.
            if( offset+length > fragment.Length)
            {
                return appended;
            }
            for(int ix = offset; ix < offset+length; ix++)
            {
                data.Add(fragment[ix]);
            }
            appended = true;
            return appended;
        }

        public void Append(byte[] fragment)
        {
            data.AddRange(fragment);
        }

        public byte[] Payload
        {
            get
            {
                // Returns a new array on each call, so changes to the returned array do not reach
                // the collected data.
                return data.ToArray();
            }

            set
            {
                // Setting the payload replaces everything appended so far.
                data.Clear();
                data.AddRange(value);
            }
        }

    }
}
