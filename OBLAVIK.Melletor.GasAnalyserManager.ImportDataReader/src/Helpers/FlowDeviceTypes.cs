/*
 * Flow device kinds with fixed integer values, where None is -1.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.ImportDataReader.Helpers
{
    public enum FlowDeviceTypes
    {
        None = -1,
        Accuflo1p5V = 0,
        Accuflo1p5H = 1,
        Accuflo2V = 2,
        Accuflo2H = 3,
        Accuflo3V = 4,
        Accuflo3H = 5,
        OrificePlate = 6,
        PitotTube = 7,
        UserInput = 8,
        OrificePlateWellSide = 9,
        Anemometer = 10,
        Accuflo1V = 11,
        BTFlowMeter = 12,
        /// <summary>
        /// Equals the count of the members numbered 0 through 12.
        /// </summary>
        _endofflowtypes = 13,
    }
}
