using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using OBLAVIK.Software.Update.Data;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Semver;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace OBLAVIK.Software.Update.Client
{
  /// <summary>
  /// Static class provides a number of well named error messages
  /// </summary>
  public static class UpdateStatuses
  {
    /// <summary>
    /// Service communications was OK and no error
    /// </summary>
    public static int Success = 0;
    /// <summary>
    /// The service couldn't be found on the end point specified
    /// </summary>
    public static int ServiceNotFound = 1;
    /// <summary>
    /// The service did not respond as expected
    /// </summary>
    public static int ServiceCommsError = 2;
  }

  /// <summary>
  /// This SDK provides update capability for desktop or mobile applications. This client accesses the Synchronization Web API service.
  /// </summary>
  public interface IUpdaterClient
  {
    Task<int> ConfigureServiceAsync(ServiceConfiguration configuration);
    Task<ServiceConfiguration> GetServiceConfigurationAsync();
    Task<ApplicationUpdateInfo> CheckForUpdateAsync(string applicationId, int? modelCode, SemVersion installedVersion);
    Task<AppStatuses> StartDownloadAsync(ApplicationUpdateInfo application);
    Task<int> UpdateApplicationAsync(ApplicationUpdateInfo application);
    Task<DownloadProgress> GetApplicationStatusAsync(ApplicationUpdateInfo application);
    Task<int> CheckServiceStatusAsync();
  }

  public class UpdaterClient : IUpdaterClient
  {
    /// <summary>
    /// Gets or sets the OBLAVIK "Update" web Api service URL. This URL is used when any calls are made to endpoint provided by the service.
    /// </summary>
    public string ServiceUrl { get; set; }

    private HttpClient httpClient;

    /// <summary>
    ///  The default constructor are provided. The application creates an instance of this class, sets the appropriate properties and then calls the required methods.
    /// </summary>
    public UpdaterClient()
    {
      ServiceUrl = "http://localhost:17170/api";
      httpClient = new HttpClient();
    }

    public UpdaterClient(string url)
    {
      ServiceUrl = url;
      httpClient = new HttpClient();
    }

    /// <summary>
    /// Register a new Application with the update service.
    /// </summary>
    public async Task<int> RegisterAsync(string appId)
    {
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Put, this.ServiceUrl)
                                    .AddRequestUri("Application/" + appId + "/Register")
                                    .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        return UpdateStatuses.Success;
      }

      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        return UpdateStatuses.ServiceNotFound;
      }

      return UpdateStatuses.ServiceCommsError;
    }

    public async Task<int> CheckServiceStatusAsync()
    {
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Get, this.ServiceUrl)
                                    .AddRequestUri("Service/Status")
                                    .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        return JsonConvert.DeserializeObject<int>(response.Content.ReadAsStringAsync().Result);
      }

      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        return UpdateStatuses.ServiceNotFound;
      }

      return UpdateStatuses.ServiceCommsError;
    }

    /// <summary>
    /// Checks for the existence of a new version of the application.
    /// Used as part of the check update procedure
    /// </summary>
    /// <returns>If seccessful, returns an object containing a download manifest, Otherwise returns NULL</returns>
    public async Task<ApplicationUpdateInfo> CheckForUpdateAsync(string applicationId, int? modelCode, SemVersion installedVersion)
    {
      ApplicationUpdateInfo newVersion = null;

      // Construct the request Uri
      var builder = new StringBuilder();
      builder.Append("Application/" + applicationId + "/Info");

      // Add Query string
      if (modelCode.HasValue)
      {
        builder.Append(string.Format("?modelCode={0}", modelCode));
      }

      if (installedVersion != null)
      {
        if (modelCode.HasValue)
          builder.Append("&");
        else
          builder.Append("?");

        builder.Append(string.Format("version={0}", installedVersion));
      }

      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Get, this.ServiceUrl)
                                    .AddRequestUri(builder.ToString())
                                    .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        var result = response.Content.ReadAsStringAsync().Result;
        newVersion = JsonConvert.DeserializeObject<ApplicationUpdateInfo>(result);
      }

      return newVersion;
    }

    public async Task<AppStatuses> StartDownloadAsync(ApplicationUpdateInfo application)
    {
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Get, this.ServiceUrl)
                                     .AddRequestUri("Application/" + application.Id + "/StartDownload")
                                     .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        return response.ContentAsType<AppStatuses>();
      }
      return AppStatuses.NotStarted;
    }

    public async Task<int> UpdateApplicationAsync(ApplicationUpdateInfo application)
    {
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Post, this.ServiceUrl)
                                                      .AddRequestUri("Application/" + application.Id + "/ExtractUpdate")
                                                      .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        //Ok, new updater version is extracted, perform update
        var status = response.ContentAsType<ExtractionStatus>();
        if (status == null || string.IsNullOrEmpty(status.ExecutableFile))
        {
          return UpdateStatuses.ServiceCommsError;
        }

        Process.Start(new ProcessStartInfo(status.ExecutableFile)).WaitForExit();
        return UpdateStatuses.Success;
      }

      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        return UpdateStatuses.ServiceNotFound;
      }

      return UpdateStatuses.ServiceCommsError;
    }

    public async Task<DownloadProgress> GetApplicationStatusAsync(ApplicationUpdateInfo application)
    {
      DownloadProgress status = null;

      // Construct the request Uri
      var builder = new StringBuilder();
      builder.Append("Application/" + application.Id + "/Status");

      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Get, this.ServiceUrl)
                                                  .AddRequestUri(builder.ToString())
                                                  .SendAsync();
      if (response.IsSuccessStatusCode)
      {
          var result = response.Content.ReadAsStringAsync().Result;
          status = JsonConvert.DeserializeObject<DownloadProgress>(result);
      }

      return status;
    }

    public async Task<int> ConfigureServiceAsync(ServiceConfiguration configuration)
    {
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Post, this.ServiceUrl)
                                      .AddRequestUri("Service/Configuration")
                                      .AddContent(new StringContent(JsonConvert.SerializeObject(configuration), Encoding.UTF8, "application/json"))
                                      .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        return response.ContentAsType<int>();
      }

      if (response.StatusCode == HttpStatusCode.NotFound)
      {
        return UpdateStatuses.ServiceNotFound;
      }

      return UpdateStatuses.ServiceCommsError;
    }

    public async Task<ServiceConfiguration> GetServiceConfigurationAsync()
    {
      ServiceConfiguration status = null;
      var response = await new HttpRequestBuilder(this.httpClient, HttpMethod.Get, this.ServiceUrl)
                                                              .AddRequestUri("Service/Configuration")
                                                              .SendAsync();
      if (response.IsSuccessStatusCode)
      {
        var result = response.Content.ReadAsStringAsync().Result;
        status = JsonConvert.DeserializeObject<ServiceConfiguration>(result);
      }

      return status;
    }
  }
}
