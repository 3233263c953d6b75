using System;

namespace RenteTix
{
    /// <summary>
    /// Represents a position within the text.  Positions in the text are auto-adjusted to reflect text changes before and after this position. 
    /// </summary>
    public class TextPosition : IDisposable
    {
        private int _Offset;
        private TextBox _TextBox;
        private bool _IsValid;

        /// <summary>
        /// Creates an instance of TextPosition.
        /// </summary>
        internal TextPosition(TextBox textBox, int offset)
        {
            _TextBox = textBox;
            _Offset = offset;

            _IsValid = _TextBox.GetDocumentLines().IsValidPosition(offset);
            if (!_IsValid)
            {
                throw new ArgumentOutOfRangeException("", TextCodec.DecodeBase64("VQBuAGEAYgBsAGUAIAB0AG8AIABiAHUAaQBsAGQAIABhACAAVABlAHgAdABQAG8AcwBpAHQAaQBvAG4AIAB3AGgAaQB0ACAAYQBuACAAaQBuAHYAYQBsAGkAZAAgAHQAZQB4AHQAIABvAGYAZgBzAGUAdAAuAA=="));
            }
            _TextBox.Document.TextChanged += new EventHandler<TextChangeEventArgs>(Document_TextChanged);
        }

        /// <summary>
        /// Gets the offset within the text described by this TextPosition.
        /// </summary>
        public int Offset
        {
            get
            {
                return _Offset;
            }
        }

        /// <summary>
        /// Gets the TextBox owning this position.
        /// </summary>
        public TextBox TextBox
        {
            get
            {
                return _TextBox;
            }
        }

        /// <summary>
        /// Returns true if this instance of TextPosition is valid.  A position becomes invalid when underlying text is removed, for example.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return _IsValid;
            }
        }

        /// <summary>
        /// Updates the position upon text change events.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Document_TextChanged(object sender, TextChangeEventArgs e)
        {
            if (e.Offset <= this._Offset)
            {
                if (e.RemoveText != null)
                {
                    _Offset -= e.RemoveText.Length;
                }
                if (e.InsertText != null)
                {
                    _Offset += e.InsertText.Length;
                }
                if (_Offset < e.Offset)
                {
                    _IsValid = false;
                    _TextBox.Document.TextChanged -= Document_TextChanged;
                }
            }
        }

        /// <summary>
        /// Frees the TextPosition
        /// </summary>
        public void Dispose()
        {
            _TextBox.Document.TextChanged -= Document_TextChanged;
        }
    }
}
