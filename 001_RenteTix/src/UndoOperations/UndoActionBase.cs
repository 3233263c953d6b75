/*
 * Groups operations into one undo step. Children are kept in the order they were added, redone in
 * that order and undone in reverse. A group never merges with other operations.
 */
namespace UndoOperations
{
    using System.Collections.Generic;
    using RenteTix;

    /// <summary>
    /// A block of operations undone and redone as one.
    /// </summary>
    internal class UndoActionBase : IUndoOperation
    {
        private List<IUndoOperation> children = new List<IUndoOperation>();

        public void Undo(TextBox textBox)
        {
            // Reverse order is required because each later child was applied to text that the
            // earlier children had already changed.
            for (int i = this.children.Count - 1; i >= 0; i--)
            {
                this.children[i].Undo(textBox);
            }
        }

        public void Redo(TextBox textBox)
        {
            foreach (IUndoOperation child in this.children)
            {
                child.Redo(textBox);
            }
        }

        public bool CanMergeWith(IUndoOperation operation)
        {
            return false;
        }

        public void AddChild(IUndoOperation operation)
        {
            this.children.Add(operation);
        }

        internal bool IsEmpty()
        {
            return this.children.Count == 0;
        }
    }
}
