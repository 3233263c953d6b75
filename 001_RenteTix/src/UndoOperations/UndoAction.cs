/*
 * Pairs a removal and an insertion at one offset so that a replacement is undone and redone in a
 * single ReplaceText call. Either part may be null, but at least one must be set, because each
 * method reads the offset from whichever part exists.
 */
namespace UndoOperations
{
    using System;
    using RenteTix;

    /// <summary>
    /// Undoes and redoes a replacement of text: a removal followed by an insertion at the same offset.
    /// </summary>
    internal class UndoAction : IUndoOperation
    {
        private InsertOperation inserted;

        private SelectionState removed;

        internal UndoAction(InsertOperation inserted, SelectionState removed)
        {
            this.inserted = inserted;
            this.removed = removed;
        }

        public void Undo(TextBox textBox)
        {
            int offset = this.inserted != null ? this.inserted.GetOffset() : this.removed.GetOffset();
            string removedText = this.removed != null ? this.removed.GetText() : string.Empty;
            // For example, if "abc" was removed at 2 and "x" was inserted there, Undo replaces 1
            // character at 2 with "abc" and moves the caret to 5. Redo replaces 3 characters with
            // "x" and moves the caret to 3.
            textBox.Document.ReplaceText(offset, this.inserted != null ? this.inserted.GetText().Length : 0, removedText);
            textBox.Caret.MoveTo(offset + removedText.Length);
        }

        public void Redo(TextBox textBox)
        {
            int offset = this.removed != null ? this.removed.GetOffset() : this.inserted.GetOffset();
            string insertedText = this.inserted != null ? this.inserted.GetText() : string.Empty;
            // A missing removal means nothing is replaced, so Redo becomes a plain insertion.
            textBox.Document.ReplaceText(offset, this.removed != null ? this.removed.GetText().Length : 0, insertedText);
            textBox.Caret.MoveTo(offset + insertedText.Length);
        }

        public bool CanMergeWith(IUndoOperation operation)
        {
            return false;
        }

        public void AddChild(IUndoOperation operation)
        {
            throw new NotSupportedException();
        }
    }
}
