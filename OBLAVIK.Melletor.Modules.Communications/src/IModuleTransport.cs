/*
 * Byte-level link to a module: open and close it, read and write raw bytes, send a ModuleCommand
 * and await a ModuleReply, flush, and set a read timeout in milliseconds.
 */
using System.Threading.Tasks;
using OBLAVIK.Melletor.Modules.Communications.Commands;

namespace OBLAVIK.Melletor.Modules.Communications
{
    public interface IModuleTransport
    {
        string ConnectionName { get; set; }
        void Close();
        bool IsOpen();
        void Open();
        Task<int> ReadBytesAsync(byte[] buffer, int offset, int length);
        Task WriteBytes(byte[] buffer, int offset, int length);
        Task WriteCommandAsync(ModuleCommand command);
        Task<ModuleReply> ReceiveReplyAsync();
        void Flush();
        int SetReadTimeout(int timeoutMS);
    }
}
