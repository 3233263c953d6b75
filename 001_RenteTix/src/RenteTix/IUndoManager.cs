/*
 * Declares undo and redo by a count of operations, their availability, clearing, a history limit
 * and grouping edits into blocks.
 */
namespace RenteTix
{
    public interface IUndoManager
    {
        void Undo(int operations);

        void Redo(int operations);

        bool CanUndo { get; }

        bool CanRedo { get; }

        void Clear();

        int UndoLimit { get; set; }

        void BeginUndoBlock();

        void EndUndoBlock();
    }
}
