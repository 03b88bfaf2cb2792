/*
 * Extension methods read a response body synchronously by blocking on ReadAsStringAsync, returning
 * it as deserialized JSON, raw text, or text with quotes removed.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace OBLAVIK.Software.Update.Client
{
  public static class HttpResponseExtensions
  {
    public static T ContentAsType<T>(this HttpResponseMessage response)
    {
      // A failed status or an empty body yields default(T), so an int comes back as 0.
      if (response.IsSuccessStatusCode)
      {
        var data = response.Content.ReadAsStringAsync().Result;
        if (string.IsNullOrEmpty(data))
          return default;
        return JsonConvert.DeserializeObject<T>(data);
      }
      else
      {
        return default;
      }
    }
    public static string ContentAsJson(this HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

    /// <summary>
    /// Removes every double quote, so the JSON string "v1.2" becomes v1.2.
    /// </summary>
    public static string ContentAsString(this HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result.Replace("\"", "");
  }
}
