/*
 * Start screen that, when constructed, checks a saved username file beside the executable and, if
 * it holds non-blank text, opens the home view for that user and closes itself. Otherwise it stays
 * as a menu. Each of its buttons opens another window at this window's current position and then
 * closes this one, so screens replace each other in place. The header can be dragged, and custom
 * minimize and close buttons stand in for standard window chrome. ShowFrom lets other windows
 * return here the same way.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The stats service reads this same file name from the base directory to find the current
        /// username.
        /// </summary>
        private readonly string loginFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.dat");

        public MainWindow()
        {
            InitializeComponent();
            // Runs inside the constructor, so when a saved user exists this window is closed
            // before any caller gets to show it.
            AutoLogin();
        }

        private void AutoLogin()
        {
            if (File.Exists(loginFilePath))
            {
                // The text goes to HomeView untrimmed, whereas LoadSavedUsername in the stats
                // service trims it.
                var savedUser = File.ReadAllText(loginFilePath);
                    
                if (!string.IsNullOrWhiteSpace(savedUser))
                {
                    var homeWindow = new HomeView(savedUser)
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen
                    };
                    homeWindow.Show();
                    // The next window is shown before this one closes, so a window stays open
                    // throughout the switch.
                    this.Close();
                }
            }
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            // Created with a null argument and a Manual startup location, so it opens at this
            // window's top-left corner.
            var supportWindow = new SupportChatWindow(null)
                {
                    Top = this.Top,
                    Left = this.Left,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };
                supportWindow.Show();
        
                this.Close();
        }
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is not down, so it is called only while it is
            // pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // Copying Top and Left with a Manual startup location makes the new window open
            // exactly where this one stood.
            var loginWindow = new LoginWindow
            {
                Top = this.Top,
                Left = this.Left,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            loginWindow.Show();
            this.Close();
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            var registerWindow = new RegisterWindow
            {
                Top = this.Top,
                Left = this.Left,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            registerWindow.Show();
            this.Close();
        }

        private void LanguagesButton_Click(object sender, RoutedEventArgs e)
        {
            var languagesWindow = new LanguagesWindow
            {
                Top = this.Top,
                Left = this.Left,
                WindowStartupLocation = WindowStartupLocation.Manual
            };
            languagesWindow.Show();
            this.Close();
        }

        /// <summary>Back: opens a new MainWindow where <paramref name="from"/> stands, then closes it.</summary>
        internal static void ShowFrom(Window from)
        {
            // Static, so any window can return to the start screen without holding a reference to
            // one.
            new MainWindow
            {
                Top = from.Top,
                Left = from.Left,
                WindowStartupLocation = WindowStartupLocation.Manual
            }.Show();
            from.Close();
        }

    }
}
