/*
 * Represents one logical line of the document as a node in a doubly linked list, holding its
 * absolute start offset, its text length and its trailing newline length. Alongside that position
 * data it caches the line's layout: the wrapped TextLine rows, their combined size, a TextRunCache
 * and the width it was formatted for. TryReset gates reformatting: it clears the cached layout
 * only when the line has no rows yet or is flagged for refresh, and the caller then adds new rows
 * one by one through AddTextLine. Changes to the folding markers and text spans attached to the
 * line set that refresh flag, so the next layout pass rebuilds the line.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Navigation;
using Folding3;
using Markers3;

namespace Document
{
    internal class DocumentLine
    {
        /// <summary>
        /// Absolute character offset of the line start; the constructor and ShiftOffsetBack reject
        /// negative values.
        /// </summary>
        private int offset;

        /// <summary>
        /// Character count of the line text, excluding the newline sequence counted in
        /// newLineLength.
        /// </summary>
        private int length;

        private int totalLength;

        private int newLineLength;

        private DocumentLine previous;

        private DocumentLine next;

        private FoldingSection foldingRegion;

        private TextRunCache runCache;

        private double availableWidth;

        /// <summary>
        /// Sum of the Length of every row added since the last reset; row lengths include their
        /// newline characters.
        /// </summary>
        private int visualLength;

        /// <summary>
        /// Set whenever markers or spans change and cleared by TryReset; it forces the next
        /// TryReset to discard the cached layout.
        /// </summary>
        private bool needsRefresh;

        private bool isSaved;

        private int modifiedLength;

        private FormattedText formattedText;

        private List<FoldingSection> markers = new List<FoldingSection>();

        private Size textSize = default(Size);

        private Size renderSize = default(Size);

        private List<TextLine> textLines = new List<TextLine>();

        /// <summary>
        /// Kept sorted by start offset by AddTextSpan, which lets FindSpanAt stop scanning early.
        /// </summary>
        private LinkedList<TextModifier> textSpans = new LinkedList<TextModifier>();

        public int GetOffset() => offset;

        internal int GetEndOffset() => offset + length;

        internal int GetLength() => length;

        internal int GetNewLineLength() => newLineLength;

        internal int GetTotalLength() => length + newLineLength;

        internal DocumentLine GetPrevLine() => previous;

        internal DocumentLine GetNextLine() => next;

        internal bool HasNoMarkers() => markers.Count == 0;

        internal TextRunCache GetRunCache() => runCache;

        public double GetTextWidth() => textSize.Width;

        public double GetTextHeight() => textSize.Height;

        public double GetRenderHeight() => renderSize.Height;

        public double GetRenderWidth() => renderSize.Width;

        internal double GetAvailableWidth() => availableWidth;

        internal List<TextLine> GetTextLines() => textLines;

        internal bool GetNeedsRefresh() => needsRefresh;

        /// <summary>
        /// Checks only the newline count of the last wrapped row, so a line with no layout yet
        /// reports false.
        /// </summary>
        public bool EndsWithNewLine()
        {
            if (textLines.Count == 0)
            {
                return false;
            }
            return textLines[textLines.Count - 1].NewlineLength > 0;
        }

        internal bool GetIsSaved() => isSaved;

        internal bool HasModifiedLength() => modifiedLength != 0;

        internal int GetModifiedLength() => modifiedLength;

        internal FormattedText GetFormattedText() => formattedText;

        /// <summary>
        /// Validates offset and length but not newLineLength, then splices itself between the given
        /// neighbours by updating their next and previous links; either neighbour may be null at
        /// the ends of the list.
        /// </summary>
        public DocumentLine(DocumentLine prevLine, DocumentLine nextLine, int offset, int length, int newLineLength)
        {
            if (offset < 0)
            {
                throw new ArgumentException("");
            }
            if (length < 0)
            {
                throw new ArgumentException("");
            }
            this.offset = offset;
            this.length = length;
            totalLength = length + newLineLength;
            this.newLineLength = newLineLength;
            runCache = new TextRunCache();
            previous = prevLine;
            if (previous != null)
            {
                previous.next = this;
            }
            next = nextLine;
            if (next != null)
            {
                next.previous = this;
            }
        }

        /// <summary>
        /// Returns where the visible text of row visualIndex ends: the line start plus the lengths
        /// of rows 0 through visualIndex inclusive, each minus its newline. For offset 100 and rows
        /// of length 10 and 8, the second ending in a 2-character newline, index 1 gives 100 + 10 +
        /// 6 = 116. visualIndex must be below the row count.
        /// </summary>
        public int GetEndOffsetOfLine(int visualIndex)
        {
            int result = GetOffset();
            int index = 0;
            while (index <= visualIndex)
            {
                result += textLines[index].Length - textLines[index].NewlineLength;
                index++;
            }
            return result;
        }

        /// <summary>
        /// Returns the start of row visualIndex by summing the full lengths of the rows before it;
        /// with the rows above, index 1 gives 100 + 10 = 110 and index 0 gives the line offset
        /// itself.
        /// </summary>
        public int GetOffsetOfLine(int visualIndex)
        {
            int result = offset;
            for (int i = 0; i < visualIndex; i++)
            {
                result += textLines[i].Length;
            }
            return result;
        }

        internal void ShiftOffsetForward(int amount)
        {
            offset += amount;
        }

        /// <summary>
        /// The subtraction happens before the check, so when the exception is thrown the line
        /// already holds the negative offset.
        /// </summary>
        internal void ShiftOffsetBack(int amount)
        {
            offset -= amount;
            if (offset < 0)
            {
                throw new ArgumentException("");
            }
        }

        internal void AddMarker(FoldingSection marker)
        {
            markers.Add(marker);
            SetNeedsRefresh(true);
        }

        internal void RemoveMarker(FoldingSection marker)
        {
            markers.Remove(marker);
            SetNeedsRefresh(true);
        }

        internal void ClearMarkers()
        {
            markers.Clear();
            SetNeedsRefresh(true);
        }

        internal bool ContainsMarker(FoldingSection marker)
        {
            return markers.Contains(marker);
        }

        internal FoldingSection GetFoldingRegion()
        {
            return foldingRegion;
        }

        /// <summary>
        /// Asks each FoldingSection of the other line to swap its reference to this line, then
        /// adopts the other line's list object itself, so afterwards both lines refer to the same
        /// list.
        /// </summary>
        internal void CopyMarkersFrom(DocumentLine other)
        {
            foreach (FoldingSection item in other.markers)
            {
                item.ReplaceFoldedLine(other, this);
            }
            markers = other.markers;
        }

        internal void SetFoldingRegion(FoldingSection region)
        {
            foldingRegion = region;
        }

        internal void SetRenderSize(double width, double height)
        {
            renderSize.Width = width;
            renderSize.Height = height;
        }

        /// <summary>
        /// Width grows to the widest row including trailing whitespace and height is the sum of row
        /// heights; render size is reset to that text size, replacing any value set through
        /// SetRenderSize.
        /// </summary>
        public void AddTextLine(TextLine line)
        {
            textSize.Width = Math.Max(line.WidthIncludingTrailingWhitespace, textSize.Width);
            textSize.Height += line.Height;
            renderSize = new Size(textSize.Width, textSize.Height);
            textLines.Add(line);
            visualLength += line.Length;
        }

        internal void SetNeedsRefresh(bool value)
        {
            needsRefresh = value;
        }

        /// <summary>
        /// Returns false and keeps the cached layout when rows exist and no refresh is pending.
        /// Otherwise it drops the rows, text size, visual length and run cache, records the new
        /// available width and clears the refresh flag, then returns true so the caller formats the
        /// line again. Render size stays as it was until AddTextLine resets it.
        /// </summary>
        internal bool TryReset(double width)
        {
            if (textLines.Count > 0 && !needsRefresh)
            {
                return false;
            }
            textLines.Clear();
            textSize = default(Size);
            availableWidth = width;
            visualLength = 0;
            runCache = new TextRunCache();
            needsRefresh = false;
            return true;
        }

        internal int GetVisualLength()
        {
            return visualLength;
        }

        internal bool IsInsideLine(int position)
        {
            if (position > offset + GetTotalLength() && position <= offset + visualLength - GetNewLineLength())
            {
                return true;
            }
            return false;
        }

        internal int GetVisibleLineLength(int visualIndex)
        {
            return textLines[visualIndex].Length - textLines[visualIndex].NewlineLength;
        }

        internal void SetIsSaved(bool value)
        {
            isSaved = value;
        }

        internal void SetModifiedLength(int value)
        {
            modifiedLength = value;
        }

        /// <summary>
        /// HasModifiedLength reports any non-zero balance of these adjustments, including a
        /// negative one.
        /// </summary>
        internal void IncreaseModifiedLength(int amount)
        {
            modifiedLength += amount;
        }

        internal void DecreaseModifiedLength(int amount)
        {
            modifiedLength -= amount;
        }

        internal void SetFormattedText(FormattedText text)
        {
            formattedText = text;
        }

        /// <summary>
        /// Walks past every span whose start is at or before the new span's start, so spans with
        /// equal starts keep their insertion order; the span is then told its owning line and the
        /// layout is flagged for refresh.
        /// </summary>
        internal void AddTextSpan(TextModifier span)
        {
            LinkedListNode<TextModifier> linkedListNode = textSpans.First;
            while (linkedListNode != null && linkedListNode.Value.GetStart() <= span.GetStart())
            {
                linkedListNode = linkedListNode.Next;
            }
            if (linkedListNode == null)
            {
                textSpans.AddLast(span);
            }
            else
            {
                textSpans.AddBefore(linkedListNode, span);
            }
            span.SetLine(this);
            SetNeedsRefresh(true);
        }

        /// <summary>
        /// Returns the first span that starts strictly after position, or null; a span starting
        /// exactly at position is skipped.
        /// </summary>
        internal TextModifier FindFirstSpanAfter(int position)
        {
            LinkedListNode<TextModifier> linkedListNode = textSpans.First;
            while (linkedListNode != null)
            {
                if (linkedListNode.Value.GetStart() > position)
                {
                    return linkedListNode.Value;
                }
                linkedListNode = linkedListNode.Next;
            }
            return null;
        }

        /// <summary>
        /// Span bounds are inclusive at both ends, so a position equal to a span's end still
        /// matches. Because spans are sorted by start, the scan returns null at the first span that
        /// starts past position. Positions beyond the end of the line text give null at once.
        /// </summary>
        internal TextModifier FindSpanAt(int position)
        {
            if (position > GetEndOffset())
            {
                return null;
            }
            LinkedListNode<TextModifier> linkedListNode = textSpans.First;
            while (linkedListNode != null)
            {
                if (linkedListNode.Value.GetStart() <= position && linkedListNode.Value.GetEnd() >= position)
                {
                    return linkedListNode.Value;
                }
                if (linkedListNode.Value.GetStart() > position)
                {
                    return null;
                }
                linkedListNode = linkedListNode.Next;
            }
            return null;
        }

        internal void ClearTextSpans()
        {
            textSpans.Clear();
            SetNeedsRefresh(true);
        }

        /// <summary>
        /// Returns the index of the wrapped row that holds the cursor. A position exactly on the
        /// boundary after a row stays in that row when its affinity is Trailing or None, and goes
        /// to the next row when Leading: with rows of length 10 from offset 0, offset 10 Trailing
        /// gives 0 and offset 10 Leading gives 1. Positions past every row fall back to the last
        /// row, which is -1 when no rows exist.
        /// </summary>
        internal int FindLineIndexAt(Cursor2 position)
        {
            int lineStart = offset;
            int index = 0;
            foreach (TextLine item in textLines)
            {
                if (position.Offset() >= lineStart && position.Offset() < lineStart + item.Length)
                {
                    return index;
                }
                if (position.Offset() == lineStart + item.Length && (position.Direction() == CaretAffinity.Trailing || position.Direction() == CaretAffinity.None))
                {
                    return index;
                }
                lineStart += item.Length;
                index++;
            }
            return textLines.Count - 1;
        }
    }
}
