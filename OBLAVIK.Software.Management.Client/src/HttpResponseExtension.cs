/*
 * Reads a response body as text and returns it raw, with quotes stripped, or deserialized with
 * Newtonsoft.Json; each read blocks on the async call.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace OBLAVIK.Software.Management.Client
{
    public static class HttpResponseExtension
    {
        /// <summary>
        /// Yields default(T) both for a non-success status and for an empty body, so for int a 0
        /// can mean either.
        /// </summary>
        public static T ContentAsType<T>(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                var data = response.Content.ReadAsStringAsync().Result;

                if (!string.IsNullOrEmpty(data))
                    return JsonConvert.DeserializeObject<T>(data);

                return default(T);
            }

            return default(T);
        }

        public static string ContentAsJson(this HttpResponseMessage response)
        {
            var result = response.Content.ReadAsStringAsync().Result;
            return result;
        }

        public static string ContentAsString(this HttpResponseMessage response)
        {
            // Removes every double quote, so a JSON string body such as "Not found" comes back as
            // Not found.
            return response.Content.ReadAsStringAsync().Result.Replace("\"", "");
        }
    }
}
