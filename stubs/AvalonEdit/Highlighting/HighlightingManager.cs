// Stand-in for the AvalonEdit package's highlighting registry (the package is not served here):
// definitions registered by name and by file extension, and looked up again.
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
        private readonly Dictionary<string, IHighlightingDefinition> _byExtension = new(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get; } = new HighlightingManager();

        public IHighlightingDefinition? GetDefinition(string name)
        {
            lock (_byName)
                return _byName.TryGetValue(name, out var def) ? def : null;
        }

        public IHighlightingDefinition? GetDefinitionByExtension(string extension)
        {
            lock (_byName)
                return _byExtension.TryGetValue(extension, out var def) ? def : null;
        }

        public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition highlighting)
        {
            ArgumentNullException.ThrowIfNull(name);
            ArgumentNullException.ThrowIfNull(highlighting);
            lock (_byName)
            {
                _byName[name] = highlighting;
                foreach (var ext in extensions ?? Array.Empty<string>())
                    _byExtension[ext] = highlighting;
            }
        }
    }
}
