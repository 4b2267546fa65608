/*
 * Stops OpenVPN in escalating steps: it asks each OpenVPN GUI process to close, stops the OpenVPN
 * service, then repeatedly asks openvpn processes to close until none remain or the soft timeout
 * passes. It finally calls KillOpenVpnHard whatever the outcome. Each step swallows its own
 * exceptions, so a failing step does not prevent the next.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Principal;
using TelraNor;
namespace TelraNor
{
    public partial class HomeView : Window, INotifyPropertyChanged
    {
        private enum VpnVisualState
        {
            Disconnected = 0,
            Pending = 1,
            Connected = 2
        }

        private enum OpenVpnTransport { Udp = 0, Tcp = 1 }

        private async Task WaitOpenVpnExitOrKill(TimeSpan softTimeout)
        {
            try
            {
                // Runs on a pool thread because WaitForExit blocks for up to a second per GUI
                // process.
                await Task.Run(() =>
                {
                    foreach (Process ovpnGui in Process.GetProcessesByName("openvpn-gui"))
                    {
                        try
                        {
                            ovpnGui.CloseMainWindow();
                            ovpnGui.WaitForExit(1000);
                        }
                        catch
                        {
                        }
                        // Outside the inner try, so each handle is released even when closing
                        // fails.
                        ovpnGui.Dispose();
                    }
                });
            }
            catch
            {
            }
            await Task.Delay(300);
            try
            {
                // sc is waited on for at most 1.5 seconds; a missing service or a failure to start
                // sc ends in the empty catch.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "sc",
                    Arguments = "stop OpenVPNService",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                })?.WaitForExit(1500);
            }
            catch
            {
            }
            try
            {
                Stopwatch stopWatch = Stopwatch.StartNew();
                // Each pass waits up to 500 ms per process and then 250 ms, so a 3-second timeout
                // with one process that won't exit allows about four passes.
                while (stopWatch.Elapsed < softTimeout)
                {
                    Process[] ovpnProcs = Process.GetProcessesByName("openvpn");
                    if (ovpnProcs.Length == 0)
                    {
                        break;
                    }

                    foreach (var p in ovpnProcs)
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                // CloseMainWindow does nothing for a process without a main
                                // window; such a process is left to KillOpenVpnHard.
                                p.CloseMainWindow();
                                p.WaitForExit(500);
                            }
                        }
                        catch
                        {
                        }
                        p.Dispose();
                    }

                    // Checked again after the close attempts so the loop can stop without another
                    // 250 ms wait.
                    if (!Process.GetProcessesByName("openvpn").Any())
                    {
                        break;
                    }
                    await Task.Delay(250);
                }
            }
            catch
            {
            }
            // Called even when no openvpn process remains.
            KillOpenVpnHard();
        }
    }
}
