/*
 * Turns a chat message string into WPF inline content. Plain text becomes runs and line breaks,
 * and each triple-backtick fenced block becomes a read-only AvalonEdit editor inside a styled
 * card. Convert walks the text and alternates between two helpers: the stretch before a fence goes
 * to AppendPlain and the fenced body goes to AppendCode, and both append into one shared Span. The
 * static constructor registers Python, C++ and YAML highlighting from application resources before
 * any conversion, so TryGetHighlighting can resolve those names later through the shared
 * HighlightingManager. ConvertBack does nothing, so the binding only flows from source to target.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Clipboard = System.Windows.Clipboard;

namespace TelraNor
{
    /// <summary>
    /// Holds no per-instance state, and each Convert call builds a new Span with new controls, so
    /// one instance can serve many bindings.
    /// </summary>
    public sealed class ChatMessageToInlinesConverter : IValueConverter
    {
        /// <summary>
        /// Matches an opening fence: three backticks, an optional language tag of letters, digits
        /// and + # _ -, any whitespace, then a newline. For "```c++ \r\n" the tag is "c++". A tag
        /// with another character, such as a dot, fails the match at that spot, so that fence is
        /// left in the plain text.
        /// </summary>
        private static readonly Regex FenceRx = new Regex(@"```([a-zA-Z0-9+#_-]*)\s*\r?\n",
                                                          RegexOptions.Compiled);

        /// <summary>
        /// Runs once before the converter is first used. An exception thrown from here surfaces as
        /// a TypeInitializationException, and the type then cannot be used.
        /// </summary>
        static ChatMessageToInlinesConverter()
        {
            EnsureCustomHighlightingsRegistered(); 
        }

        private static void EnsureCustomHighlightingsRegistered()
        {
            // GetDefinition returns null for an unknown name, so a definition registered elsewhere
            // under the same name is kept rather than replaced.
            if (HighlightingManager.Instance.GetDefinition("Python") == null)
            {
                RegisterXshdFromResource("Python",
                    "pack://application:,,,/Resources/python.xshd",
                    ".py");
            }

            if (HighlightingManager.Instance.GetDefinition("C++") == null)
            {
                RegisterXshdFromResource("C++",
                    "pack://application:,,,/Resources/cpp.xshd",
                    ".cpp", ".cc", ".cxx", ".hpp", ".hh", ".hxx");
            }

            if (HighlightingManager.Instance.GetDefinition("YAML") == null)
            {
                RegisterXshdFromResource("YAML",
                    "pack://application:,,,/Resources/yaml.xshd",
                    ".yml", ".yaml");
            }
        }

        /// <summary>
        /// Loads an .xshd highlighting definition from a pack URI and registers it under the given
        /// name and file extensions in the shared HighlightingManager.
        /// </summary>
        private static void RegisterXshdFromResource(string name, string packUri, params string[] extensions)
        {
            var rsrc = Application.GetResourceStream(new Uri(packUri, UriKind.Absolute));
            // A null resource stream skips registration, so TryGetHighlighting later gets null for
            // that name and the block shows without colouring.
            if (rsrc == null) return;

            using (var s = rsrc.Stream)
            using (var xr = new System.Xml.XmlTextReader(s))
            {
                // The manager is passed in so the loaded definition can resolve references to
                // other definitions that are already registered.
                var def = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader.Load(
                    xr, HighlightingManager.Instance);
                HighlightingManager.Instance.RegisterHighlighting(name, extensions, def);
            }
        }

        /// <summary>
        /// Scans the text from index i. Each pass emits the text before the next opening fence as
        /// plain text, then the fenced body as a code block, then resumes after the closing
        /// backticks. For "Hi\n```py\nx=1\n```\nBye": the fence is found at 3, the body starts at
        /// 9, and the closing fence is at 13. The body "x=1\n" is trimmed to "x=1", i becomes 16,
        /// and "\nBye" ends up plain.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-string value becomes empty text, which produces an empty Span.
            string text = value as string ?? string.Empty;
            var span = new Span();

            int i = 0;
            while (i < text.Length)
            {
                var m = FenceRx.Match(text, i);
                if (!m.Success)
                {
                    // With no further fence, the whole rest of the text is plain and the loop
                    // ends.
                    AppendPlain(span, text.Substring(i));
                    break;
                }

                string pre = text.Substring(i, m.Index - i);
                AppendPlain(span, pre);

                // The tag is lowercased here, so "Py" and "py" pick the same highlighting and the
                // same header label.
                string lang = (m.Groups[1].Value ?? string.Empty).Trim().ToLowerInvariant();

                int bodyStart = m.Index + m.Length;
                // The first later "```" closes the block, with no check that it starts a line. A
                // body cannot contain three backticks in a row.
                int endFence = text.IndexOf("```", bodyStart, StringComparison.Ordinal);
                if (endFence < 0)
                {
                    // A fence that is never closed, such as one in a message still being streamed,
                    // shows everything after it as code instead of dropping it.
                    string unfinished = text.Substring(bodyStart);
                    AppendCode(span, unfinished, lang);
                    break; 
                }
                else
                {
                    string body = text.Substring(bodyStart, endFence - bodyStart);
                    // Trailing newlines are removed so the editor does not show an empty last
                    // line. Leading blank lines have already been absorbed by the regex's \s*.
                    body = body.TrimEnd('\r', '\n');
                    AppendCode(span, body, lang);
                    // Skips the three closing backticks. Whatever follows them, including the
                    // newline, is parsed again and usually goes to AppendPlain.
                    i = endFence + 3; 
                }
            }

            return span.Inlines;
        }

        /// <summary>
        /// Binding.DoNothing leaves the source unchanged, so edits in the target never flow back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;

        /// <summary>
        /// Emits one Run for each line and a LineBreak between lines. Empty lines add only the
        /// break, so "a\n\nb" gives Run, LineBreak, LineBreak, Run.
        /// </summary>
        private static void AppendPlain(Span span, string chunk)
        {
            if (string.IsNullOrEmpty(chunk)) return;

            // CRLF is normalised to LF before splitting so Windows line endings do not leave a
            // stray "\r" inside a Run. A lone "\r" still stays in the text.
            var parts = chunk.Replace("\r\n", "\n").Split('\n');
            for (int p = 0; p < parts.Length; p++)
            {
                if (parts[p].Length > 0)
                    span.Inlines.Add(new Run(parts[p]));

                if (p < parts.Length - 1)
                    span.Inlines.Add(new LineBreak());
            }
        }

        /// <summary>
        /// Builds the code card and appends it to the span. The grid's first row holds a header
        /// with the language label and the copy button, and the second row holds the bordered card.
        /// The card contains a ScrollViewer, which wraps the editor.
        /// </summary>
        private static void AppendCode(Span span, string code, string lang)
        {
            var codePanel = new Grid();
            codePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            codePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            codePanel.Margin = new Thickness(0, 6, 0, 10);
            codePanel.SnapsToDevicePixels = true;

            var header = new DockPanel { Margin = new Thickness(8, 0, 8, 6) };
            var langLabel = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(lang) ? "code" : lang,
                Foreground = Brushes.White,
                Opacity = 0.7,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(langLabel, Dock.Left);
            header.Children.Add(langLabel);

            // The out parameter hands back the glyph TextBlock so the click and leave handlers
            // below can swap its icon.
            var copyBtn = MakeCopyButton(out var copyIcon);     
            DockPanel.SetDock(copyBtn, Dock.Right);
            header.Children.Add(copyBtn);

            Grid.SetRow(header, 0);
            codePanel.Children.Add(header);

            // The editor's own scrollbars are disabled so that scrolling is left to the outer
            // ScrollViewer with the thin template.
            var editor = new TextEditor
            {
                Text = code,
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas, Menlo, 'Courier New', monospace"),
                FontSize = 13,
                ShowLineNumbers = false,                               
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Brushes.Transparent,
                Foreground = Brushes.White,
                Padding = new Thickness(12, 10, 12, 12),
                BorderThickness = new Thickness(0)
            };
            // Alpha 80 of 255 gives a faint white selection that stays readable over the dark
            // card.
            editor.TextArea.SelectionBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255));

            var hl = TryGetHighlighting(lang);
            // When no definition is found, the editor keeps its default uncoloured rendering with
            // the white foreground.
            if (hl != null) editor.SyntaxHighlighting = hl;

            // Each block's handlers capture that block's own editor, icon and button, so copying
            // one block never changes another.
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    // Copies the editor's current text, which equals the trimmed body because the
                    // editor is read-only.
                    Clipboard.SetText(editor.Text ?? string.Empty);
                    copyIcon.Text = "\uE001";                    
                    copyBtn.ToolTip = "Copied";
                }
                catch { }
            };

            // Resets the icon and tooltip once the pointer leaves, so the "Copied" state lasts
            // only until the mouse moves away.
            copyBtn.MouseLeave += (s, e) =>
            {
                copyIcon.Text = "\uE8C8"; 
                copyBtn.ToolTip = "Copy";
            };

            var scroll = new ScrollViewer
            {
                Content = editor,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Template = MakeThinScrollViewerTemplate()          
            };

            // Each brush is parsed from a hex string on every call, so every card gets its own
            // brush objects.
            var card = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFromString("#0E1B2E"),
                BorderBrush = (Brush)new BrushConverter().ConvertFromString("#1C2A3D"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(8, 0, 8, 8),
                Padding = new Thickness(0),
                Child = scroll
            };
            Grid.SetRow(card, 1);
            codePanel.Children.Add(card);
            // Wrapping the grid in an InlineUIContainer lets a non-text element sit inside the
            // flow of inlines.
            var block = new InlineUIContainer(codePanel) { BaselineAlignment = BaselineAlignment.TextBottom };

            // A break is added before the card only when content already precedes it, so a message
            // that starts with a fence has no leading empty line.
            if (span.Inlines.Count > 0)
                span.Inlines.Add(new LineBreak());

            span.Inlines.Add(block);
            // The break after the card makes the following text start on its own line.
            span.Inlines.Add(new LineBreak());
        }

        /// <summary>
        /// Builds a text-labelled "Copy" button in the same style as the icon version below. Its
        /// template replaces the default button chrome with a rounded Border.
        /// </summary>
        private static Button MakeCopyButton()
        {
            var btn = new Button
            {
                Content = new TextBlock
                {
                    Text = "Copy",
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                },
                Padding = new Thickness(10, 4, 10, 4),
                Cursor = Cursors.Hand,
                Background = (Brush)new BrushConverter().ConvertFromString("#EE8732"),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            var factory = new FrameworkElementFactory(typeof(Border));
            factory.Name = "root";
            // The Border's Background is template-bound to the button's Background, so the orange
            // set on the button shows until a trigger overrides it on the Border named "root".
            factory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            factory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(content);

            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = factory };

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                (Brush)new BrushConverter().ConvertFromString("#F3953A"), "root"));

            // Triggers added later take precedence, so the pressed colour wins over the hover
            // colour while the mouse is down over the button.
            var pressed = new Trigger { Property =Button.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty,
                (Brush)new BrushConverter().ConvertFromString("#D97A22"), "root"));

            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "root"));

            tpl.Triggers.Add(hover);
            tpl.Triggers.Add(pressed);
            tpl.Triggers.Add(disabled);

            btn.Template = tpl;
            return btn;
        }

        /// <summary>
        /// Parses the template from XAML on every call, so each code card gets its own template
        /// instance.
        /// </summary>
        private static ControlTemplate MakeThinScrollViewerTemplate()
        {
            // ScrollViewer finds its parts by the PART_ names, which therefore must stay as they
            // are. The vertical bar has collapsed repeat buttons, so it only scrolls by dragging
            // the thumb. IsDirectionReversed puts offset zero at the top. The horizontal bar is
            // collapsed with zero height.
            string xaml = @"
<ControlTemplate TargetType=""ScrollViewer""
                 xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                 xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Grid SnapsToDevicePixels=""True"">
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width=""*""/>
      <ColumnDefinition Width=""Auto""/>
    </Grid.ColumnDefinitions>
    <Grid.RowDefinitions>
      <RowDefinition Height=""*""/>
      <RowDefinition Height=""Auto""/>
    </Grid.RowDefinitions>

    <!-- контент -->
    <ScrollContentPresenter x:Name=""PART_ScrollContentPresenter""
                            Grid.Row=""0"" Grid.Column=""0""
                            CanContentScroll=""{TemplateBinding CanContentScroll}""/>

    <!-- ТОНКИЙ ВЕРТИКАЛЬНЫЙ СКРОЛЛБАР -->
    <ScrollBar x:Name=""PART_VerticalScrollBar""
               Grid.Row=""0"" Grid.Column=""1""
               Orientation=""Vertical""
               Width=""2""
               Minimum=""0""
               Maximum=""{TemplateBinding ScrollableHeight}""
               ViewportSize=""{TemplateBinding ViewportHeight}""
               Value=""{TemplateBinding VerticalOffset}""
               Visibility=""{TemplateBinding ComputedVerticalScrollBarVisibility}"">
      <ScrollBar.Template>
        <ControlTemplate TargetType=""ScrollBar"">
          <Grid Background=""Transparent"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"">
              <Track.DecreaseRepeatButton>
                <RepeatButton Visibility=""Collapsed""/>
              </Track.DecreaseRepeatButton>
              <Track.IncreaseRepeatButton>
                <RepeatButton Visibility=""Collapsed""/>
              </Track.IncreaseRepeatButton>
              <Track.Thumb>
                <Thumb Margin=""0,2"" MinHeight=""8"" Opacity=""0.9"">
                  <Thumb.Template>
                    <ControlTemplate TargetType=""Thumb"">
                      <Border Width=""4"" CornerRadius=""1"" Background=""#B3D0D3DB""/>
                    </ControlTemplate>
                  </Thumb.Template>
                </Thumb>
              </Track.Thumb>
            </Track>
          </Grid>
        </ControlTemplate>
      </ScrollBar.Template>
    </ScrollBar>

    <!-- горизонтальный скрыт -->
    <ScrollBar x:Name=""PART_HorizontalScrollBar""
               Grid.Row=""1"" Grid.Column=""0""
               Orientation=""Horizontal""
               Height=""0""
               Visibility=""Collapsed""/>
  </Grid>
</ControlTemplate>";
            return (ControlTemplate)XamlReader.Parse(xaml);
        }
        /// <summary>
        /// Builds the icon-only copy button used by AppendCode. It is a 28 by 22 button whose
        /// content is a Segoe MDL2 Assets glyph, and the glyph is returned through icon so callers
        /// can change it later.
        /// </summary>
        private static Button MakeCopyButton(out TextBlock icon)
        {
            icon = new TextBlock
            {
                FontFamily = new FontFamily("Segoe MDL2 Assets"), 
                Text = "\uE8C8",                                  
                FontSize = 12,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };

            var btn = new Button
            {
                Content = icon,
                Width = 28,
                Height = 22,
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                Background = (Brush)new BrushConverter().ConvertFromString("#EE8732"),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Copy" 
            };

            var factory = new FrameworkElementFactory(typeof(Border));
            factory.Name = "root";
            // As in the text version, the Border's Background is template-bound to the button's
            // Background, so triggers recolour the Border named "root" without touching the
            // button's own Background.
            factory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            factory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(content);

            var tpl = new ControlTemplate(typeof(Button)) { VisualTree = factory };

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                (Brush)new BrushConverter().ConvertFromString("#F3953A"), "root"));

            var pressed = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Border.BackgroundProperty,
                (Brush)new BrushConverter().ConvertFromString("#D97A22"), "root"));

            // A disabled button dims its Border to 55 percent opacity, which is the only visual
            // sign of the disabled state under this template.
            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.55, "root"));

            tpl.Triggers.Add(hover);
            tpl.Triggers.Add(pressed);
            tpl.Triggers.Add(disabled);

            btn.Template = tpl;
            return btn;
        }


        /// <summary>
        /// Maps a fence tag to a definition name in HighlightingManager. Several aliases share a
        /// target: json and JavaScript use "JavaScript", and xaml uses "XML". An empty or unknown
        /// tag returns null.
        /// </summary>
        private static IHighlightingDefinition TryGetHighlighting(string lang)
        {
            if (string.IsNullOrWhiteSpace(lang)) return null;

            switch (lang.ToLowerInvariant())
            {
                case "cs":
                case "c#":
                case "csharp":
                    return HighlightingManager.Instance.GetDefinition("C#");
                case "json":
                    return HighlightingManager.Instance.GetDefinition("JavaScript");
                case "py":
                case "python":
                    // This name and the C++ and YAML names below resolve only if the static
                    // constructor registered them or they already exist. Otherwise GetDefinition
                    // returns null.
                    return HighlightingManager.Instance.GetDefinition("Python");
                case "js":
                case "javascript":
                    return HighlightingManager.Instance.GetDefinition("JavaScript");
                case "xml":
                    return HighlightingManager.Instance.GetDefinition("XML");
                case "html":
                case "htm":
                    return HighlightingManager.Instance.GetDefinition("HTML");
                case "xaml":
                    return HighlightingManager.Instance.GetDefinition("XML");
                case "powershell":
                case "ps1":
                    return HighlightingManager.Instance.GetDefinition("PowerShell");
                case "java":
                    return HighlightingManager.Instance.GetDefinition("Java");
                case "sql":
                    return HighlightingManager.Instance.GetDefinition("SQL");

                case "cpp":
                case "c++":
                case "cc":
                case "hh":
                case "hpp":
                case "cxx":
                case "hxx":
                    return HighlightingManager.Instance.GetDefinition("C++");

                case "yaml":
                case "yml":
                    return HighlightingManager.Instance.GetDefinition("YAML");

                default:
                    return null;
            }
        }

    }

}
