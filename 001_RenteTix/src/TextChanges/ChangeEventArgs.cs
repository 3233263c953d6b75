/*
 * Describes one text change as a TextRange of offset and length, plus the edited text, the changed
 * line and, optionally, the lines the change removed.
 */
using System.Collections.Generic;
using Document;

namespace TextChanges
{
    class ChangeEventArgs : RenteTix.TextRange
    {
        internal readonly string EditText;

        internal readonly DocumentLine ChangedLine;

        internal readonly LinkedList<DocumentLine> RemovedLines;

        /// <summary>
        /// Passes null for the removed lines.
        /// </summary>
        public ChangeEventArgs(int offset, int length, string editText, DocumentLine changedTextLine)
            : this(offset, length, editText, changedTextLine, null)
        {
        }

        public ChangeEventArgs(int offset, int length, string editText,
            DocumentLine changedTextLine, LinkedList<DocumentLine> removedTextLines)
            : base(offset, length)
        {
            this.EditText = editText;
            this.ChangedLine = changedTextLine;
            this.RemovedLines = removedTextLines;
        }

        /// <summary>
        /// Gives a zero-length range at the offset and leaves all three fields null.
        /// </summary>
        public ChangeEventArgs(int offset)
            : base(offset, 0)
        {
        }
    }
}
