/*
 * Downloads an installer from a URL into a ".part" file beside the target path and shows
 * percentage progress. It then moves the file into place, launches it elevated with silent-install
 * switches and shuts the application down. Window_Loaded starts the download as soon as the window
 * loads. A cancellation becomes a short status message and the window closes; any other failure
 * shows an error box. The window's single CancellationTokenSource is passed to every network read,
 * file write and retry delay, and CancelButton_Click cancels it and removes the partial file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TelraNor
{
    public partial class UpdateWindow : Window
    {
        private readonly string _downloadUrl;
        /// <summary>
        /// Cancelled only by CancelButton_Click; a cancelled token makes the pending await in
        /// DownloadFileAsync throw OperationCanceledException.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly string _savePath;

        public UpdateWindow(string downloadUrl, string savePath)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            _savePath = savePath;
        }

        /// <summary>
        /// Exceptions have to be caught here: one escaping an async void handler is rethrown on the
        /// dispatcher and can bring the application down.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await DownloadFileAsync();
            }
            catch (OperationCanceledException)
            {
                Dispatcher.Invoke(() => StatusText.Text = "Загрузка отменена.");
                // The half-second pause gives the user time to read the cancellation message
                // before the window closes.
                await Task.Delay(500);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
        }

        private async Task DownloadFileAsync()
        {
            var handler = new SocketsHttpHandler
            {
                AutomaticDecompression = DecompressionMethods.All,
                AllowAutoRedirect = true
            };

            // The client and handler are created per download and disposed in the finally block.
            // HTTP/1.1 is requested, and the version policy accepts a lower version if the server
            // offers one.
            var http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMinutes(15),
                DefaultRequestVersion = HttpVersion.Version11,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
            };

            http.DefaultRequestHeaders.UserAgent.ParseAdd("VALDEVIKTools-Updater/1.0 (+https://embtools.example)");

            try
            {
                // Гарантированное создание папки
                var dir = Path.GetDirectoryName(_savePath);
                // Skipped when _savePath has no directory part, such as a bare file name, which
                // then resolves against the current directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // Data goes to "<savePath>.part" first, so an interrupted download never leaves a
                // truncated installer at _savePath.
                var tempPath = _savePath + ".part";

                // HEAD-проба
                try
                {
                    // The HEAD response is disposed unread, and any exception, even cancellation,
                    // is swallowed. A cancelled token then fails the GET below instead.
                    using var headReq = new HttpRequestMessage(HttpMethod.Head, _downloadUrl);
                    using var headResp = await http.SendAsync(headReq, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                }
                catch
                {
                }

                // ResponseHeadersRead returns once headers arrive, so the body is streamed in
                // chunks rather than buffered whole in memory.
                using var response = await http.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead, _cts.Token);
                response.EnsureSuccessStatusCode();

                // The value is -1 when the server sends no Content-Length, and the progress bar
                // and text are then never updated.
                var total = response.Content.Headers.ContentLength ?? -1L;
                var buffer = new byte[81920];
                long downloaded = 0;

                await using var input = await response.Content.ReadAsStreamAsync(_cts.Token);
                await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.Read, 81920, useAsync: true))
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), _cts.Token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), _cts.Token);
                        downloaded += read;

                        if (total > 0)
                        {
                            // The multiplication comes before the division, in long arithmetic, so
                            // precision is kept: 512000 of 2048000 bytes gives 51200000 / 2048000
                            // = 25.
                            var percent = (int)((downloaded * 100L) / total);
                            Dispatcher.Invoke(() =>
                            {
                                ProgressBar.Value = percent;
                                // The "Update_Progress" resource is used as a format string with
                                // the percent as argument {0}.
                                StatusText.Text = string.Format((string)Application.Current.FindResource("Update_Progress"), percent);
                            });
                        }
                    }
                    await output.FlushAsync(_cts.Token);
                }

                try
                {
                    // File.Move without overwrite fails when the target exists, so any older file
                    // is deleted first.
                    if (File.Exists(_savePath)) File.Delete(_savePath);
                    File.Move(tempPath, _savePath);
                }
                catch
                {
                    // Fallback when deleting or moving fails: copy over the target instead, then
                    // make a best-effort removal of the .part file.
                    if (File.Exists(tempPath))
                        File.Copy(tempPath, _savePath, overwrite: true);
                    try { File.Delete(tempPath); } catch { }
                }

                // Запуск установщика
                var psi = new ProcessStartInfo
                {
                    FileName = _savePath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(_savePath) ?? Environment.CurrentDirectory,
                    WindowStyle = ProcessWindowStyle.Normal
                };

                // Up to four tries, each opening the file for shared reading to check whether
                // another process still holds it. On IOException the loop waits 300, 600, 900,
                // then 1200 ms. After the fourth failure it throws.
                for (int attempt = 1; attempt <= 4; attempt++)
                {
                    try
                    {
                        using (var _ = File.Open(_savePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                        }
                        // A declined UAC prompt throws Win32Exception, not IOException, so it
                        // skips the retries and reaches Window_Loaded's error box.
                        Process.Start(psi);
                        // The application shuts down as soon as the installer starts, and return
                        // keeps the loop from trying again.
                        Application.Current.Shutdown();
                        return;
                    }
                    catch (IOException)
                    {
                        await Task.Delay(300 * attempt, _cts.Token);
                    }
                }
                throw new IOException("Не удалось запустить установщик: файл занят другими процессами.");
            }
            finally
            {
                http.Dispose();
            }
        }

        /// <summary>
        /// Cancelling makes Window_Loaded close the window. Deleting the partial file is best
        /// effort and errors are ignored, since the download may still hold it open.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelButton.IsEnabled = false;
            Dispatcher.Invoke(() => StatusText.Text = (string)Application.Current.FindResource("Update_Canceling"));
            _cts.Cancel();
            try
            {
                var part = _savePath + ".part";
                if (File.Exists(part)) File.Delete(part);
            }
            catch { }
        }
    }
}
