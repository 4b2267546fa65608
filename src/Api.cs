using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelraNor
{
    /// <summary>
    /// The app's web API: every call goes to BaseUrl + the script's name.
    /// TELRANOR_API points it at another server, e.g. http://127.0.0.1:5080/windows/api/.
    /// </summary>
    public static class Api
    {
        public static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("TELRANOR_API") ?? "https://api.stats-host.example:8088/windows/api/")
            .TrimEnd('/') + "/";

        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Posts <paramref name="payload"/> as JSON; null on success, else the server's error text.</summary>
        public static async Task<string?> PostAsync(string name, object payload)
        {
            try
            {
                using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                using var resp = await Http.PostAsync(BaseUrl + name, content);
                if (resp.IsSuccessStatusCode)
                    return null;
                return ErrorText(await resp.Content.ReadAsStringAsync()) ?? $"HTTP {(int)resp.StatusCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>The "error" field of a JSON answer, or null.</summary>
        public static string? ErrorText(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
