// Stand-in for the AvalonEdit package's highlighting registry (the package is not served here):
// definitions registered and looked up by name (the file extensions are taken, and not looked up).
using System;
using System.Collections.Generic;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public IHighlightingDefinition? GetDefinition(string name)
        {
            lock (_byName)
                return _byName.TryGetValue(name, out var def) ? def : null;
        }

        public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition highlighting)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(highlighting);
            lock (_byName)
                _byName[name] = highlighting;
        }
    }
}
