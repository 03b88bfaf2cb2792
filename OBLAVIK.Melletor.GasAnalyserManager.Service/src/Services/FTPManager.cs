/*
 * Stores FTP or SFTP login details and uses them to test connections and upload text files.
 * Credentials travel as JSON whose password is encrypted with an ASP.NET Core data protector.
 * SaveCredentials produces that JSON and LoadCredentials reads it back, and either one must run
 * before CanUpload or UploadFile, because both work from the Credentials field. Uploads check for
 * the remote folder, create it if needed, then write the content as UTF-16 text. Every public
 * operation returns a (success, message) pair, and the message is empty on success.
 */
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using OBLAVIK.Melletor.GasAnalyserManager.DataExport;
using Renci.SshNet;
using Renci.SshNet.Async;
using System.Net.Sockets;
using Renci.SshNet.Common;

namespace OBLAVIK.Melletor.GasAnalyserManager.Service.Services
{
    public class FTPManager : IFTPManager
    {
        /// <summary>
        /// Holds the active credentials with the password already decrypted; it stays null until
        /// LoadCredentials or SaveCredentials runs.
        /// </summary>
        UploadCredentials Credentials;
        IDataProtector _protector;

        public FTPManager(IDataProtectionProvider provider)
        {
            // Protect and Unprotect only pair up under the same purpose string, so changing this
            // text makes JSON saved earlier fail to decrypt.
            _protector = provider.CreateProtector("FTPManager.v1");
        }

        public void LoadCredentials(string json)
        {
            // Replaces the active credentials; a payload that cannot be deserialized or
            // unprotected throws here and leaves the previous credentials in place.
            Credentials = DecodeCredentials(json);
        }

        public UploadCredentials DecodeCredentials(string json)
        {
            UploadCredentials c = JsonConvert.DeserializeObject<UploadCredentials>(json);
            // Password must hold a string produced by Protect under this manager's purpose;
            // Unprotect throws for anything else, including a plain password.
            c.Password = _protector.Unprotect(c.Password);
            return c;
        }

        /// <summary>
        /// This overwrites cred.Password with the protected value, so the caller's object holds the
        /// protected string afterwards, not the plain one.
        /// </summary>
        public string SaveCredentials(UploadCredentials cred)
        {
            var pwd = cred.Password;
            cred.Password = _protector.Protect(pwd);
            // Null members are left out of the JSON, so the returned text carries only the fields
            // that were set.
            string json = JsonConvert.SerializeObject(cred,new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // Decoding the just-built JSON gives the manager its own copy with the password
            // decrypted again, separate from the caller's object, which now holds the protected
            // value.
            Credentials = DecodeCredentials(json);

            return json;
        }

        public (bool, string) CanUpload()
        {
            // Without loaded credentials no network call is made and the fixed message is
            // returned.
            if(Credentials == null)
            {
                return (false, "No credentials set");
            }
            return TestCredentials(Credentials);
        }

        public (bool, string) TestCredentials(UploadCredentials cred)
        {
            // Only the FTP and SFTP types are handled; any other value falls through to the final
            // failure result.
            switch (cred.Type)

            {
                case UploadServerType.FTP:
                    {
                        try
                        {
                            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(cred.Host);
                            request.Method = WebRequestMethods.Ftp.ListDirectory;
                            request.Credentials = new NetworkCredential(cred.UserId, cred.Password);
                            // A failed login or an unreachable server throws here and becomes
                            // (false, exception message) in the catch blocks below.
                            FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                            response.Close();
                            return (true, "");
                        }
                        catch (WebException ex)
                        {
                            Console.WriteLine(ex.Message.ToString());
                            return (false, ex.Message.ToString());
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message.ToString());
                            return (false, ex.Message.ToString());
                        }
                    }
                case UploadServerType.SFTP:
                    {
                        try
                        {
                            // Connecting proves both reachability and authentication; only the
                            // three SSH and socket exception types below become failure results,
                            // and any other exception passes to the caller.
                            SftpClient client = new SftpClient(cred.Host, cred.UserId, cred.Password);
                            client.Connect();
                            client.Disconnect();
                            client.Dispose();
                        }
                        catch (SshConnectionException)
                        {
                            {
                                return (false, "Cannot connect to the server.");
                            }
                        }
                        catch (SocketException)
                        {
                            {
                                return (false, "Unable to establish the socket.");
                            }

                        }
                        catch (SshAuthenticationException)
                        {
                            {
                                return (false, "Authentication of SSH session failed.");
                            }
                        }
                        // Reached only when Connect succeeded and the client was closed without
                        // error.
                        return (true, "");
                    }


            }
            return (false, "No server type specidfied");

        }

        public async Task<(bool, string)> UploadFile(UploadFileData data)
        {
            if (Credentials == null)
            {
                return (false, "No credentials set)");
            }
            // Dispatches on the stored server type; each branch returns the result of its own
            // upload helper unchanged.
            switch (Credentials.Type)
            {
                case UploadServerType.FTP:
                    {
                        return (await UploadFileToFTPAsync(data));

                    }
                case UploadServerType.SFTP:
                    {
                        return (await UploadFileToSFTPAsync(data));
                    }

            }
            return (false, "No server type specidfied");
        }

