/*
 * Collects a username and password, checks them with login.php and on success passes to
 * CompleteSignIn, the shared end of both sign-in and registration; server or network errors show
 * in the window's error text.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// After a successful login.php or register.php: saves the user to user.dat (read by
        /// MainWindow.AutoLogin), reports the sign-in, opens HomeView and closes <paramref name="from"/>.
        /// </summary>
        internal static void CompleteSignIn(Window from, string username)
        {
            // Stored as plain text, replacing any earlier user name.
            File.WriteAllText(HomeView.UserFilePath, username);
            _ = OneSignalStatsService.OnUserAuthorizedAsync(username);
            new HomeView(username) { WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
            from.Close();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed; the password is sent exactly as typed, and either
            // field being empty stops before any request.
            var username = UsernameBox.Text.Trim();
            var password = PasswordInput.Password;
            if (username.Length == 0 || password.Length == 0)
            {
                ErrorText.Text = TryFindResource("Login_EmptyFieldsError") as string ?? "Enter username and password";
                return;
            }

            ErrorText.Text = "";
            // Disabled during the request so a second click can't send a second login.
            LoginButton.IsEnabled = false;
            var error = await Api.PostAsync("login.php", new { username, password });
            LoginButton.IsEnabled = true;
            if (error != null)
            {
                ErrorText.Text = error;
                return;
            }
            CompleteSignIn(this, username);
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ShowFrom(this);
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
