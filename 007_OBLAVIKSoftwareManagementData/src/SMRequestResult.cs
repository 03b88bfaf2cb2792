namespace OBLAVIK.Software.Management.Data
{
    /// <summary>
    /// Value is a bare int with no meaning fixed here; Message may be null.
    /// </summary>
    public class SMRequestResult
    {
        public int Value { get; set; }
        public string Message { get; set; }
    }
}
