using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// Upload of export files (FileUploadController, FTPManager) to an FTP server (FubarDev.FtpServer) and an SFTP
    /// server (Debian's sshd, user gamsftp from .ci/setup.d/service-data.sh), both started here on loopback.
    /// </summary>
    [Collection("Service")]
    public class FileUploadTests
    {
        private const string SftpUser = "gamsftp";
        private const string SftpPassword = "gamsftp-test";
        private readonly ServiceFixture service;

        public FileUploadTests(ServiceFixture service) => this.service = service;

        /// <summary>
        /// Each credential change goes through a freshly signed-in administrator client; the int
        /// answer is 1 when the credentials are stored.
        /// </summary>
        private async Task<int> SetCredentialsAsync(UploadCredentials credentials) =>
            await (await service.AdministratorAsync()).SendAsync<int>(HttpMethod.Post, "api/FileUpload/SetCredentials", credentials);

        [Fact]
        public async Task Ftp_credentials_are_kept_protected_tested_and_a_file_is_uploaded_into_its_folder()
        {
            var root = Directory.CreateTempSubdirectory("gam-ftp-").FullName;
            // The upload folder is there already: this server answers LIST of a missing folder as if it were empty.
            Directory.CreateDirectory(Path.Combine(root, "exports"));
            // The returned server is disposed in finally; port is where it listens on loopback.
            var (ftp, port) = await LoopbackFtpServer.StartAsync(root);
            try
            {
                var client = service.Client();
                Assert.Equal(1, await SetCredentialsAsync(new UploadCredentials { Type = UploadServerType.FTP, Host = $"ftp://127.0.0.1:{port}", UserId = "anonymous", Password = "gam@example.com" }));

                // Testing the connection with the stored credentials needs no sign-in and answers
                // 1 on success.
                Assert.Equal(1, await client.GetAsync<int>("api/FileUpload"));
                // Reading or setting credentials does need sign-in.
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/FileUpload/Credentials")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("api/FileUpload/SetCredentials", null)).StatusCode);
                var stored = await (await service.AdministratorAsync()).GetAsync<UploadCredentials>("api/FileUpload/Credentials");
                Assert.Equal("gam@example.com", stored.Password);
                using (var db = service.Database())
                    Assert.DoesNotContain("gam@example.com", db.Configuration.Single(c => c.Name == "UploadServerConfiguration").StringValue);
                Assert.Equal(1, await client.SendAsync<int>(HttpMethod.Post, "api/FileUpload", new UploadFileData { FileFolder = "exports", FileName = "site.csv", FileContent = "CH4,CO2" }));

                // The content arrives as UTF-16 little-endian bytes (Encoding.Unicode), two bytes
                // per character, not as seven single-byte characters.
                Assert.Equal(Encoding.Unicode.GetBytes("CH4,CO2"), File.ReadAllBytes(Path.Combine(root, "exports", "site.csv")));
                await SetCredentialsAsync(new UploadCredentials { Type = UploadServerType.FTP, Host = $"ftp://127.0.0.1:{port}", UserId = "someone", Password = "wrong" });
                // With a login the FTP server does not accept, the connection test answers 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/FileUpload")).StatusCode);
            }
            finally
            {
                ftp.Dispose();
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task Sftp_credentials_are_tested_and_a_file_is_uploaded_into_its_folder()
        {
            // A fresh sshd for this test, killed when the test ends.
            using var sshd = Sshd.Start();
            var client = service.Client();
            // A random folder name keeps this run from finding an upload left by an earlier one in
            // the user's home.
            var folder = "exports-" + Guid.NewGuid().ToString("N").Substring(0, 6);

            await SetCredentialsAsync(new UploadCredentials { Type = UploadServerType.SFTP, Host = "127.0.0.1", UserId = SftpUser, Password = SftpPassword });
            Assert.Equal(1, await client.GetAsync<int>("api/FileUpload"));
            Assert.Equal(1, await client.SendAsync<int>(HttpMethod.Post, "api/FileUpload", new UploadFileData { FileFolder = folder, FileName = "site.csv", FileContent = "CH4,CO2" }));

            // Read straight from the SFTP user's home directory, so the test must run on the
            // machine sshd runs on, with access to that folder.
            var uploaded = Path.Combine("/home", SftpUser, folder, "site.csv");
            Assert.Equal("CH4,CO2", File.ReadAllText(uploaded, Encoding.Unicode));
            Directory.Delete(Path.GetDirectoryName(uploaded), true);
            await SetCredentialsAsync(new UploadCredentials { Type = UploadServerType.SFTP, Host = "127.0.0.1", UserId = SftpUser, Password = "wrong" });
            // The failure body names the authentication error.
            Assert.Contains("Authentication", await (await client.GetAsync("api/FileUpload")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Nothing_is_uploaded_without_a_body()
        {
            // Newtonsoft writes a null body as the JSON literal null, which the endpoint refuses
            // with 400.
            var answer = await service.Client().SendAsync(HttpMethod.Post, "api/FileUpload", null);
            Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        }

        /// <summary>Debian's sshd on 127.0.0.1:22 (the port SSH.NET's SftpClient dials), with a host key of its own and password logins.</summary>
        private sealed class Sshd : IDisposable
        {
            private readonly Process process;
            private readonly string folder;

            private Sshd(Process process, string folder)
            {
                this.process = process;
                this.folder = folder;
            }

            public static Sshd Start()
            {
                var folder = Directory.CreateTempSubdirectory("gam-sshd-").FullName;
                // sshd will not start without its privilege separation directory.
                Directory.CreateDirectory("/run/sshd");
                // A host key with an empty passphrase, so sshd can load it unattended.
                Process.Start("ssh-keygen", $"-q -t ed25519 -N \"\" -f {folder}/host_key").WaitForExit();
                File.WriteAllText(Path.Combine(folder, "sshd_config"),
                    $"Port 22\nListenAddress 127.0.0.1\nHostKey {folder}/host_key\nPasswordAuthentication yes\nKbdInteractiveAuthentication no\nUsePAM no\nSubsystem sftp internal-sftp\nPidFile {folder}/sshd.pid\n");
                // -D keeps sshd in the foreground, so this Process is the server itself; -e sends
                // its log to standard error, captured for the failure message below.
                var process = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", $"-D -e -f {folder}/sshd_config") { RedirectStandardError = true });
                // Polls up to 50 times at 100 ms, about five seconds, until a TCP connect to port
                // 22 succeeds.
                for (var i = 0; i < 50; i++)
                {
                    try
                    {
                        using var probe = new TcpClient("127.0.0.1", 22);
                        return new Sshd(process, folder);
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                // Killed before its standard error is read, so ReadToEnd returns once the process
                // has exited.
                process.Kill();
                throw new InvalidOperationException("sshd did not start: " + process.StandardError.ReadToEnd());
            }

            public void Dispose()
            {
                // Waits for the process to end before its folder is deleted.
                process.Kill();
                process.WaitForExit();
                Directory.Delete(folder, true);
            }
        }
    }
}
