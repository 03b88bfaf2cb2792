/*
 * Builds and sends HTTP requests and turns their responses into strings or objects. JsonContent
 * and XmlContent<T> wrap an object as a request body, serialising it with Newtonsoft.Json or
 * XmlSerializer. HttpRequestBuilder gathers method, relative URI, body, bearer token and Accept
 * header through chained calls, and SendAsync turns them into one HttpRequestMessage sent through
 * the stored HttpClient. HttpResponseExtensions read the body afterwards; the typed readers return
 * default(T) when the status is not a success. A client and a request URI must be set before
 * SendAsync.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OBLAVIK.Instruments.Communications
{
    public class JsonContent : StringContent
    {
        /// <summary>
        /// The value is serialised to a string here, so changes made to the object after
        /// construction are not sent.
        /// </summary>
        public JsonContent(object value) : base(Newtonsoft.Json.JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json")
        {

        }
        public JsonContent(object value, string mediaType) : base(Newtonsoft.Json.JsonConvert.SerializeObject(value), Encoding.UTF8, mediaType)
        {

        }
    }

    /// <summary>
    /// T sets the serializer type, so the value passed in must be of type T.
    /// </summary>
    public class XmlContent<T> : HttpContent
    {

        private object objectToSerialise;
        /// <summary>
        /// Only the reference is stored; the object is serialised when HttpClient writes the body,
        /// so it reflects its state at send time.
        /// </summary>
        public XmlContent(object value)
        {
            objectToSerialise = value;

            Headers.ContentType = new MediaTypeHeaderValue("application/xml");
            Headers.ContentType.CharSet = "utf-8";
            
        }

        /// <summary>
        /// A new XmlSerializer for T is created on every write, and the work runs synchronously
        /// before the completed task is returned.
        /// </summary>
        protected override Task SerializeToStreamAsync(System.IO.Stream stream, System.Net.TransportContext context)
        {
            System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
            xs.Serialize(stream, objectToSerialise);
            return Task.CompletedTask;
        }

        protected override bool TryComputeLength(out long length)
        {
            // Returning false makes HttpClient send the body without a known length.
            length = 0;
            return false;
        }
    }
    public class HttpRequestBuilder
    {
        /// <summary>
        /// Must be set before SendAsync; RequestUri is resolved against its BaseAddress.
        /// </summary>
        HttpClient Client;

        HttpMethod method;
        HttpContent content;
        string requestUri = "";
        /// <summary>
        /// An empty token means no Authorization header is added.
        /// </summary>
        string bearerToken = "";
        /// <summary>
        /// XML is accepted by default; set an empty value to send no Accept header.
        /// </summary>
        string acceptHeader = "application/xml";
        /// <summary>
        /// Client and method both stay null here, so SetClient and AddMethod must be called before
        /// SendAsync.
        /// </summary>
        public HttpRequestBuilder()
        {
        }
        public HttpRequestBuilder(HttpClient client)
        {
            Client = client;
            method = HttpMethod.Get;
        }
        public HttpRequestBuilder(HttpClient client, HttpMethod method)
        {
            Client = client;
            this.method = method;
        }

        /// <summary>
        /// Each Add and Set method overwrites the earlier value and returns this same builder, so
        /// with chained calls the last value wins.
        /// </summary>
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
        public async Task<HttpResponseMessage> SendAsync(CancellationToken ct = default)
        {
            EnsureArguments();
                

            // The relative URI is resolved by Uri rules: a base path ending in "/api/" with
            // "items" gives "/api/items", while a base without the trailing slash has its last
            // segment replaced.
            HttpRequestMessage requestMessage = new HttpRequestMessage()
            {
                Method = method,
                RequestUri = new Uri(this.Client.BaseAddress, requestUri)
            };
            if(content != null)
            {
                requestMessage.Content = content;
            }

            // The token is sent as given after the "Bearer" scheme.
            if (string.IsNullOrEmpty(bearerToken) == false)
            {
                requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }
            // Cleared first so that Accept values already on the request do not stay next to this
            // one.
            requestMessage.Headers.Accept.Clear();
            if (string.IsNullOrEmpty(acceptHeader) == false)
            {
                // The value must be a single media type such as "application/json"; a string it
                // cannot parse throws before anything is sent.
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptHeader));
            }
                

            return await Client.SendAsync(requestMessage, ct);
        }
        /// <summary>
        /// Only method and request URI are checked; a null client fails later, when SendAsync reads
        /// its BaseAddress.
        /// </summary>
        private void EnsureArguments()
        {
            if (method == null)
            {
                throw new ArgumentNullException( "Method");
            }
            if (string.IsNullOrEmpty(requestUri))
            {
                throw new ArgumentNullException( "Request Uri");
            }
        }

    }
    public static class HttpResponseExtensions
    {
        /// <summary>
        /// A failure status and an empty body both return default(T); the body is read
        /// synchronously through Result.
        /// </summary>
        public static T ContentAsType<T>(this HttpResponseMessage response)
        {
            // The body is read only for a success status, and the JSON must match T or Newtonsoft
            // throws.
            if (response.IsSuccessStatusCode)
            {

                var data = response.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(data))
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data);
                else
                    return default(T);
            }
            else
                return default(T);
        }
        /// <summary>
        /// Only a success status is deserialised; if parsing throws, the exception is caught and
        /// the method falls through to default(T).
        /// </summary>
        public static async Task<T> XmlContentAsTypeAsync<T>(this HttpResponseMessage response)
        {


            if (response.IsSuccessStatusCode)
            {
                // This string is never used; the body is read again as a stream for deserialising.
                var s = await response.Content.ReadAsStringAsync();
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(T));
                var stream = await response.Content.ReadAsStreamAsync();
                try
                {
                    // Processing instructions in the body are skipped while reading.
                    System.Xml.XmlReader xreader = System.Xml.XmlReader.Create(stream, new System.Xml.XmlReaderSettings { IgnoreProcessingInstructions = true });
                    T res = (T)xs.Deserialize(xreader);
                    return res;
                }
                catch (Exception)
                {

                }
            }
            return default(T);
        }
        /// <summary>
        /// Returns the raw body whatever the status code, blocking on Result until it is read.
        /// </summary>
        public static string ContentAsJson(this HttpResponseMessage response)
        {

            return response.Content.ReadAsStringAsync().Result;

        }
        /// <summary>
        /// Same as ContentAsJson; the body is not checked to be XML.
        /// </summary>
        public static string ContentAsXml(this HttpResponseMessage response)
        {

            return response.Content.ReadAsStringAsync().Result;

        }
        /// <summary>
        /// Like the other string readers, the status code is not checked.
        /// </summary>
        public static string ContentAsString(this HttpResponseMessage response)
        {
            
            // Removes every double quote in the body, including any inside the value.
            return response.Content.ReadAsStringAsync().Result.Replace("\"", "");
        }
    }
}
