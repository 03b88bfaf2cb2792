using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Service.Tests
{
    /// <summary>Requests with a body written as the client writes it (Newtonsoft, with the DTOs' own attributes).</summary>
    public static class DataJobs
    {
        public static Task<HttpResponseMessage> SendAsync(this HttpClient client, HttpMethod method, string url, object body) =>
            client.SendAsync(new HttpRequestMessage(method, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            });

        public static async Task<T> SendAsync<T>(this HttpClient client, HttpMethod method, string url, object body) =>
            await ServiceFixture.ReadAsync<T>(await client.SendAsync(method, url, body));

        public static async Task<T> GetAsync<T>(this HttpClient client, string url) =>
            await ServiceFixture.ReadAsync<T>(await client.GetAsync(url));

        /// <summary>A name no other test uses, as the tests share one database.</summary>
        public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
