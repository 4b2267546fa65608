// Stand-in for the AvalonEdit package's TextEditor (the package is not served here): a text box
// with the members that the chat's code blocks use. It shows the text; it does not colour it.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            TextWrapping = System.Windows.TextWrapping.Wrap;
        }

        /// <summary>The editing area; here the box itself, which carries SelectionBrush.</summary>
        public TextBox TextArea => this;

        public bool ShowLineNumbers { get; set; }

        public IHighlightingDefinition? SyntaxHighlighting { get; set; }
    }
}
