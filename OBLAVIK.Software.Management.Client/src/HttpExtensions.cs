/*
 * Builds and sends HTTP requests through a fluent builder. Callers chain the Add and Set methods
 * to fill private fields. SendAsync then checks that a method and a relative URI are set, resolves
 * the URI against the client's base address, attaches the content, bearer token and Accept header,
 * and hands the message to the HttpClient. JsonContent supplies request bodies by serializing any
 * object to UTF-8 JSON with Newtonsoft.Json.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;

namespace OBLAVIK.Software.Management.Client
{
    public static class HttpExtensions
    {
        public static void Ignore(this HttpContent content)
        {
        }
    }

    public class JsonContent : StringContent
    {
        public JsonContent(object value)
            : base(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json")
        {
        }

        /// <summary>
        /// Serializes the same way, but the Content-Type carries the caller's media type instead of
        /// application/json.
        /// </summary>
        public JsonContent(object value, string mediaType)
            : base(JsonConvert.SerializeObject(value), Encoding.UTF8, mediaType)
        {
        }
    }

    public class HttpRequestBuilder
    {
        private HttpClient Client = null;
        private HttpMethod method = null;
        private HttpContent content = null;
        private string requestUri = "";
        /// <summary>
        /// An empty token means no Authorization header is added.
        /// </summary>
        private string bearerToken = "";
        /// <summary>
        /// Sent as the only Accept value unless replaced; setting it to null or empty sends the
        /// request with no Accept entry of its own.
        /// </summary>
        private string acceptHeader = "application/json";

        public HttpRequestBuilder()
        {
        }

        /// <summary>
        /// Defaults to GET, so a request needs only a URI before sending.
        /// </summary>
        public HttpRequestBuilder(HttpClient client)
        {
            this.Client = client;
            this.method = HttpMethod.Get;
        }

        public HttpRequestBuilder(HttpClient client, HttpMethod method)
        {
            this.Client = client;
            this.method = method;
        }

        public HttpRequestBuilder AddMethod(HttpMethod method)
        {
            this.method = method;
            return this;
        }

        public HttpRequestBuilder AddRequestUri(string requestUri)
        {
            this.requestUri = requestUri;
            return this;
        }

        public HttpRequestBuilder AddContent(HttpContent content)
        {
            this.content = content;
            return this;
        }

        public HttpRequestBuilder AddBearerToken(string bearerToken)
        {
            this.bearerToken = bearerToken;
            return this;
        }

        public HttpRequestBuilder AddAcceptHeader(string acceptHeader)
        {
            this.acceptHeader = acceptHeader;
            return this;
        }

        public HttpRequestBuilder SetClient(HttpClient client)
        {
            this.Client = client;
            return this;
        }

        public async Task<HttpResponseMessage> SendAsync()
        {
            EnsureArguments();

            var httpRequestMessage = new HttpRequestMessage()
            {
                Method = method,
                RequestUri = new Uri(Client.BaseAddress, requestUri),
            };

            if(content != null)
                httpRequestMessage.Content = content;
            
            if (!string.IsNullOrEmpty(bearerToken))
                httpRequestMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);

            httpRequestMessage.Headers.Accept.Clear();
            if (!string.IsNullOrEmpty(acceptHeader))
                httpRequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(acceptHeader));

            HttpResponseMessage responseMessage = null;

            responseMessage = await Client.SendAsync(httpRequestMessage);

            return responseMessage;
        }

        /// <summary>
        /// Throws before any message is built when no method is set or when the request URI is null
        /// or empty.
        /// </summary>
        private void EnsureArguments()
        {
            if (method == null)
                throw new ArgumentNullException("Method");

            if (string.IsNullOrEmpty(requestUri))
                throw new ArgumentNullException("Request Uri");
        }
    }
}
