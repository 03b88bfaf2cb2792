using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.Extensions.DependencyInjection;

namespace Service.Tests
{
    /// <summary>
    /// An FTP server (FubarDev.FtpServer) on loopback over a folder, with anonymous sign-in, for the file-upload
    /// jobs; disposing the provider stops it.
    /// </summary>
    internal static class LoopbackFtpServer
    {
        internal static async Task<(ServiceProvider Provider, int Port)> StartAsync(string root)
        {
            var port = ServiceFixture.FreePort();
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();
            services.Configure<DotNetFileSystemOptions>(o => o.RootPath = root);
            services.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = port; });
            services.AddFtpServer(b => b.UseDotNetFileSystem().EnableAnonymousAuthentication());
            var provider = services.BuildServiceProvider();
            await provider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None);
            return (provider, port);
        }
    }
}
