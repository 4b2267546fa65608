/*
 * Sends usage events (login, app open, VPN connect, logout) as JSON POSTs to a server endpoint.
 * Login takes its username from the caller. The other events read the username from user.dat next
 * to the executable and are skipped with a debug message when it is missing or blank. Login,
 * app_open and vpn_connect payloads add device details gathered from the registry, Environment,
 * the local time zone and the UI culture, while logout sends only action and username. Errors
 * during serialization and the POST are caught and written to debug output.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TelraNor
{
    public static class OneSignalStatsService
    {
        /// <summary>
        /// One client is shared by all calls. The 10-second timeout ends a hanging request with an
        /// exception, which SendAsync catches.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Unlike the other events, the username passed in is not checked for blank text and is not
        /// read from the file.
        /// </summary>
        public static Task OnUserAuthorizedAsync(string username)
            => SendWithDeviceAsync("login", username);

        public static Task TrackAppOpenAsync()
        {
            var username = LoadSavedUsername();
            if (string.IsNullOrWhiteSpace(username))
            {
                Debug.WriteLine("OneSignal app_open skipped: username not loaded");
                // Returns an already-completed task, so callers can await it even when nothing is
                // sent.
                return Task.CompletedTask;
            }
            return SendWithDeviceAsync("app_open", username);
        }

        public static async Task TrackVpnConnectedAsync(string countryCode)
        {
            var username = LoadSavedUsername();
            if (string.IsNullOrWhiteSpace(username))
            {
                Debug.WriteLine("OneSignal vpn_connect skipped: username not loaded");
                return;
            }

            var device = GetDeviceInfo();

            // Same fields as SendWithDeviceAsync plus country_code. Property names become JSON
            // keys as written, e.g. {"action":"vpn_connect","username":...,"country_code":...}.
            await SendAsync(new
            {
                action = "vpn_connect",
                username,
                country_code = countryCode,
                platform = "windows",
                device_name = device.device_name,
                device_manufacturer = device.device_manufacturer,
                device_model = device.device_model,
                os = device.os,
                timezone = device.timezone,
                language = device.language
            });
        }

        public static async Task LogoutAsync()
        {
            var username = LoadSavedUsername();
            if (string.IsNullOrWhiteSpace(username))
            {
                Debug.WriteLine("OneSignal logout skipped: username not loaded");
                return;
            }

            // Sends no device fields. Because it reads user.dat, it finds a username only while
            // that file still holds one.
            await SendAsync(new { action = "logout", username });
        }

        private static async Task SendWithDeviceAsync(string action, string username)
        {
            var device = GetDeviceInfo();
            // In the anonymous type, the members action and username take their names from the
            // variables.
            await SendAsync(new
            {
                action, username,
                platform = "windows",
                device_name = device.device_name,
                device_manufacturer = device.device_manufacturer,
                device_model = device.device_model,
                os = device.os,
                timezone = device.timezone,
                language = device.language
            });
        }

        private static DeviceInfo GetDeviceInfo()
        {
            // Returns a trimmed value, or an empty string when the key or value is missing or when
            // opening the key throws.
            string GetReg(string path, string name)
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                    return key?.GetValue(name)?.ToString()?.Trim() ?? "";
                }
                catch { return ""; }
            }

            // Manufacturer has no fallback and may be sent as an empty string.
            var manufacturer = GetReg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
            // Model falls back from SystemProductName to BaseBoardProduct to the machine name,
            // using the first that is not blank.
            var model = GetReg(@"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            if (string.IsNullOrWhiteSpace(model))
                model = GetReg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
            if (string.IsNullOrWhiteSpace(model))
                model = Environment.MachineName;

            return new DeviceInfo
            {
                device_name         = Environment.MachineName,
                device_manufacturer = manufacturer,
                device_model        = model,
                os                  = Environment.OSVersion.VersionString,
                timezone            = TimeZoneInfo.Local.Id,
                language            = System.Globalization.CultureInfo.CurrentUICulture.Name
            };
        }

        private static async Task SendAsync(object payload)
        {
            try
            {
                // No naming policy is set, so the snake_case names are serialized unchanged.
                var json    = JsonSerializer.Serialize(payload);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp    = await _http.PostAsync(
                    Api.BaseUrl + "onesignal_sync.php", content);
                // The body is read only for debug logging. The status code is not checked, so a
                // non-success reply raises no error.
                var body = await resp.Content.ReadAsStringAsync();
                Debug.WriteLine($"OneSignalStats resp={body}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"OneSignalStats send error: {ex.Message}");
            }
        }

        /// <summary>
        /// Trims the file's contents and returns null when the file is missing, the text is blank,
        /// or reading throws.
        /// </summary>
        private static string? LoadSavedUsername()
        {
            try
            {
                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.dat");
                if (!File.Exists(filePath))
                    return null;

                var username = File.ReadAllText(filePath).Trim();
                return string.IsNullOrWhiteSpace(username) ? null : username;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The property names match the JSON keys the payloads copy them into. They are init-only
        /// and default to empty strings.
        /// </summary>
        private sealed class DeviceInfo
        {
            public string device_name         { get; init; } = "";
            public string device_manufacturer { get; init; } = "";
            public string device_model        { get; init; } = "";
            public string os                  { get; init; } = "";
            public string timezone            { get; init; } = "";
            public string language            { get; init; } = "";
        }
    }
}
