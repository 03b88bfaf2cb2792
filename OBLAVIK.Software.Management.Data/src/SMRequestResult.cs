namespace OBLAVIK.Software.Management.Data
{
    /// <summary>
    /// Value is the int the server returned (SUCCEEDED on success); Message may be null.
    /// </summary>
    public class SMRequestResult
    {
        /// <summary>
        /// The Value the management server returns for a request it accepted.
        /// </summary>
        public const int SUCCEEDED = 0;

        public int Value { get; set; }
        public string Message { get; set; }
    }
}
