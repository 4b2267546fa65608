/*
 * Registers a new account in two steps. The window first checks that a username is given and the
 * agreement is ticked; then a modal CreatePasswordWindow asks for the password. Only after that
 * dialog returns true is register.php called, and success ends in LoginWindow.CompleteSignIn, the
 * same path a login takes.
 */
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private void AgreementLink_Click(object sender, RoutedEventArgs e)
        {
            new UserAgreementWindow { Owner = this }.ShowDialog();
        }

        private async void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            var username = UsernameBox.Text.Trim();
            if (username.Length == 0)
            {
                ErrorText.Text = TryFindResource("Register_EmptyUsernameError") as string ?? "Enter a username";
                return;
            }
            // IsChecked is a nullable bool, so an undetermined (null) state counts as not
            // accepted.
            if (AgreementCheck.IsChecked != true)
            {
                ErrorText.Text = TryFindResource("Register_AgreementError") as string ?? "Accept the user agreement to continue";
                return;
            }

            ErrorText.Text = "";
            var passwordWindow = new CreatePasswordWindow { Owner = this };
            // Closing the password dialog any way other than with a true result, null included,
            // leaves the form as it is.
            if (passwordWindow.ShowDialog() != true)
                return;

            ContinueButton.IsEnabled = false;
            var error = await Api.PostAsync("register.php", new { username, password = passwordWindow.CreatedPassword });
            ContinueButton.IsEnabled = true;
            if (error != null)
            {
                ErrorText.Text = error;
                return;
            }
            LoginWindow.CompleteSignIn(this, username);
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
