// Stands in for ICSharpCode.AvalonEdit.Highlighting (AvalonEdit, served by no registry here): the
// manager that hands out the built-in highlighting definitions by name.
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
        private class HighlightingDefinition : IHighlightingDefinition
        {
            public string Name { get; set; }
        }

        private static readonly HighlightingManager instance = new HighlightingManager();
        private readonly Dictionary<string, IHighlightingDefinition> definitions =
            new Dictionary<string, IHighlightingDefinition>(StringComparer.OrdinalIgnoreCase);

        public static HighlightingManager Instance { get { return instance; } }

        private HighlightingManager()
        {
            foreach (var name in new[] { "C#", "XML", "JavaScript", "HTML", "CSS", "C++", "Java", "PowerShell", "MarkDown", "TSQL", "VB", "Python" })
            {
                definitions[name] = new HighlightingDefinition() { Name = name };
            }
        }

        /// <summary>
        /// Returns the definition with that name, or null when there is none (as AvalonEdit does).
        /// </summary>
        public IHighlightingDefinition GetDefinition(string name)
        {
            IHighlightingDefinition definition;
            return name != null && definitions.TryGetValue(name, out definition) ? definition : null;
        }
    }
}
