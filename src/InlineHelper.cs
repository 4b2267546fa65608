/*
 * Adds an attached property that lets a binding set a TextBlock's inline content. Each time the
 * value changes, the callback empties the TextBlock and refills it from a Span's children, a
 * sequence of inlines, a single inline, or the text of any other value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelraNor
{
    public static class InlineHelper
    {
        public static readonly DependencyProperty InlinesProperty =
            DependencyProperty.RegisterAttached(
                "Inlines", typeof(object), typeof(InlineHelper),
                new PropertyMetadata(null, OnInlinesChanged));

        public static object GetInlines(DependencyObject obj) =>
            obj.GetValue(InlinesProperty);

        public static void SetInlines(DependencyObject obj, object value) =>
            obj.SetValue(InlinesProperty, value);

        private static void OnInlinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock textBlock = d as TextBlock;
            if (textBlock == null)
                return;

            // Cleared first so a new value replaces the old content; a null value leaves it empty.
            textBlock.Inlines.Clear();

            object newValue = e.NewValue;
            if (newValue == null)
                return;

            // Span is itself an Inline, so it must be tested before the single-Inline case, or it
            // would be added whole rather than unpacked.
            if (newValue is Span span)
            {
                foreach (Inline inline in span.Inlines.ToList())
                    textBlock.Inlines.Add(inline);
            }
            else if (newValue is IEnumerable<Inline> inlines)
            {
                foreach (Inline inline in inlines.ToList())
                    textBlock.Inlines.Add(inline);
            }
            else if (newValue is Inline singleInline)
            {
                textBlock.Inlines.Add(singleInline);
            }
            else
            {
                textBlock.Inlines.Add(new Run(newValue.ToString() ?? string.Empty));
            }
        }
    }
}
