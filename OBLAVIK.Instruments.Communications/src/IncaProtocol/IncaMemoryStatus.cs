/*
 * Decodes the instrument's memory status reply. The reply holds two percentages sent in tenths,
 * then four usage counts, but only in replies longer than four bytes. Each value is built from a
 * byte pair with FromBytes, with the higher index passed first.
 */
namespace OBLAVIK.Instruments.Communications.IncaProtocol
{
    internal class IncaMemoryStatus
    {
        public float PercentageFreeReadings { get; set; }
        public float PercentageFreeEventLog { get; set; }
        public ushort NumEventsUsed { get; set; }
        public ushort NumReadingsUsed { get; set; }
        public ushort NumPIDsUsed { get; set; }
        public ushort NumSIDsUsed { get; set; }

        public IncaMemoryStatus(byte[] raw)
        {
            ushort value = 0;
            value = value.FromBytes(raw[1], raw[0]);
            // Values are in tenths of a percent, so a raw value of 755 gives 75.5.
            this.PercentageFreeReadings = (float)value / 10f;

            value = value.FromBytes(raw[3], raw[2]);
            this.PercentageFreeEventLog = (float)value / 10f;

            // A reply longer than four bytes must reach 12 bytes. Shorter replies leave the counts
            // at zero.
            if (raw.Length > 4)
            {
                value = value.FromBytes(raw[5], raw[4]);
                this.NumEventsUsed = value;

                value = value.FromBytes(raw[7], raw[6]);
                this.NumReadingsUsed = value;

                value = value.FromBytes(raw[9], raw[8]);
                this.NumPIDsUsed = value;

                value = value.FromBytes(raw[11], raw[10]);
                this.NumSIDsUsed = value;
            }
        }
    }
}
