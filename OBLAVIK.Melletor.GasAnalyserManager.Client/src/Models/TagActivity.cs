namespace OBLAVIK.Melletor.GasAnalyserManager.Client.Models
{
    /// <summary>
    /// A reading tag's TagActivity is the id of the tagging activity it belongs to; NONE until the
    /// activity is saved.
    /// </summary>
    public static class TagActivity
    {
        public const int NONE = 0;
    }
}