        private async Task<(bool, string)> UploadFileToFTPAsync(UploadFileData data)
        {
            try
            {
				// A folder that cannot be listed for any reason counts as missing, so a create is
				// tried before uploading, and a failed create stops the upload.
				if (!FTPDirectoryExists(data.FileFolder))
				{
					if (!FtpCreateFolder(data.FileFolder)) return (false, "Could not create folder");
				}

				//upload flie
				string uri = "";
                if(string.IsNullOrWhiteSpace(data.FileFolder))
                {
                    uri = Credentials.Host + "/" + data.FileName;
                }
				else
                {
					uri = Credentials.Host + "/" + data.FileFolder + "/" + data.FileName;
				}
				
				FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(Credentials.UserId, Credentials.Password);
				// Encoding.Unicode is UTF-16 little-endian with no byte-order mark from GetBytes,
				// so each character of the BMP takes two bytes; "abc" gives a ContentLength of 6.
				byte[] fileContents = Encoding.Unicode.GetBytes(data.FileContent);
				request.ContentLength = fileContents.Length;
                Stream requestStream = await request.GetRequestStreamAsync();
                requestStream.Write(fileContents, 0, fileContents.Length);
                requestStream.Close();
                // The upload is completed and checked only when the response is read after the
                // request stream closes; a server error throws here and is caught below.
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                var status = response.StatusCode;
                response.Close();
                return (true, "");
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message.ToString());
                return (false, ex.Message.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                return (false, ex.Message.ToString());
            }
        }

        private async Task<(bool, string)> UploadFileToSFTPAsync(UploadFileData data)
        {
            try
            {
                // Uses the stored credentials; as in TestCredentials, only the three listed
                // exception types are turned into failure results.
                var client = new SftpClient(Credentials.Host, Credentials.UserId, Credentials.Password);
                client.Connect();
                using (var file = GenerateStreamFromString(data.FileContent))
                {
                    // Create directory on remote server.
                    if (!client.Exists(data.FileFolder)) client.CreateDirectory(data.FileFolder);

                    // Change current working directory to the new path.
                    client.ChangeDirectory(data.FileFolder);

                    // The file name is resolved against the working directory set just above, so
                    // the file lands inside FileFolder.
                    await client.UploadAsync(file, data.FileName);
                }

                client.Disconnect();
                client.Dispose();
            }
            catch (SshConnectionException)
            {
                {
                    return (false, "Cannot connect to the server.");
                }
            }
            catch (SocketException)
            {
                {
                    return (false, "Unable to establish the socket.");
                }

            }
            catch (SshAuthenticationException)
            {
                {
                    return (false, "Authentication of SSH session failed.");
                }
            }

            return (true, "");
        }

        private bool FtpCreateFolder(string ftpfolder)
        {
            bool bIsCreated = false;
			try
			{
				// Joins host and folder with Path.Combine to build the MakeDirectory URI.
				string uri = Path.Combine(Credentials.Host, ftpfolder);
				FtpWebRequest reqFTP;
				reqFTP = (FtpWebRequest)FtpWebRequest.Create(uri);
				reqFTP.Method = WebRequestMethods.Ftp.MakeDirectory;
				reqFTP.Credentials = new NetworkCredential(Credentials.UserId, Credentials.Password);

				// Any exception from the request, such as an existing folder or a refused login,
				// leaves bIsCreated false and is only written to the console.
				FtpWebResponse response = (FtpWebResponse)reqFTP.GetResponse();
				response.Close();
				bIsCreated = true;
			}
			catch (Exception ex)
			{
				string s = Convert.ToString(ex);
                Console.WriteLine("Failed to create folder: " + s);
            }
						
            return bIsCreated;
        }

		private bool FTPDirectoryExists(string ftpfolder)
		{
            try
            {
                FtpWebRequest request = (FtpWebRequest)FtpWebRequest.Create(Path.Combine(Credentials.Host, ftpfolder));
                request.Method = WebRequestMethods.Ftp.ListDirectoryDetails;
                request.Credentials = new NetworkCredential(Credentials.UserId, Credentials.Password);
                using (var response = request.GetResponse())
                {
                    // Reaching this line means the listing succeeded, so the result is true
                    // whenever no exception was thrown.
                    return response != null;
                }
            }
            catch
            {
                // Every exception maps to false, so a bad login or an unreachable host looks the
                // same as a missing folder.
                return false;
            }
        }

        public Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            // The writer is left undisposed because disposing it would also close the memory
            // stream; the caller owns the returned stream.
            var writer = new StreamWriter(stream, Encoding.Unicode);
            writer.Write(s);
            // Flush pushes the buffered characters, led by the UTF-16 byte-order mark the writer
            // emits, into the memory stream.
            writer.Flush();
            // Rewinding to the start lets the reader upload the whole content instead of nothing
            // from the end.
            stream.Position = 0;
            return stream;
        }
    }
}
