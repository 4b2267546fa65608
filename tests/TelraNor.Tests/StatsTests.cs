using System.Text.Json;

using Xunit;

namespace TelraNor.Tests;

[Collection("server")]
public sealed class StatsTests : IDisposable
{
    private static readonly string UserDat = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.dat");
    private readonly string _log;

    public StatsTests(ServerFixture server)
    {
        _log = server.StatsLog;
        File.Delete(_log);
        File.Delete(UserDat);
    }

    public void Dispose() => File.Delete(UserDat);

    /// <summary>
    /// A missing log counts as nothing logged. Clone gives each element a copy that does not depend
    /// on its parsed document.
    /// </summary>
    private List<JsonElement> Logged() => !File.Exists(_log)
        ? []
        : File.ReadAllLines(_log).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();

    private JsonElement LoggedOnce(string action, string username)
    {
        // Fails unless exactly one line was logged.
        var entry = Assert.Single(Logged());
        Assert.Equal(action, entry.GetProperty("action").GetString());
        Assert.Equal(username, entry.GetProperty("username").GetString());
        return entry;
    }

    [Fact]
    public async Task Login_sends_user_with_device_fields()
    {
        // Login takes the username as an argument rather than reading user.dat.
        await OneSignalStatsService.OnUserAuthorizedAsync("alice");

        var entry = LoggedOnce("login", "alice");
        Assert.Equal("windows", entry.GetProperty("platform").GetString());
        Assert.Equal(Environment.MachineName, entry.GetProperty("device_name").GetString());
        Assert.NotEmpty(entry.GetProperty("os").GetString()!);
        Assert.NotEmpty(entry.GetProperty("timezone").GetString()!);
        Assert.True(entry.TryGetProperty("language", out _));
    }

    [Fact]
    public async Task Without_a_saved_user_nothing_is_sent()
    {
        // null leaves user.dat absent, and " \n" saves only whitespace. Neither case may log
        // anything for any of the three calls.
        foreach (var saved in new[] { null, " \n" })
        {
            if (saved != null)
                File.WriteAllText(UserDat, saved);
            await OneSignalStatsService.TrackAppOpenAsync();
            await OneSignalStatsService.TrackVpnConnectedAsync("DE");
            await OneSignalStatsService.LogoutAsync();
        }
        Assert.Empty(Logged());
    }

    [Fact]
    public async Task App_open_sends_the_saved_user_trimmed()
    {
        // The trailing newline must be trimmed, so the logged name is "bob".
        File.WriteAllText(UserDat, "bob\n");
        await OneSignalStatsService.TrackAppOpenAsync();

        Assert.Equal("windows", LoggedOnce("app_open", "bob").GetProperty("platform").GetString());
    }

    [Fact]
    public async Task Vpn_connect_sends_the_country()
    {
        File.WriteAllText(UserDat, "carol");
        await OneSignalStatsService.TrackVpnConnectedAsync("DE");

        Assert.Equal("DE", LoggedOnce("vpn_connect", "carol").GetProperty("country_code").GetString());
    }

    [Fact]
    public async Task Logout_sends_the_saved_user()
    {
        File.WriteAllText(UserDat, "dave");
        await OneSignalStatsService.LogoutAsync();

        LoggedOnce("logout", "dave");
    }
}
