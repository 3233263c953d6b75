/*
 * Declares the caret: moving it to an offset, reading its index, line, character and column,
 * showing or hiding it, and notifying position changes.
 */
using System;
using System.ComponentModel;

namespace RenteTix
{
    public interface ICaret : INotifyPropertyChanged
    {
        void MoveTo(int offset);

        int Index { get; }
        int LineIndex { get; }
        int CharacterIndex { get; }
        int ColumnIndex { get; }

        event EventHandler OnCaretPositionChanged;

        void Show();
        void Hide();
    }
}
