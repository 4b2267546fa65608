// Stand-in for the app's web API (sign-in, chat model, quota/billing, VPN configs, updates, stats):
// a small ASP.NET Core minimal API serving the same routes under /windows/api/, with users in memory.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace TelraNor.ApiServer;

public static class ApiServerApp
{
    private static readonly object LogLock = new();
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record Credentials(string? username, string? password);
    private sealed record ChatMessage(string? role, string? content);
    private sealed record ChatRequest(string? model, List<ChatMessage>? messages, double? temperature, bool? stream, string? user);

    /// <summary>The answer of quota.php; property names as the app's QuotaInfo has them.</summary>
    private sealed record QuotaInfo(long SecondsLeft, long PeriodEndEpochMs, bool ActionRequired, bool HasActiveSubscription,
        bool IsTrialHead, bool TrialBindRequiredAfterExpire, bool UserNotFound, bool MatchedExpectedUser,
        string ServerTitle, string ServerMessage);

    /// <summary>Builds the server (not started). Settings: StatsLog, Version, SetupFile, FreeSecondsPerDay, VpnHost, ChatDailyQuota.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(ApiServerApp).Assembly.GetName().Name,
        });
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        var config = app.Configuration;

        string statsLog = config["StatsLog"] ?? "stats.log";
        string version = config["Version"] ?? "1.0.0";
        string? setupFile = config["SetupFile"];
        long freeSecondsPerDay = config.GetValue<long?>("FreeSecondsPerDay") ?? 3600;
        string vpnHost = config["VpnHost"] ?? "vpn.stats-host.example";
        int chatDailyQuota = config.GetValue<int?>("ChatDailyQuota") ?? 30;

        // State of this server instance.
        var users = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        var chatCounts = new Dictionary<(string User, DateOnly Day), int>();
        var firstQuotaRequest = new ConcurrentDictionary<(string User, DateOnly Day), DateTimeOffset>();

        var api = app.MapGroup("/windows/api");

        api.MapPost("/login.php", async (HttpRequest req) =>
        {
            var c = await ReadJson<Credentials>(req);
            if (c is null || string.IsNullOrWhiteSpace(c.username) || string.IsNullOrEmpty(c.password))
                return Error(400, "Username and password are required.");
            if (!users.TryGetValue(c.username, out var pw) || pw != c.password)
                return Error(401, "Wrong username or password.");
            return Results.Json(new { ok = true });
        });

        api.MapPost("/register.php", async (HttpRequest req) =>
        {
            var c = await ReadJson<Credentials>(req);
            if (c is null || string.IsNullOrWhiteSpace(c.username) || string.IsNullOrEmpty(c.password))
                return Error(400, "Username and password are required.");
            if (!users.TryAdd(c.username, c.password))
                return Error(409, "This username is already taken.");
            return Results.Json(new { ok = true });
        });

        // Unlike a chat model, this route only echoes the last user message back as "You said: …",
        // one word per event; the model and temperature fields are read but ignored.
        api.MapPost("/chat.php", async (HttpContext ctx) =>
        {
            var chat = await ReadJson<ChatRequest>(ctx.Request);
            if (chat is null)
                return Error(400, "Invalid request body.");
            var lastUser = chat.messages?.LastOrDefault(m => string.Equals(m.role, "user", StringComparison.OrdinalIgnoreCase));
            if (lastUser is null || string.IsNullOrWhiteSpace(lastUser.content))
                return Error(400, "No user message.");

            var key = (chat.user ?? "anonymous", DateOnly.FromDateTime(DateTime.UtcNow));
            int remaining;
            lock (chatCounts)
            {
                chatCounts.TryGetValue(key, out var used);
                if (used >= chatDailyQuota)
                    return Error(429, $"Daily limit of {chatDailyQuota} requests reached. Try again tomorrow.");
                chatCounts[key] = used + 1;
                remaining = chatDailyQuota - used - 1;
            }

            var res = ctx.Response;
            res.ContentType = "text/event-stream";
            res.Headers.CacheControl = "no-cache";
            res.Headers["X-Quota-Remaining"] = remaining.ToString();

            var words = ("You said: " + lastUser.content.Trim()).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                var piece = i < words.Length - 1 ? words[i] + " " : words[i];
                var json = JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece } } } });
                await res.WriteAsync("data: " + json + "\n\n", ctx.RequestAborted);
                await res.Body.FlushAsync(ctx.RequestAborted);
            }
            await res.WriteAsync("data: [DONE]\n\n", ctx.RequestAborted);
            return Results.Empty;
        });

        api.MapGet("/quota.php", (string? username) =>
        {
            var name = username ?? "";
            var now = DateTimeOffset.UtcNow;
            var first = firstQuotaRequest.GetOrAdd((name, DateOnly.FromDateTime(now.UtcDateTime)), now);
            var end = first.AddSeconds(freeSecondsPerDay);
            long left = Math.Max(0, (long)Math.Floor((end - now).TotalSeconds));
            bool known = name.Length > 0 && users.ContainsKey(name);
            var info = left == 0
                ? new QuotaInfo(0, end.ToUnixTimeMilliseconds(), true, false, false, false, !known, known,
                    "Free time is over",
                    "Your free daily VPN time is used up. Come back tomorrow or buy unlimited access.")
                : new QuotaInfo(left, end.ToUnixTimeMilliseconds(), false, false, false, false, !known, known,
                    "Free time",
                    $"You have {left / 60} min {left % 60} s of free VPN time left today.");
            return Results.Json(info);
        });

        api.MapGet("/ovpn.php", (string? country, string? username) =>
        {
            if (country is null || country.Length != 2 || !country.All(char.IsAsciiLetter))
                return Error(400, "country must be a two-letter code.");
            var cc = country.ToLowerInvariant();
            var text = string.Join("\n",
                $"# TelraNor config for country {country.ToUpperInvariant()}, user {username ?? "anonymous"}",
                "client",
                "dev tun",
                "proto udp",
                $"remote {cc}.{vpnHost} 1194",
                "resolv-retry infinite",
                "nobind",
                "persist-key",
                "persist-tun",
                "remote-cert-tls server",
                "cipher AES-256-GCM",
                "verb 3") + "\n";
            return Results.Text(text, "text/plain", Encoding.UTF8);
        });

        api.MapGet("/version.php", (HttpRequest req) => Results.Json(new
        {
            version,
            url = $"{req.Scheme}://{req.Host}{req.PathBase}/windows/api/TelraNorSetup.exe",
        }));

        // The purchase page (billing is not rebuilt): nothing can be bought, every account stays unpaid.
        api.MapGet("/buy.php", () => Results.Content(
            "<html><body><p>Purchases are not available on this server; the account stays on the free plan.</p></body></html>",
            "text/html", Encoding.UTF8));

        api.MapGet("/TelraNorSetup.exe", () =>
        {
            if (string.IsNullOrEmpty(setupFile) || !File.Exists(setupFile))
                return Error(404, "No setup file.");
            return Results.File(Path.GetFullPath(setupFile), "application/octet-stream", "TelraNorSetup.exe");
        });

        api.MapPost("/onesignal_sync.php", async (HttpRequest req) =>
        {
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            var body = (await reader.ReadToEndAsync()).Replace("\r", "").Replace("\n", "");
            lock (LogLock)
                File.AppendAllText(statsLog, body + "\n");
            return Results.Json(new { ok = true });
        });

        return app;
    }

    /// <summary>The started server's base address, e.g. "http://127.0.0.1:41234" (also for --urls ...:0).</summary>
    public static string BaseAddress(WebApplication app)
    {
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        var address = addresses?.FirstOrDefault() ?? app.Urls.First();
        return address.TrimEnd('/');
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static async Task<T?> ReadJson<T>(HttpRequest req) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(req.Body, ReadOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
