using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications.Data
{
    /// <summary>
    /// One page of technical channel information, kept as the module sends it and written back
    /// unchanged by SetInputChannelInfoTechnical.
    /// </summary>
    public class InfoPage : Command
    {
        public InfoPageType PageType { get; set; }

        public static InfoPage CreateFromBytes(InfoPageType pageType, byte[] data)
        {
            return new InfoPage { PageType = pageType, Data = data };
        }

        public byte[] ToBytes()
        {
            return this.Data;
        }
    }
}
