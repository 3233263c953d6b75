/*
 * Records one text removal, the mirror of an insertion. Undo puts the removed text back at its
 * offset with the caret after it; Redo removes it again with the caret at the offset. Two kinds of
 * consecutive removal fold into one record: one that ends where this one starts, and one that
 * starts at the same offset.
 */
namespace UndoOperations
{
    using System;
    using RenteTix;

    /// <summary>
    /// Undoes and redoes a removal of text.
    /// </summary>
    internal class SelectionState : IUndoOperation
    {
        private string text;

        private int offset;

        internal SelectionState(string text, int offset)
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
            textBox.Document.InsertText(this.offset, this.text);
            textBox.Caret.MoveTo(this.offset + this.text.Length);
        }

        public void Redo(TextBox textBox)
        {
            textBox.Document.RemoveText(this.offset, this.text.Length);
            textBox.Caret.MoveTo(this.offset);
        }

        /// <summary>
        /// Takes in a removal that continues this one: before it (Backspace) or at its offset (Delete).
        /// </summary>
        public bool CanMergeWith(IUndoOperation operation)
        {
            SelectionState removed = operation as SelectionState;
            if (removed == null)
            {
                return false;
            }

            // Backspace case. If "c" was removed at 5 and then "b" is removed at 4, then 4+1
            // equals 5, so the record becomes "bc" at offset 4. The offset must move back so that
            // undo reinserts at the earlier position.
            if (removed.offset + removed.text.Length == this.offset)
            {
                this.text = removed.text + this.text;
                this.offset = removed.offset;
                return true;
            }

            // Delete case. If "c" was removed at 5 and then "d" is removed at 5, the record
            // becomes "cd" at 5, because the following text has shifted into the same place.
            if (removed.offset == this.offset)
            {
                this.text += removed.text;
                return true;
            }

            return false;
        }

        public void AddChild(IUndoOperation operation)
        {
            throw new NotSupportedException();
        }
    }
}
