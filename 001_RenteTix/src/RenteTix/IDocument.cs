/*
 * Declares the document model: text length and content, insert, remove and replace by offset,
 * events before and after each change, line lookup by offset or by index, character access,
 * substring comparison and search, and a dirty flag with its own change event.
 */
using System;
namespace RenteTix
{
    public interface IDocument
    {
        int TextLength { get; }

        int InsertText(int offset, string textToInsert);
        int RemoveText(int offset, int textLenToRemove);
        int ReplaceText(int offset, int textLenToRemove, string textToReplace);

        event EventHandler<TextChangingEventArgs> TextChanging;
        event EventHandler<TextChangeEventArgs> TextChanged;

        TextBoxLine GetLineAt(int offset);

        string TextContent { get; set; }

        int NumberOfLines { get; }

        char GetCharAt(int offset);

        bool IsDirty { get; }

        void ResetDirtyFlag();

        void ResetDirtyLines();

        event EventHandler OnDirtyFlagChange;

        int CompareTo(int index, string textToCompare, bool ignoreCase);
        /// <summary>
        /// Search overloads bound the search either by a start index with a count or by a
        /// TextRange.
        /// </summary>
        int IndexOf(string matchString, int startIndex, int count, bool ignoreCase);
        int IndexOf(string matchString, TextRange textRange, bool ignoreCase);
        int IndexOfAny(char[] matchChar, int startIndex, int count);
        int IndexOfAny(char[] matchChar, TextRange textRange);

        String GetContent(int index, int count);
        int GetOffsetFromPosition(int lineIndex, int columnIndex);
        TextBoxLine GetLineFromIndex(int lineIndex);
    }
}
