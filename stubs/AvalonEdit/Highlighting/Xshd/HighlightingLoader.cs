// Stand-in for the AvalonEdit package's XSHD loader (the package is not served here): reads the
// definition's name from the root element of an XSHD file.
using System.IO;
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
        {
            reader.MoveToContent();
            if (reader.LocalName != "SyntaxDefinition")
                throw new InvalidDataException("Not an XSHD file: root element is " + reader.LocalName);
            var name = reader.GetAttribute("name");
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidDataException("The XSHD file names no syntax definition.");
            return new XshdDefinition(name);
        }

        private sealed record XshdDefinition(string Name) : IHighlightingDefinition;
    }
}
