/*
 * Declares an undoable operation: undo and redo against a text box, a merge check and adding child
 * operations.
 */
namespace UndoOperations
{
    using RenteTix;

    interface IUndoOperation
    {
        void Undo(TextBox textBox);

        void Redo(TextBox textBox);

        bool CanMergeWith(IUndoOperation operation);

        void AddChild(IUndoOperation operation);
    }
}
