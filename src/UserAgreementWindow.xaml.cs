using System.Windows;

namespace TelraNor
{
    /// <summary>
    /// Окно с текстом пользовательского соглашения.
    /// </summary>
    public partial class UserAgreementWindow : Window
    {
        private bool _isClosing;

        public UserAgreementWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// При загрузке окна устанавливает начальную позицию анимации
        /// и запускает анимацию появления снизу вверх.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Start one full window height down so the slide-in rises to Y = 0.
            SlideTransform.Y = ActualHeight;

            var slideInStoryboard = (System.Windows.Media.Animation.Storyboard)Resources["SlideInAnimation"];
            slideInStoryboard.Begin(this);
        }

        /// <summary>
        /// Перехватывает закрытие окна для анимации скольжения.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_isClosing)
                return;

            // Cancel this first close so the slide-out can play before the window goes away.
            e.Cancel = true;
            _isClosing = true;

            var slideOutStoryboard = (System.Windows.Media.Animation.Storyboard)Resources["SlideOutAnimation"];
            // Close() here raises Closing again; because _isClosing is already set, that second
            // pass is let through and the window really closes.
            slideOutStoryboard.Completed += (s, _) => Close();
            slideOutStoryboard.Begin(this);
        }

        /// <summary>
        /// Закрывает окно при нажатии на кнопку "ОК".
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
