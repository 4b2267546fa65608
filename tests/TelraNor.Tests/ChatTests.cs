using Xunit;

namespace TelraNor.Tests;

[Collection("server")]
public sealed class ChatTests
{
    /// <summary>Every callback in order: "delta:&lt;text&gt;", "quota:&lt;n&gt;", "error:&lt;text&gt;".</summary>
    private static async Task<List<string>> Chat(string user, string text, CancellationToken ct = default)
    {
        var events = new List<string>();
        await new GroqClient(user).ChatStreamAsync(
            [new("system", "Be brief."), new("user", text)],
            d => events.Add("delta:" + d), e => events.Add("error:" + e), q => events.Add("quota:" + q), 0.7, ct);
        return events;
    }

    [Fact]
    public async Task Reply_streams_in_deltas_then_reports_remaining_quota_once()
    {
        var events = await Chat("chat-stream", "hello over there");

        var deltas = events.Where(e => e.StartsWith("delta:")).Select(e => e[6..]).ToList();
        Assert.True(deltas.Count > 1);
        Assert.Contains("hello over there", string.Concat(deltas));
        // With a limit of 2, one request leaves 1, so the last event must be "quota:1".
        Assert.Equal("quota:1", events[^1]);
        // Deltas plus exactly one quota event, with no error event in between.
        Assert.Equal(deltas.Count + 1, events.Count);
    }

    [Fact]
    public async Task Over_quota_the_server_error_reaches_onError_alone()
    {
        // Each call lowers the remaining count: 2 becomes 1, then 0, so the third call is over the
        // limit.
        Assert.Equal("quota:1", (await Chat("chat-limit", "one"))[^1]);
        Assert.Equal("quota:0", (await Chat("chat-limit", "two"))[^1]);

        var events = await Chat("chat-limit", "three");

        // The whole list equals this single entry, so no delta or quota callback fired.
        Assert.Equal(["error:Daily limit of 2 requests reached. Try again tomorrow."], events);
    }

    [Fact]
    public async Task Cancellation_throws_instead_of_reporting_an_error()
    {
        // The token is already cancelled before the call, so the call must throw rather than go
        // through onError.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Chat("chat-cancel", "never sent", new CancellationToken(true)));
    }
}
