/*
 * Sends a chat history to chat.php and reads the reply as server-sent events, handing each text
 * fragment to a callback as it arrives. Results come back only through three callbacks: text
 * fragments, an error message, and the remaining quota once the stream has ended. Failures other
 * than the caller's own cancellation go to the error callback rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TelraNor
{
    /// <summary>
    /// The AI chat: streams the server's answer (chat.php, OpenAI-style server-sent events).
    /// </summary>
    public sealed class GroqClient
    {
        public record ChatMsg(string Role, string Content);

        private const string Model = "llama-3.1-8b-instant";
        private readonly string? _user;

        public GroqClient(string? user)
        {
            _user = user;
        }

        public async Task ChatStreamAsync(IEnumerable<ChatMsg> history, Action<string> onDelta, Action<string> onError,
            Action<int> onQuotaRemaining, double temperature, CancellationToken ct)
        {
            var payload = new
            {
                model = Model,
                messages = history.Select(m => new { role = m.Role, content = m.Content }).ToList(),
                temperature,
                stream = true,
                user = _user
            };
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Api.BaseUrl + "chat.php")
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
                };
                // ResponseHeadersRead returns once the headers arrive, so the body can be read
                // line by line while the server is still writing it.
                using var resp = await Api.Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode)
                {
                    var body = await resp.Content.ReadAsStringAsync(ct);
                    onError(Api.ErrorText(body) ?? $"HTTP {(int)resp.StatusCode}");
                    return;
                }

                using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync(ct));
                string? line;
                while ((line = await reader.ReadLineAsync(ct)) != null)
                {
                    // Blank separator lines and other non-data lines are skipped; the JSON is what
                    // follows the five-character "data:" prefix.
                    if (!line.StartsWith("data:", StringComparison.Ordinal))
                        continue;
                    var data = line.Substring(5).Trim();
                    if (data == "[DONE]")
                        break;
                    // A data line that is not JSON or lacks choices[0].delta throws here and is
                    // reported through onError; fragments already delivered stay with the caller.
                    using var doc = JsonDocument.Parse(data);
                    var delta = doc.RootElement.GetProperty("choices")[0].GetProperty("delta");
                    if (delta.TryGetProperty("content", out var content))
                        onDelta(content.GetString() ?? string.Empty);
                }

                // The header is read only after the stream ends, and onQuotaRemaining is never
                // called if it is absent or not an integer.
                if (resp.Headers.TryGetValues("X-Quota-Remaining", out var values)
                    && int.TryParse(values.FirstOrDefault(), out var remaining))
                    onQuotaRemaining(remaining);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation by the caller's token is rethrown; other cancellations, such
                // as a timeout, go to onError.
                throw;
            }
            catch (Exception ex)
            {
                onError(ex.Message);
            }
        }
    }
}
