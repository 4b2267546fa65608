/*
 * Tests DomainBypassManager's route handling without touching the real routing table. A static
 * constructor puts the stub directory first on PATH, and each test points TELRANOR_CMD_LOG at its
 * own temporary file, whose lines the assertions read. Expected route lines end with a tail built
 * from the machine's real uplink. Assertions compare the route commands logged after a given
 * count, ignoring their order.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TelraNor.Routing;

using Xunit;

namespace TelraNor.Tests;

/// <summary>Runs DomainBypassManager against stubs/bin (route, netsh, ipconfig), never the machine's own route.</summary>
public sealed class BypassRoutingTests : IDisposable
{
    private static readonly string Via;
    private readonly string _dir = Directory.CreateTempSubdirectory("telranor-routes-").FullName;
    private string Log => Path.Combine(_dir, "cmd.log");

    static BypassRoutingTests()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' folder until one holds TelraNor.sln; running out of
        // parent folders throws.
        while (root != null && !File.Exists(Path.Combine(root.FullName, "TelraNor.sln")))
            root = root.Parent;
        var bin = Path.Combine(root?.FullName ?? throw new InvalidOperationException("TelraNor.sln not found"), "stubs", "bin");
        // A missing or non-executable stub would let PATH fall through to the machine's own route.
        var stub = Path.Combine(bin, "route");
        // File.GetUnixFileMode is not supported on Windows, so the type initializer fails there
        // and these tests run only on Unix-like systems.
        if (!File.Exists(stub) || !File.GetUnixFileMode(stub).HasFlag(UnixFileMode.UserExecute))
            throw new InvalidOperationException("stubs/bin/route is missing or not executable");
        // Prepending makes the stub directory win the PATH lookup for the whole test process.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        // The uplink as the manager finds it: an up, non-VPN interface with an IPv4 gateway.
        var uplink = NetworkInterface.GetAllNetworkInterfaces().First(n =>
            n.OperationalStatus == OperationalStatus.Up
            && !new[] { "TAP", "OpenVPN", "TUN", "WireGuard", "Wintun" }.Any(h =>
                (n.Name + " " + n.Description).Contains(h, StringComparison.OrdinalIgnoreCase))
            && n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));
        var props = uplink.GetIPProperties();
        var gateway = props.GatewayAddresses.First(g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address;
        Via = $"{gateway} metric 5 IF {props.GetIPv4Properties().Index}";
    }

    public BypassRoutingTests()
    {
        Environment.SetEnvironmentVariable("TELRANOR_CMD_LOG", Log);
        // Environment variables are shared by the whole process, so a refusal left by another test
        // is cleared.
        Environment.SetEnvironmentVariable("TELRANOR_ROUTE_REFUSE", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELRANOR_ROUTE_REFUSE", null);
        Directory.Delete(_dir, true);
    }

    private static DomainBypassManager.BypassProfile Profile(string[] domains, params string[] cidrs)
    {
        var p = new DomainBypassManager.BypassProfile();
        p.Domains.UnionWith(domains);
        p.Cidrs.UnionWith(cidrs);
        return p;
    }

    /// <summary>
    /// Empty when nothing has been logged yet.
    /// </summary>
    private string[] Lines() => File.Exists(Log) ? File.ReadAllLines(Log) : [];

    /// <summary>The route commands logged after the first <paramref name="skip"/> are exactly <paramref name="expected"/>.</summary>
    private void AssertRoutes(int skip, params string[] expected) =>
        Assert.Equal(expected.Order(), Lines().Where(l => l.StartsWith("route ") || l.StartsWith("REFUSED route "))
            .Skip(skip).Order());

    [Fact]
    public async Task Apply_routes_new_targets_via_the_uplink_and_deletes_those_that_left()
    {
        using var manager = new DomainBypassManager();
        await manager.ApplyDeltaAsync(Profile(["localhost"],
            "203.0.113.0/24", "198.51.100.0/24", "300.1.2.3/24", "10.0.0.0/40"), forceDropActive: false);
        AssertRoutes(0,
            $"route add 127.0.0.1 mask 255.255.255.255 {Via}",
            $"route add 203.0.113.0 mask 255.255.255.0 {Via}",
            $"route add 198.51.100.0 mask 255.255.255.0 {Via}");

        await manager.ApplyDeltaAsync(Profile([], "203.0.113.0/24"), dropMillis: 10);
        AssertRoutes(3, "route delete 127.0.0.1", "route delete 198.51.100.0 mask 255.255.255.0");
        Assert.Contains(Lines(), l => l.StartsWith("netsh advfirewall firewall add rule") && l.EndsWith("remoteip=127.0.0.1"));
    }

    [Fact]
    public void Apply_returns_once_the_routes_are_in_place()
    {
        using var manager = new DomainBypassManager();
        manager.Apply(Profile(["localhost"], "203.0.113.0/24"));
        AssertRoutes(0,
            $"route add 127.0.0.1 mask 255.255.255.255 {Via}",
            $"route add 203.0.113.0 mask 255.255.255.0 {Via}");
    }

    [Fact]
    public async Task Refused_route_is_never_deleted_and_Cleanup_deletes_the_rest_once()
    {
        // The stub refuses the route for this network address, and the log shows the add with a
        // REFUSED prefix.
        Environment.SetEnvironmentVariable("TELRANOR_ROUTE_REFUSE", "203.0.113.0");
        var manager = new DomainBypassManager();
        await manager.ApplyDeltaAsync(Profile(["localhost"], "203.0.113.0/24", "198.51.100.0/24"), forceDropActive: false);
        AssertRoutes(0,
            $"route add 127.0.0.1 mask 255.255.255.255 {Via}",
            $"REFUSED route add 203.0.113.0 mask 255.255.255.0 {Via}",
            $"route add 198.51.100.0 mask 255.255.255.0 {Via}");

        await manager.ApplyDeltaAsync(Profile(["localhost"], "198.51.100.0/24"), forceDropActive: false);
        AssertRoutes(3);

        manager.Cleanup();
        AssertRoutes(3, "route delete 127.0.0.1", "route delete 198.51.100.0 mask 255.255.255.0");
        // A second Cleanup logs nothing more, so the count stays at five.
        manager.Cleanup();
        AssertRoutes(5);
    }
}
