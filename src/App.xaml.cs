/*
 * Starts two background tasks at startup: reporting the app open, and asking the server for the
 * latest version, which opens an update window when that version is newer than this assembly's.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace TelraNor
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _ = OneSignalStatsService.TrackAppOpenAsync();
            // Both tasks are discarded rather than awaited, so startup does not wait for them;
            // CheckForUpdateAsync catches its own exceptions.
            _ = CheckForUpdateAsync();
        }

        /// <summary>Asks version.php; a newer version than this build's opens UpdateWindow.</summary>
        private static async Task CheckForUpdateAsync()
        {
            try
            {
                using var doc = JsonDocument.Parse(await Api.Http.GetStringAsync(Api.BaseUrl + "version.php"));
                // A missing or malformed version, the empty string included, makes Version.Parse
                // throw, which ends in the catch below with nothing shown.
                var latest = Version.Parse(doc.RootElement.GetProperty("version").GetString() ?? "");
                var url = doc.RootElement.GetProperty("url").GetString() ?? "";
                var current = Assembly.GetExecutingAssembly().GetName().Version;
                if (current == null || latest <= current)
                    return;

                new UpdateWindow(url, Path.Combine(Path.GetTempPath(), "TelraNorSetup.exe")).Show();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Update check failed: " + ex.Message);
            }
        }
    }
}
