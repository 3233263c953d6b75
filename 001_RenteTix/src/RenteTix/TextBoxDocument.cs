/*
 * Wraps a TextBuffer as the IDocument of a TextBox, so edits and queries go through one object.
 * Insert, remove and replace first raise TextChanging, which a handler can cancel. They then edit
 * the buffer with undo and finally raise TextChanged with the inserted and removed text. Reads,
 * searches and line lookups go straight to the buffer. The dirty-flag event is not stored here but
 * handed on to the buffer's ModifiedChanged.
 */
using System;
using TextChanges;
using TextEditing;

namespace RenteTix
{
    /// <summary>
    /// The document of a TextBox: its text, lines and edits. Every edit goes one way: TextChanging, the
    /// text buffer (with undo), the view refreshed, TextChanged.
    /// </summary>
    internal sealed class TextBoxDocument : IDocument
    {
        private TextBox textBox;
        private TextBuffer buffer;

        internal TextBoxDocument(TextBox textBox, TextBuffer buffer)
        {
            this.textBox = textBox;
            this.buffer = buffer;
        }

        public event EventHandler<TextChangingEventArgs> TextChanging;

        public event EventHandler<TextChangeEventArgs> TextChanged;

        /// <summary>
        /// Subscriptions are forwarded to the buffer's ModifiedChanged, and nothing is stored on
        /// this object.
        /// </summary>
        public event EventHandler OnDirtyFlagChange
        {
            add { buffer.ModifiedChanged += value; }
            remove { buffer.ModifiedChanged -= value; }
        }

        public int TextLength
        {
            get { return buffer.GetTextLength(); }
        }

        public string TextContent
        {
            get { return buffer.GetText(); }
            // Setting the text replaces the whole current range through ReplaceText, so it raises
            // both events and can be cancelled like any other edit.
            set { ReplaceText(0, TextLength, value); }
        }

        public int NumberOfLines
        {
            get { return buffer.GetLines().Count; }
        }

        public bool IsDirty
        {
            get { return buffer.IsModified(); }
        }

        /// <summary>
        /// Raises TextChanging; returns false when a handler cancels the edit.
        /// </summary>
        private bool OnTextChanging(int offset, string insertText, string removeText)
        {
            TextChangingEventArgs e = new TextChangingEventArgs(offset, insertText, removeText);
            if (TextChanging != null)
            {
                TextChanging(this, e);
            }
            // The result is read from the args after all handlers have run, so any one of them
            // setting Cancel stops the edit.
            return !e.Cancel;
        }

        private void OnTextChanged(int offset, ChangeEventArgs inserted, ChangeEventArgs removed)
        {
            if (TextChanged != null)
            {
                // A side that did not change (null args) is passed on as null text, not as an
                // empty string.
                TextChanged(this, new TextChangeEventArgs(offset, inserted == null ? null : inserted.EditText, removed == null ? null : removed.EditText));
            }
        }

        public int InsertText(int offset, string textToInsert)
        {
            // Null or empty text returns 0 before any event is raised; a cancelled edit also
            // returns 0 and leaves the buffer alone.
            if (string.IsNullOrEmpty(textToInsert) || !OnTextChanging(offset, textToInsert, null))
            {
                return 0;
            }
            ChangeEventArgs inserted = buffer.InsertTextWithUndo(offset, textToInsert);
            // The view is refreshed from the change before TextChanged is raised.
            textBox.GetTextArea().RefreshAtOffset(inserted);
            // TextChanged carries the offset from the buffer's change, not the offset that was
            // requested.
            OnTextChanged(inserted.Offset, inserted, null);
            return inserted.Length;
        }

        public int RemoveText(int offset, int textLenToRemove)
        {
            // The text to remove is read before the edit so that TextChanging can report it; a
            // zero length returns 0 without any event.
            if (textLenToRemove == 0 || !OnTextChanging(offset, null, buffer.GetSubstring(offset, textLenToRemove)))
            {
                return 0;
            }
            ChangeEventArgs removed = buffer.RemoveTextWithUndo(offset, textLenToRemove);
            // A null result from the buffer means nothing was removed: 0 is returned and
            // TextChanged is not raised, although TextChanging already was.
            if (removed == null)
            {
                return 0;
            }
            textBox.GetTextArea().RefreshAtOffset(removed);
            OnTextChanged(removed.Offset, null, removed);
            return removed.EditText.Length;
        }

        public int ReplaceText(int offset, int textLenToRemove, string textToReplace)
        {
            // Every call raises TextChanging, even when the removed length and the new text are
            // both empty.
            if (!OnTextChanging(offset, textToReplace, buffer.GetSubstring(offset, textLenToRemove)))
            {
                return 0;
            }
            ChangeEventArgs inserted;
            ChangeEventArgs removed;
            // The buffer removes and inserts in one call and hands back the change for each side,
            // and TextChanged accepts null for either.
            buffer.ReplaceText(offset, textLenToRemove, textToReplace, out inserted, out removed);
            OnTextChanged(offset, inserted, removed);
            // Returns the inserted length, or 0 when the buffer reported no insertion.
            return inserted == null ? 0 : inserted.Length;
        }

        public TextBoxLine GetLineAt(int offset)
        {
            return GetLineFromIndex(buffer.FindLineIndex(offset));
        }

        public TextBoxLine GetLineFromIndex(int lineIndex)
        {
            // lineIndex must be a valid index into the buffer's lines; GetLineAt maps an offset to
            // that index first.
            Document.DocumentLine line = buffer.GetLines()[lineIndex];
            return new TextBoxLine(lineIndex, line, line.GetTextHeight());
        }

        public char GetCharAt(int offset)
        {
            return buffer.GetCharAt(offset);
        }

        public void ResetDirtyFlag()
        {
            buffer.SetChangeMarks();
        }

        public void ResetDirtyLines()
        {
            buffer.ClearChangeMarks();
        }

        public int CompareTo(int index, string textToCompare, bool ignoreCase)
        {
            return buffer.MatchTextAt(index, textToCompare, ignoreCase);
        }

        public int IndexOf(string matchString, int startIndex, int count, bool ignoreCase)
        {
            return buffer.SearchForwardInSpan(matchString, startIndex, count, ignoreCase);
        }

        public int IndexOf(string matchString, TextRange textRange, bool ignoreCase)
        {
            return buffer.SearchForward(matchString, textRange, ignoreCase);
        }

        public int IndexOfAny(char[] matchChar, int startIndex, int count)
        {
            return buffer.FindAnyInSpan(matchChar, startIndex, count);
        }

        public int IndexOfAny(char[] matchChar, TextRange textRange)
        {
            return buffer.FindAnyInRange(matchChar, textRange);
        }

        public string GetContent(int index, int count)
        {
            return buffer.GetSubstring(index, count);
        }

        public int GetOffsetFromPosition(int lineIndex, int columnIndex)
        {
            Document.DocumentLine line = buffer.GetLines()[lineIndex];
            // The column is clamped to the line length: on a line at offset 100 with length 8,
            // column 20 gives offset 108.
            return line.GetOffset() + Math.Min(columnIndex, line.GetLength());
        }
    }
}
