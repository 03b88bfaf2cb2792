using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace OBLAVIK.Software.Update.Client
{
  internal class HttpRequestBuilder
  {
    private HttpClient Client;
    private HttpMethod method;
    private string uriBase;
    private string requestUri = "";
    private HttpContent content;
    private string bearerToken = "";
    private string acceptHeader = "application/json";

    public HttpRequestBuilder()
    {
    }

    // Constructor
    public HttpRequestBuilder(HttpClient client, HttpMethod method, string uriBaseString)
    {
      this.Client = client;
      this.method = method;
      this.uriBase = uriBaseString;
    }

    // Adders and Setters

    public HttpRequestBuilder AddMethod(HttpMethod method)
    {
      this.method = method;
      return this;
      // Chainable API
    }

    public HttpRequestBuilder AddRequestUri(string requestUri)
    {
      this.requestUri = uriBase + "/" + requestUri;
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

    // Send it
    public async Task<HttpResponseMessage> SendAsync()
    {
      // There are some things we MUST have
      EnsureArguments();

      // We're good to go...
      HttpRequestMessage request = new HttpRequestMessage
      {
        // These 2 cannot be null
        Method = method,
        RequestUri = new Uri(requestUri)
      };

      // Optional items
      if (content != null)
      {
        request.Content = content;
      }

      // Optional: add the Bearer yoken to the request
      if (!string.IsNullOrEmpty(bearerToken))
      {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
      }

      // Optional:prepare web API for multiple media types
      // Always TRY to clear - even if we don't need them any more
      request.Headers.Accept.Clear();

      // Defaults to JSON. Passing null or empty sends no Accept header.
      if (!string.IsNullOrEmpty(acceptHeader))
      {
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptHeader));
      }

      // Send it and return
      var response = await this.Client.SendAsync(request);

      // The caller owns and disposes the response.
      return response;
    }

    // Ensure no critical arguments are missing
    private void EnsureArguments()
    {
      // Client is not checked; it must come from the constructor or SetClient.
      if (this.method == null)
        throw new ArgumentNullException("Method");

      // Stays empty until AddRequestUri is called, so that call is required before sending.
      if (string.IsNullOrEmpty(this.requestUri))
        throw new ArgumentNullException("Request Uri");
    }
  }
}
