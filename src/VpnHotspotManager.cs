/*
 * Shares a VPN connection over the Windows mobile hotspot using Internet Connection Sharing.
 * StartHotspotAsync opens the hotspot Settings page and waits on a modal message box for the user
 * to turn the hotspot on. It then runs an elevated PowerShell script that picks the running TAP
 * and Wi-Fi adapters, switches both to DHCP and enables sharing from TAP to Wi-Fi.
 * StopHotspotAsync runs a second script that resets the adapters and turns sharing off. Both
 * scripts go through ExecutePowerShell, and the public methods report errors in a message box
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace TelraNor
{
    public class VpnHotspotManager
    {
        /// <summary>
        /// The information box is the only pause before ICS is configured: pressing OK without
        /// turning the hotspot on runs the script against whatever adapters are up at that moment.
        /// </summary>
        public async Task StartHotspotAsync()
        {
            try
            {
                Log("=== Запуск процесса раздачи VPN через хотспот ===");

                // 1. Открываем параметры хотспота
                Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-settings:network-mobilehotspot",
                    UseShellExecute = true
                });

                // 2. Уведомляем пользователя
                MessageBox.Show("Пожалуйста, включите мобильный хотспот вручную в открывшемся окне.\n\nПосле включения нажмите OK, и VPN будет раздаваться на все устройства.",
                                "Включите хотспот", MessageBoxButton.OK, MessageBoxImage.Information);

                // 3. После включения хотспота — включаем ICS
                await EnableIcsAsync();

                MessageBox.Show("Готово! VPN трафик теперь раздаётся через Wi-Fi.",
                                "Успешно", MessageBoxButton.OK, MessageBoxImage.Information);

                Log("✅ Хотспот и ICS успешно настроены.");
            }
            catch (Exception ex)
            {
                Log("❌ Ошибка при запуске хотспота: " + ex.Message);
                MessageBox.Show("Ошибка при запуске хотспота: " + ex.Message,
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public async Task StopHotspotAsync()
        {
            try
            {
                Log("=== Отключение ICS ===");
                await DisableIcsAsync();

                MessageBox.Show("ICS (раздача VPN) отключена.",
                                "Отключено", MessageBoxButton.OK, MessageBoxImage.Information);

                Log("✅ ICS отключен.");
            }
            catch (Exception ex)
            {
                Log("❌ Ошибка при отключении ICS: " + ex.Message);
                MessageBox.Show("Ошибка при остановке ICS: " + ex.Message,
                                "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task EnableIcsAsync()
        {
            // Task.Run keeps the blocking WaitForExit off the caller's thread, while the message
            // boxes stay on the caller.
            await Task.Run(() =>
            {
                // ErrorActionPreference 'Stop' and the explicit throws end the script with a
                // non-zero exit code. The reg and netsh lines are external programs, so their
                // failures do not stop it.
                string script = @"
$ErrorActionPreference = 'Stop'
$tap = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like ""*TAP*"" -and $_.Status -eq ""Up"" }
$wifi = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like ""*Wi-Fi*"" -and $_.Status -eq ""Up"" }

if ($tap -eq $null) { throw ""❌ TAP адаптер (VPN) не найден."" }
if ($wifi -eq $null) { throw ""❌ Wi-Fi адаптер не найден или неактивен."" }

$tapIndex = $tap.ifIndex
$wifiIndex = $wifi.ifIndex

# Адрес раздаваемой сети ICS задаётся через реестр
reg add ""HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters"" /v ScopeAddress /t REG_SZ /d 192.168.137.1 /f

netsh interface ip set address name=""$($wifi.Name)"" source=dhcp
netsh interface ip set address name=""$($tap.Name)"" source=dhcp

# Включение ICS через COM-объект: VPN-адаптер раздаёт (0), Wi-Fi получает (1)
$share = New-Object -ComObject HNetCfg.HNetShare
foreach ($c in $share.EnumEveryConnection) {
    $name = $share.NetConnectionProps.Invoke($c).Name
    $config = $share.INetSharingConfigurationForINetConnection.Invoke($c)
    if ($name -eq $tap.Name) { $config.EnableSharing(0) }
    if ($name -eq $wifi.Name) { $config.EnableSharing(1) }
}

";
                ExecutePowerShell(script);
            });
        }

        private async Task DisableIcsAsync()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Missing adapters are skipped here instead of thrown. Sharing is disabled on
                    // every connection that has it enabled, not only the TAP and Wi-Fi ones.
                    string script = @"
$ErrorActionPreference = 'Stop'
$tap = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like '*TAP*' -and $_.Status -eq 'Up' }
$wifi = Get-NetAdapter | Where-Object { $_.InterfaceDescription -like '*Wi-Fi*' -and $_.Status -eq 'Up' }

if ($tap -ne $null) {
    netsh interface ip set address name=""$($tap.Name)"" source=dhcp
}

if ($wifi -ne $null) {
    netsh interface ip set address name=""$($wifi.Name)"" source=dhcp
}

$share = New-Object -ComObject HNetCfg.HNetShare
foreach ($c in $share.EnumEveryConnection) {
    $config = $share.INetSharingConfigurationForINetConnection.Invoke($c)
    if ($config.SharingEnabled) { $config.DisableSharing() }
}
";
                    ExecutePowerShell(script);
                }
                catch (Exception ex)
                {
                    // Logged and then rethrown, so StopHotspotAsync logs it a second time and
                    // shows the error box.
                    Log("Ошибка при отключении ICS: " + ex.Message);
                    throw;
                }
            });
        }

        private void ExecutePowerShell(string script)
        {
            // Uses a fixed name, so each call overwrites the same temporary script, which is
            // deleted once PowerShell exits.
            var path = Path.Combine(Path.GetTempPath(), "vpn_hotspot_ics.ps1");
            // Encoding.UTF8 writes a byte-order mark, which Windows PowerShell needs in order to
            // read the script's Cyrillic and emoji text as UTF-8.
            File.WriteAllText(path, script, Encoding.UTF8);

            // With shell execute, runas raises a UAC prompt. Output cannot be redirected in this
            // mode, so only the exit code reaches the caller.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = $"-ExecutionPolicy Bypass -File \"{path}\"",
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true
            });

            process.WaitForExit();
            File.Delete(path);

            // A terminating script error gives exit code 1, and it surfaces here without the
            // script's own message text.
            if (process.ExitCode != 0)
                throw new Exception("PowerShell завершился с кодом " + process.ExitCode);
        }

        private void Log(string message)
        {
            // Debug.WriteLine is conditional on DEBUG, so builds without that symbol produce no
            // log.
            Debug.WriteLine("VpnHotspot " + message);
        }
    }
}
