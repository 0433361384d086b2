// Stands in for ICSharpCode.CodeCompletion.CodeTextEditor (served by no registry): the AvalonEdit
// text editor that holds one C# file and the completion engine attached to it.
using ICSharpCode.AvalonEdit;

namespace ICSharpCode.CodeCompletion
{
    public class CodeTextEditor : TextEditor
    {
        /// <summary>
        /// The completion engine for this editor.
        /// </summary>
        public CSharpCompletion Completion { get; set; }

        /// <summary>
        /// The name of the file being edited, as given to NewFile.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Starts a new document under that file name with the given text; nothing is written to disk.
        /// </summary>
        public void NewFile(string fileName, string text)
        {
            FileName = fileName;
            Text = text;
        }
    }
}
