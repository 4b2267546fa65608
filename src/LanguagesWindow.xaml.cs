/*
 * Switches the interface between English and Russian by swapping the merged strings dictionary,
 * then returns to the main window; the header drags the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace TelraNor
{
    public partial class LanguagesWindow : Window
    {
        public LanguagesWindow()
        {
            InitializeComponent();
        }

        private void EnglishButton_Click(object sender, RoutedEventArgs e) => SetLanguage("en");

        private void RussianButton_Click(object sender, RoutedEventArgs e) => SetLanguage("ru");

        /// <summary>Replaces the merged strings dictionary with Resources/Strings.{code}.xaml, then goes back.</summary>
        private void SetLanguage(string code)
        {
            var dictionaries = Application.Current.Resources.MergedDictionaries;
            // Only a dictionary whose source ends in Strings.en.xaml or Strings.ru.xaml counts, in
            // any letter case. Replacing it at the same index keeps the merge order, so its
            // strings keep the same precedence over the other dictionaries.
            var current = dictionaries.FirstOrDefault(d => d.Source != null
                && (d.Source.OriginalString.EndsWith("Strings.en.xaml", StringComparison.OrdinalIgnoreCase)
                    || d.Source.OriginalString.EndsWith("Strings.ru.xaml", StringComparison.OrdinalIgnoreCase)));
            var chosen = new ResourceDictionary { Source = new Uri($"Resources/Strings.{code}.xaml", UriKind.Relative) };
            if (current != null)
                dictionaries[dictionaries.IndexOf(current)] = chosen;
            else
                dictionaries.Add(chosen);
            MainWindow.ShowFrom(this);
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
