/*
 * Connects a TextBox's selection to the system clipboard. Copy and Cut act only when the selection
 * holds text, and Cut copies before it removes the selection through the TextBox. Paste replaces
 * the selection only when the clipboard holds text.
 */
namespace RenteTix
{
    /// <summary>
    /// Copies, cuts and pastes the selection of a TextBox through the system clipboard.
    /// </summary>
    internal class TextBoxClipboard : IClipboard
    {
        private TextBox textBox;

        internal TextBoxClipboard(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public void Copy()
        {
            if (textBox.Selection.TextLength > 0)
            {
                System.Windows.Clipboard.SetText(textBox.Selection.Text);
            }
        }

        public void Cut()
        {
            if (textBox.Selection.TextLength > 0)
            {
                Copy();
                textBox.ReplaceSelection("");
            }
        }

        public void Paste()
        {
            if (System.Windows.Clipboard.ContainsText())
            {
                textBox.ReplaceSelection(System.Windows.Clipboard.GetText());
            }
        }
    }
}
