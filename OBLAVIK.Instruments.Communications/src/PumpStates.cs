/*
 * Pump states numbered 0 to 4; a default-initialised value reads as Unknown.
 */
namespace OBLAVIK.Instruments.Communications
{
    public enum PumpStates
    {
        Unknown,
        Off,
        On,
        FlowFailStopped,
        Error,
    }
}
