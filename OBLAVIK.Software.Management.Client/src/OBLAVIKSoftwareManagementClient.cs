/*
 * Wraps a set of HTTP endpoints that register installations and users, report errors and record
 * instrument activity. A caller constructs the client and must then call InitialiseHttp before any
 * request. That call creates the shared HttpClient with the function-key header, a 15-second
 * timeout and ServerUrl as its base address. Each request method builds a POST through
 * HttpRequestBuilder with a JSON body and reads the reply with the response extensions. All of
 * them except ReportChanges fold the outcome into an SMRequestResult instead of throwing.
 */
using OBLAVIK.Software.Management.Data;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace OBLAVIK.Software.Management.Client
{
    public class OBLAVIKSoftwareManagementClient
    {
        private const string defaultFunctionKey = "<FUNCTION_KEY>";
        protected HttpClient client;
        /// <summary>
        /// Sent on every request as the x-functions-key header; it is replaced only when the
        /// constructor gets a non-null key.
        /// </summary>
        private string functionKey = defaultFunctionKey;

        public OBLAVIKSoftwareManagementClient(string serverUrl, string key=null)
        {
            if (key != null)
            {
                functionKey = key;
            }
            ServerUrl = serverUrl;
        }

        /// <summary>
        /// Read only by InitialiseHttp, so a later change takes effect only after calling it again.
        /// </summary>
        public string ServerUrl { get; set; }

        public void InitialiseHttp()
        {
            client = new HttpClient();
            client.DefaultRequestHeaders.Add("x-functions-key", functionKey);
            // With a 15-second limit, an expired request surfaces as an exception, which the
            // result-returning methods map to -2.
            client.Timeout = new TimeSpan(0, 0, 15);
            client.BaseAddress = new Uri(ServerUrl);
        }

        /// <summary>
        /// On success, Value is the integer the server returns, or 0 if the body is empty. A
        /// non-success status gives -1 with the response text as Message. A failed send gives -2
        /// with the exception message, and this includes the case where InitialiseHttp was never
        /// called.
        /// </summary>
        public async Task<SMRequestResult> RegisterInstallationAsync(RegistrationInformation registration)
        {
            var httpRequestBuilder = new HttpRequestBuilder(client, HttpMethod.Post)
                .AddRequestUri("api/Installation/Register")
                .AddContent(new JsonContent(registration));

            try
            {
                var response = await httpRequestBuilder.SendAsync();
                if (response.IsSuccessStatusCode)
                {
                    return new SMRequestResult()
                    {
                        Value = response.ContentAsType<int>()
                    };
                }
                else
                {
                    var message = response.ContentAsString();
                    return new SMRequestResult()
                    {
                        Value = -1,
                        Message = message
                    };
                }
            }
            catch (Exception ex)
            {
                return new SMRequestResult()
                {
                    Value = -2,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Follows the same request and result pattern as installation registration, posting the
        /// user to the user registration endpoint.
        /// </summary>
        public async Task<SMRequestResult> RegisterUserAsync(RegisteredUser user)
        {
            var httpRequestBuilder = new HttpRequestBuilder(client, HttpMethod.Post)
                .AddRequestUri("api/User/Register")
                .AddContent(new JsonContent(user));

            try
            {
                var response = await httpRequestBuilder.SendAsync();
                if (response.IsSuccessStatusCode)
                {
                    return new SMRequestResult()
                    {
                        Value = response.ContentAsType<int>()
                    };
                }
                else
                {
                    var message = response.ContentAsString();
                    return new SMRequestResult()
                    {
                        Value = -1,
                        Message = message
                    };
                }
            }
            catch (Exception ex)
            {
                return new SMRequestResult()
                {
                    Value = -2,
                    Message = ex.Message
                };
            }
        }

        public async Task<SMRequestResult> ReportErrorAsync(Guid installation, Guid service, Exception ex)
        {
            // The report carries the UTC time of this call, and the exception itself is serialized
            // into the JSON body by Newtonsoft.Json.
            var errorReport = new SoftwareError()
            {
                InstallationID = installation,
                ServiceInstallationID = service,
                Exception = ex,
                TimeStamp = DateTime.UtcNow,
            };
            var httpRequestBuilder = new HttpRequestBuilder(client, HttpMethod.Post)
                .AddRequestUri("api/Error/Report")
                .AddContent(new JsonContent(errorReport));

            try
            {
                var response = await httpRequestBuilder.SendAsync();
                if (response.IsSuccessStatusCode)
                {
                    return new SMRequestResult()
                    {
                        Value = response.ContentAsType<int>()
                    };
                }
                else
                {
                    var message = response.ContentAsString();
                    return new SMRequestResult()
                    {
                        Value = -1,
                        Message = message
                    };
                }
            }
            catch (Exception ex2)
            {
                // Named ex2 because ex is already the reported exception; Message here describes
                // the failed send, not the reported error.
                return new SMRequestResult()
                {
                    Value = -2,
                    Message = ex2.Message
                };
            }
        }

        /// <summary>
        /// Posts the instrument to the connected-instrument endpoint and uses the same -1 and -2
        /// result codes as the other methods.
        /// </summary>
        public async Task<SMRequestResult> SaveInstrumentActivityAsync(ConnectedInstrument ins)
        {
            var httpRequestBuilder = new HttpRequestBuilder(client, HttpMethod.Post)
                .AddRequestUri("api/Instrument/Connected")
                .AddContent(new JsonContent(ins));

            try
            {
                var response = await httpRequestBuilder.SendAsync();
                if (response.IsSuccessStatusCode)
                {
                    return new SMRequestResult()
                    {
                        Value = response.ContentAsType<int>()
                    };
                }
                else
                {
                    var message = response.ContentAsString();
                    return new SMRequestResult()
                    {
                        Value = -1,
                        Message = message
                    };
                }
            }
            catch (Exception ex)
            {
                return new SMRequestResult()
                {
                    Value = -2,
                    Message = ex.Message
                };
            }
        }

        /// <summary>
        /// Unlike the other methods, this lets send failures propagate as exceptions. It returns
        /// true only for a success status whose body deserializes to true, so an empty body gives
        /// false. The serial number forms part of the path; for example, serial AB12 posts to
        /// api/Instrument/AB12/Changes.
        /// </summary>
        public async Task<bool> ReportChanges(ConnectedInstrument ins)
        {
            var httpRequestBuilder = new HttpRequestBuilder(client, HttpMethod.Post)
                .AddRequestUri($"api/Instrument/{ins.SerialNumber}/Changes")
                .AddContent(new JsonContent(ins));
            var httpResponse = await httpRequestBuilder.SendAsync();
            return httpResponse.IsSuccessStatusCode && httpResponse.ContentAsType<bool>();
        }
    }

}
