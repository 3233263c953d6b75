/*
 * Declares selecting a range by start and end offsets, all or none, and reading the selection's
 * offsets, length, text and ranges.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace RenteTix
{
    public interface ISelection
    {
        void Select(int offsetStart, int offsetEnd);
        void SelectAll();
        void SelectNone();

        int OffsetStart { get; }
        int OffsetEnd { get; }
        int TextLength { get; }
        
        List<TextRange> GetSelectedText();
        string Text { get; }
    }
}
