/*
 * Stores a reading as a float and derives its status from the float itself. Four sentinel values
 * carry the status: float.MaxValue means over range, float.MinValue means under range, negative
 * infinity means no data, and NaN means an error. Any other value counts as a good reading.
 */
using System;
using System.Reflection.Metadata;

namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    public class G2000Reading
    {
        public const float OverRange = float.MaxValue;
        public const float UnderRange = float.MinValue;
        public const float NoData = float.NegativeInfinity;
        public const float ErrorReading = float.NaN;


        public float Value { get; set; }

        public G2000ReadingStatus Status
        {
            get
            {
                switch (Value)
                {
                    case OverRange:
                        return G2000ReadingStatus.OverRange;
                    case UnderRange:
                        return G2000ReadingStatus.UnderRange;
                    case NoData:
                        return G2000ReadingStatus.NoData;
                    default:
                        // ErrorReading has no case of its own; a NaN value is caught here with
                        // IsNaN instead.
                        if (Single.IsNaN(Value))
                            return G2000ReadingStatus.Error;
                        break;
                }

                return G2000ReadingStatus.Good;
            }
        }
    }
}
