/*
 * Returns an integer result value with a message text.
 */
namespace OBLAVIK.Melletor.GasAnalyserManager.Data
{
    public class RequestResult
    {
        public int Value { get; set; }
        public string Message { get; set; }
    }
}
