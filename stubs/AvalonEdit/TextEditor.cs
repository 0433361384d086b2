// Stands in for ICSharpCode.AvalonEdit.TextEditor (AvalonEdit, served by no registry here): a
// multi-line, tab-accepting text box with the editor's Text and SyntaxHighlighting properties.
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : ContentControl
    {
        private readonly TextBox textBox = new TextBox()
        {
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        public TextEditor()
        {
            Content = textBox;
        }

        /// <summary>
        /// The whole document text.
        /// </summary>
        public string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value ?? ""; }
        }

        /// <summary>
        /// The highlighting definition in use; this stand-in keeps it but draws plain text.
        /// </summary>
        public IHighlightingDefinition SyntaxHighlighting { get; set; }
    }
}
