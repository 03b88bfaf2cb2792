/*
 * Clearable memory areas for G2000 devices, numbered from 1 rather than 0.
 */
namespace OBLAVIK.Instruments.Communications.G2000Protocol
{
    /// <summary>
    /// Clear memory areas for G2000 Devices.
    /// </summary>
    public enum G2000MemoryAreas
    {
        /// <summary>
        /// Only this member has an explicit value; the rest count up from it, so CLEARMEMORY_IDS is
        /// 2 and CLEARMEMORY_ALARMS is 13, and reordering shifts every later value.
        /// </summary>
        CLEARMEMORY_READINGS = 1,
        CLEARMEMORY_IDS,
        CLEARMEMORY_COMMENTS,
        CLEARMEMORY_SITEQUESTIONS,
        CLEARMEMORY_ALLAREAS,
        CLEARMEMORY_EVENTLOG,
        CLEARMEMORY_GAREADINGS,
        CLEARMEMORY_GEMREADINGS,
        CLEARMEMORY_GAIDS,
        CLEARMEMORY_GEMIDS,
        CLEARMEMORY_CALDATA,
        CLEARMEMORY_ROUTES,
        CLEARMEMORY_ALARMS
    }
}
