/*
 * Runs a dialog that asks for a new password twice and returns it to the owner. Each edit to
 * either box updates that box's placeholder and re-runs validation, which shows one error and
 * enables Continue only when the first entry has at least 8 characters and both entries match.
 * Continue checks the same rules again, then stores the password in CreatedPassword and closes
 * with DialogResult true. Cancel and Escape close with DialogResult false.
 */
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    public partial class CreatePasswordWindow : Window
    {
        /// <summary>
        /// Set only on a successful Continue, so it stays null after any cancel.
        /// </summary>
        public string CreatedPassword { get; private set; }

        public CreatePasswordWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null)
            {
                // Centres on the owner, then shifts 45 down.
                Left = Owner.Left + (Owner.Width - Width) / 2;
                Top = Owner.Top + (Owner.Height - Height) / 2 + 45;
            }
        }

        private void PasswordFields_Changed(object sender, RoutedEventArgs e)
        {
            Pass1Placeholder.Visibility = string.IsNullOrEmpty(Pass1Box.Password) ? Visibility.Visible : Visibility.Collapsed;
            Pass2Placeholder.Visibility = string.IsNullOrEmpty(Pass2Box.Password) ? Visibility.Visible : Visibility.Collapsed;
            ValidateForm();
        }

        /// <summary>
        /// Looks up a string resource by key and uses the fallback when the key is missing or is
        /// not a string.
        /// </summary>
        private string R(string key, string fallback)
        {
            return TryFindResource(key) as string ?? fallback;
        }

        private void ValidateForm()
        {
            var p1 = Pass1Box.Password ?? string.Empty;
            var p2 = Pass2Box.Password ?? string.Empty;

            string error = null;

            // The length error takes priority. The mismatch error waits until the second box has
            // text. Example: "abc" gives the length error; "abcdefgh" with "abc" gives the
            // mismatch error.
            if (p1.Length > 0 && p1.Length < 8)
            {
                error = R("PasswordMinLengthError", "Password must be at least 8 characters");
            }
            else if (p2.Length > 0 && p1 != p2)
            {
                error = R("PasswordsDoNotMatchError", "Passwords do not match");
            }

            // Enabling is separate from the error text: with both boxes empty, no error shows but
            // Continue stays disabled.
            var canContinue = p1.Length >= 8 && p1 == p2;
            ContinueButton.IsEnabled = canContinue;
            ContinueButton.Opacity = canContinue ? 1.0 : 0.6;

            if (string.IsNullOrWhiteSpace(error))
            {
                ErrorText.Text = "";
                ErrorText.Visibility = Visibility.Collapsed;
            }
            else
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            var p1 = Pass1Box.Password ?? string.Empty;
            var p2 = Pass2Box.Password ?? string.Empty;

            if (p1.Length < 8)
            {
                ErrorText.Text = R("PasswordMinLengthError", "Password must be at least 8 characters");
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (p1 != p2)
            {
                ErrorText.Text = R("PasswordsDoNotMatchError", "Passwords do not match");
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            CreatedPassword = p1;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The preview handler sees keys before the focused password box does, so Escape and Enter
        /// work from either field.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
                return;
            }
            // Enter while Continue is disabled passes on to the base handler.
            if (e.Key == Key.Enter && ContinueButton.IsEnabled)
            {
                Continue_Click(this, new RoutedEventArgs());
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
