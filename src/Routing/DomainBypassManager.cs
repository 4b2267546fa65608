/*
 * Sends the IPv4 addresses of chosen domains and chosen CIDR ranges around VPN adapters by adding
 * routes through the first non-VPN uplink gateway with the Windows route command. Successfully
 * added routes are recorded, so each apply only deletes what left the profile and adds what is
 * new, and Cleanup or Dispose deletes everything recorded. If the uplink gateway or interface
 * changed since the last apply, every recorded route is deleted first and rebuilt. A single-permit
 * semaphore serializes applies and cleanup, and every external command runs through
 * RunProcessAsync with a timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelraNor.Routing
{
    public sealed class DomainBypassManager : IDisposable
    {
        /// <summary>
        /// Desired state for one apply: Domains are resolved to IPv4 on every call, and Cidrs are
        /// expected in "address/prefix" form; both sets ignore case, so entries differing only in
        /// case collapse.
        /// </summary>
        public sealed class BypassProfile
        {
            public HashSet<string> Domains { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> Cidrs { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matched as case-insensitive substrings of an adapter's name plus description; any hit
        /// excludes that adapter from uplink selection.
        /// </summary>
        private static readonly string[] _vpnHints = { "TAP", "OpenVPN", "TUN", "WireGuard", "Wintun" };

        /// <summary>
        /// Hold only routes whose add command exited with 0; they are the baseline for the next
        /// delta and the list Cleanup deletes.
        /// </summary>
        private readonly HashSet<string> _lastIPs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _lastCIDRs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recomputed by ResolveUplink on each apply; the _last fields keep the values from the
        /// last apply that ran to the end, with -1 and null meaning none has.
        /// </summary>
        private IPAddress _gateway;
        private int _ifIndex = -1;
        private string _lastGatewayStr;
        private int _lastIfIndex = -1;
        private readonly SemaphoreSlim _applyLock = new SemaphoreSlim(1, 1);

        public void Dispose()
        {
            Cleanup();
        }

        public void Cleanup()
        {
            // Blocks synchronously until any running apply finishes.
            _applyLock.Wait();
            try
            {
                // Snapshots are iterated; any exception is swallowed and the finally block still
                // clears both sets, so the manager forgets its routes whatever the delete outcome.
                foreach (var ip in _lastIPs.ToArray())
                    RunRouteAsync($"delete {ip}", 2500).GetAwaiter().GetResult();

                foreach (var c in _lastCIDRs.ToArray())
                    if (TryCidrToMask(c, out var net, out var mask))
                        RunRouteAsync($"delete {net} mask {mask}", 2500).GetAwaiter().GetResult();
            }
            catch
            {
            }
            finally
            {
                _lastIPs.Clear();
                _lastCIDRs.Clear();
                _applyLock.Release();
            }
        }

        /// <summary>
        /// Blocking wrapper that uses the defaults: active connections are dropped for 1500 ms.
        /// </summary>
        public void Apply(BypassProfile profile)
        {
            ApplyDeltaAsync(profile).GetAwaiter().GetResult();
        }

        public async Task ApplyDeltaAsync(BypassProfile profile, bool forceDropActive = true, int dropMillis = 1500,
            CancellationToken ct = default)
        {
            // Acquired before the try, so a cancelled wait throws without reaching the Release in
            // finally.
            await _applyLock.WaitAsync(ct).ConfigureAwait(false);
            var sw = Stopwatch.StartNew();
            try
            {
                // Thrown inside the try so the lock is released; the _last uplink values stay
                // unchanged.
                if (!ResolveUplink())
                    throw new InvalidOperationException("Не найден обычный шлюз (НЕ TAP/TUN/WireGuard).");

                var gatewayStr = _gateway?.ToString();

                // Routes recorded earlier point at the old gateway, so they are all deleted and
                // the sets cleared, which makes every current entry count as new and be re-added
                // through the new uplink. On the first call the sets are empty, so this does
                // nothing.
                if (_lastIfIndex < 0 || _lastGatewayStr == null || _lastIfIndex != _ifIndex ||
                    !string.Equals(_lastGatewayStr, gatewayStr, StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var ip in _lastIPs.ToArray())
                        await RunRouteAsync($"delete {ip}", 2500).ConfigureAwait(false);
                    foreach (var c in _lastCIDRs.ToArray())
                        if (TryCidrToMask(c, out var net, out var mask))
                            await RunRouteAsync($"delete {net} mask {mask}", 2500).ConfigureAwait(false);
                    _lastIPs.Clear();
                    _lastCIDRs.Clear();
                }

                // Only IPv4 results are kept and a failed lookup is swallowed, so a domain that
                // stops resolving contributes nothing and its old addresses become removals.
                // Example: last time A and B, now B and C, so A is removed and C is added.
                var resolvedNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in profile.Domains)
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    try
                    {
                        foreach (var ip in Dns.GetHostAddresses(d))
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                                resolvedNow.Add(ip.ToString());
                    }
                    catch
                    {
                    }
                }

                // CIDRs are not validated here; an invalid one lands in cidrsToAdd on every apply,
                // is skipped by TryCidrToMask and is never recorded.
                var cidrsNow = new HashSet<string>(profile.Cidrs.Where(s => !string.IsNullOrWhiteSpace(s)),
                    StringComparer.OrdinalIgnoreCase);

                // All four deltas are taken from the sets before any route changes.
                var ipsToAdd = resolvedNow.Except(_lastIPs, StringComparer.OrdinalIgnoreCase).ToArray();
                var ipsToRemove = _lastIPs.Except(resolvedNow, StringComparer.OrdinalIgnoreCase).ToArray();
                var cidrsToAdd = cidrsNow.Except(_lastCIDRs, StringComparer.OrdinalIgnoreCase).ToArray();
                var cidrsToRemove = _lastCIDRs.Except(cidrsNow, StringComparer.OrdinalIgnoreCase).ToArray();

                // Delete results are not checked; these entries are dropped from the sets further
                // down either way.
                foreach (var ip in ipsToRemove)
                    await RunRouteAsync($"delete {ip}", 2500).ConfigureAwait(false);

                foreach (var c in cidrsToRemove)
                    if (TryCidrToMask(c, out var net, out var mask))
                        await RunRouteAsync($"delete {net} mask {mask}", 2500).ConfigureAwait(false);

                foreach (var c in cidrsToAdd)
                    if (TryCidrToMask(c, out var net, out var mask))
                    {
                        // Metric 5 and IF pin the route to the uplink interface index; only a zero
                        // exit code records the entry, so a failed add is retried on the next
                        // apply.
                        var ok = await RunRouteAsync($"add {net} mask {mask} {_gateway} metric 5 IF {_ifIndex}", 4000)
                            .ConfigureAwait(false);
                        if (ok) _lastCIDRs.Add(c);
                    }

                foreach (var ip in ipsToAdd)
                {
                    var ok = await RunRouteAsync($"add {ip} mask 255.255.255.255 {_gateway} metric 5 IF {_ifIndex}",
                        4000).ConfigureAwait(false);
                    if (ok) _lastIPs.Add(ip);
                }

                foreach (var ip in ipsToRemove)
                    _lastIPs.Remove(ip);
                foreach (var c in cidrsToRemove)
                    _lastCIDRs.Remove(c);

                // Not awaited, so these run concurrently while the method continues and their
                // results are ignored; they clear the DNS cache, destination cache and ARP cache.
                RunCmdAsync("ipconfig", "/flushdns", 4000);
                RunCmdAsync("netsh", "int ip delete destinationcache", 4000);
                RunCmdAsync("netsh", "interface ip delete arpcache", 4000);

                // Only addresses that lost their bypass route are blocked, for dropMillis, so
                // connections still open to them are interrupted.
                if (forceDropActive && ipsToRemove.Length > 0)
                    await DropTemporarilyAsync(ipsToRemove, dropMillis, ct).ConfigureAwait(false);

                // Reached only when everything above completed, so after an exception the next
                // call still compares against the previous uplink.
                _lastIfIndex = _ifIndex;
                _lastGatewayStr = gatewayStr;
            }
            finally
            {
                _applyLock.Release();
            }
        }

        /// <summary>
        /// Blocks the given addresses in both directions with temporary firewall rules, waits, then
        /// deletes the rules. Addresses are grouped 20 per rule by index / 20; for example, 45
        /// addresses give buckets of 20, 20 and 5, so six rules.
        /// </summary>
        private async Task DropTemporarilyAsync(IEnumerable<string> remoteIps, int ms, CancellationToken ct)
        {
            var distinctIps = remoteIps.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (distinctIps.Length == 0)
                return;

            var buckets = distinctIps.Select((ip, i) => new { ip, i })
                .GroupBy(x => x.i / 20, x => x.ip).ToList();

            var createdRules = new List<string>();
            foreach (var bucket in buckets)
            {
                // A fresh GUID in N format, 32 hex digits without hyphens, makes each bucket's
                // rule names unique. Only rules whose add exited with 0 are kept for deletion.
                var ruleName = $"VALDEVIKTempDrop_{Guid.NewGuid():N}";
                var list = string.Join(",", bucket);
                if (await RunCmdAsync("netsh",
                    $"advfirewall firewall add rule name=\"{ruleName}_out\" dir=out action=block remoteip={list}",
                    5000).ConfigureAwait(false))
                    createdRules.Add(ruleName + "_out");
                if (await RunCmdAsync("netsh",
                    $"advfirewall firewall add rule name=\"{ruleName}_in\" dir=in action=block remoteip={list}", 5000)
                    .ConfigureAwait(false))
                    createdRules.Add(ruleName + "_in");
            }

            try
            {
                // A cancelled wait is swallowed, so the rules are still removed.
                await Task.Delay(ms, ct).ConfigureAwait(false);
            }
            catch
            {
            }

            // Deletes are not awaited; the method returns while they run.
            foreach (var r in createdRules)
                RunCmdAsync("netsh", $"advfirewall firewall delete rule name=\"{r}\"", 4000);
        }

        /// <summary>
        /// Takes the first Up interface in enumeration order that matches no VPN hint and has both
        /// an IPv4 gateway and IPv4 properties. The fields are reset first, so a false result
        /// leaves -1 and null.
        /// </summary>
        private bool ResolveUplink()
        {
            _ifIndex = -1;
            _gateway = null;

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.OperationalStatus == OperationalStatus.Up))
            {
                var title = (ni.Name + " " + ni.Description);
                if (_vpnHints.Any(h => title.IndexOf(h, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;

                var props = ni.GetIPProperties();
                var gateway = props.GatewayAddresses.Select(g => g?.Address)
                    .FirstOrDefault(a => a != null && a.AddressFamily == AddressFamily.InterNetwork);
                var v4 = props.GetIPv4Properties();
                if (gateway != null && v4 != null)
                {
                    _gateway = gateway;
                    _ifIndex = v4.Index;
                    return true;
                }
            }

            return false;
        }

        private static bool TryCidrToMask(string cidr, out string net, out string mask)
        {
            net = "";
            mask = "";
            var parts = cidr.Split('/');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var prefix) || prefix < 0 || prefix > 32)
                return false;
            if (!IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                return false;
            var maskInt = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            mask = $"{(maskInt >> 24) & 255}.{(maskInt >> 16) & 255}.{(maskInt >> 8) & 255}.{maskInt & 255}";
            net = parts[0];
            return true;
        }

        /// <summary>
        /// Returns the exit code or -1 if the process did not start, -2 on timeout with the process
        /// tree killed and partial output kept, or -3 on any exception, with its message in the
        /// stderr slot.
        /// </summary>
        private static async Task<(int code, string stdout, string stderr)> RunProcessAsync(
            string fileName, string args, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // EnableRaisingEvents is needed for Exited to fire. Continuations run
                // asynchronously so awaiting code does not run on the event thread.
                using (var p = new Process {StartInfo = psi, EnableRaisingEvents = true})
                {
                    var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                    var stdoutSb = new StringBuilder();
                    var stderrSb = new StringBuilder();

                    p.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data != null) stdoutSb.AppendLine(e.Data);
                    };
                    p.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null) stderrSb.AppendLine(e.Data);
                    };
                    p.Exited += (s, e) => { tcs.TrySetResult(p.ExitCode); };

                    if (!p.Start())
                        return (-1, "", "failed to start");

                    // Both redirected streams are drained asynchronously so a full pipe cannot
                    // stall the child.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    var delay = Task.Delay(timeoutMs);
                    if (await Task.WhenAny(tcs.Task, delay).ConfigureAwait(false) == delay)
                    {
                        try
                        {
                            // Failures, such as the process having already exited, are ignored.
                            p.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                        }

                        return (-2, stdoutSb.ToString(), stderrSb.ToString());
                    }

                    var code = await tcs.Task.ConfigureAwait(false);
                    // Short pause so trailing output events can reach the builders before they are
                    // read.
                    await Task.Delay(10).ConfigureAwait(false);
                    return (code, stdoutSb.ToString(), stderrSb.ToString());
                }
            }
            catch (Exception ex)
            {
                return (-3, "", ex.Message);
            }
        }

        /// <summary>
        /// Success means exit code 0; every negative code from RunProcessAsync counts as failure.
        /// </summary>
        private static async Task<bool> RunRouteAsync(string args, int timeoutMs = 4000)
        {
            var (code, _, _) = await RunProcessAsync("route", args, timeoutMs).ConfigureAwait(false);
            return code == 0;
        }

        private static async Task<bool> RunCmdAsync(string file, string args, int timeoutMs = 4000)
        {
            var (code, _, _) = await RunProcessAsync(file, args, timeoutMs).ConfigureAwait(false);
            return code == 0;
        }
    }
}
