// Stand-in for the Renci.SshNet.Async package, which no registry here serves. It holds only the
// member the service calls, and hands the work on to SSH.NET's own asynchronous upload.
using System.IO;
using System.Threading.Tasks;

namespace Renci.SshNet.Async
{
    public static class SshNetExtensions
    {
        /// <summary>
        /// Uploads the stream to the given path on the server, relative to the working directory.
        /// </summary>
        public static Task UploadAsync(this SftpClient client, Stream input, string path)
        {
            return client.UploadFileAsync(input, path);
        }
    }
}
