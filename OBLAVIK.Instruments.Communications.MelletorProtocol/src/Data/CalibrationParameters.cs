/*
 * Indexes calibration date slots from zero; CAL_DATE_SIZE (2) counts the slots.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol.Data
{
    public enum CalibrationParameters : int
    {
        CAL_DATE_FACTORYCALIBRATIONDATE = 0,
        CAL_DATE_NEXTFULLSERVICEDUEDATE,
        CAL_DATE_SIZE
    }
}
