/*
 * Starts the API server app in-process with a temporary stats log and a daily chat quota of 2,
 * then publishes its address through TELRANOR_API. xUnit shares one instance across the "server"
 * collection and disposes it afterwards.
 */
using Microsoft.AspNetCore.Builder;
using TelraNor.ApiServer;

using Xunit;

namespace TelraNor.Tests;

/// <summary>The stand-in API server on 127.0.0.1; Api.BaseUrl is pointed at it before anything reads it.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private WebApplication? _app;
    private readonly string _dir = Directory.CreateTempSubdirectory("telranor-api-").FullName;
    public string StatsLog => Path.Combine(_dir, "stats.log");

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port; BaseAddress then reads the address that was
        // actually bound.
        _app = ApiServerApp.Build(["--urls", "http://127.0.0.1:0", "--StatsLog", StatsLog,
            "--ChatDailyQuota", "2", "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        var baseUrl = ApiServerApp.BaseAddress(_app) + "/windows/api/";
        Environment.SetEnvironmentVariable("TELRANOR_API", baseUrl);
        // A mismatch means the client resolved its base URL from some other value.
        if (Api.BaseUrl != baseUrl)
            throw new InvalidOperationException("Api.BaseUrl was read before the stand-in server started.");
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
        // Recursive delete also removes stats.log.
        Directory.Delete(_dir, true);
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
