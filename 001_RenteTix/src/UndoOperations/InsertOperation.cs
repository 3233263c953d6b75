/*
 * Records one text insertion. Undo removes that many characters at its offset and leaves the caret
 * there; Redo inserts the text again and puts the caret after it. Insertions that each start where
 * the previous one ended are folded into one record, so a run of typing is undone in one step.
 */
namespace UndoOperations
{
    using System;
    using RenteTix;

    /// <summary>
    /// Undoes and redoes an insertion of text.
    /// </summary>
    internal class InsertOperation : IUndoOperation
    {
        private string text;

        private int offset;

        internal InsertOperation(string text, int offset)
        {
            this.text = text;
            this.offset = offset;
        }

        internal string GetText()
        {
            return this.text;
        }

        internal int GetOffset()
        {
            return this.offset;
        }

        public void Undo(TextBox textBox)
        {
            textBox.Document.RemoveText(this.offset, this.text.Length);
            textBox.Caret.MoveTo(this.offset);
        }

        public void Redo(TextBox textBox)
        {
            textBox.Document.InsertText(this.offset, this.text);
            textBox.Caret.MoveTo(this.offset + this.text.Length);
        }

        /// <summary>
        /// Appends an insertion that continues this one.
        /// </summary>
        public bool CanMergeWith(IUndoOperation operation)
        {
            InsertOperation inserted = operation as InsertOperation;
            // Merges only a direct continuation. For example, "ab" at offset 3 ends at 5, so an
            // insertion at 5 is appended, but one at 4 is refused.
            if (inserted == null || inserted.offset != this.offset + this.text.Length)
            {
                return false;
            }

            // The argument's text is absorbed into this record, which then covers both insertions.
            this.text += inserted.text;
            return true;
        }

        public void AddChild(IUndoOperation operation)
        {
            throw new NotSupportedException();
        }
    }
}
