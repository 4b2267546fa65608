/*
 * Shows a support chat whose answers stream in through GroqClient. Each sent text goes to both the
 * visible list and the history, and an empty entry is reserved for the reply, which is filled
 * fragment by fragment. Only a reply that arrives without error joins the history, so a failed
 * turn leaves an unanswered user message in later requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    /// <summary>The support chat: GroqClient with a support system prompt.</summary>
    public partial class SupportChatWindow : Window
    {
        public ObservableCollection<string> Messages { get; } = new();

        /// <summary>
        /// The system prompt stays first because entries are only appended; it is sent with every
        /// request, and the history grows for the window's lifetime.
        /// </summary>
        private readonly List<GroqClient.ChatMsg> _history = new()
        {
            new GroqClient.ChatMsg("system",
                "You are the support assistant of the TelraNor VPN app. Help with sign-in, connecting, bypass and hotspot. Be concise.")
        };

        private readonly GroqClient _groq;
        private CancellationTokenSource? _streamCts;

        public SupportChatWindow(string? username)
        {
            InitializeComponent();
            _groq = new GroqClient(username);
            DataContext = this;
        }

        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var text = InputBox.Text.Trim();
            if (text.Length == 0)
                return;

            InputBox.Clear();
            Messages.Add(text);
            _history.Add(new GroqClient.ChatMsg("user", text));
            // Position of the reply placeholder added next: with two entries already shown, the
            // user text becomes item 2 and the reply item 3.
            var index = Messages.Count;
            Messages.Add(string.Empty);
            MessagesScroll.ScrollToEnd();

            var failed = false;
            _streamCts = new CancellationTokenSource();
            SendButton.IsEnabled = false;
            try
            {
                await _groq.ChatStreamAsync(
                    _history,
                    onDelta: delta => Dispatcher.Invoke(() =>
                    {
                        Messages[index] += delta;
                        MessagesScroll.ScrollToEnd();
                    }),
                    onError: error => Dispatcher.Invoke(() =>
                    {
                        failed = true;
                        Messages[index] = error;
                    }),
                    onQuotaRemaining: _ => { },
                    temperature: 0.3,
                    ct: _streamCts.Token);

                if (!failed)
                    _history.Add(new GroqClient.ChatMsg("assistant", Messages[index]));
            }
            catch (OperationCanceledException)
            {
                // Back cancelled the stream; the window is closing.
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            _streamCts?.Cancel();
            MainWindow.ShowFrom(this);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
