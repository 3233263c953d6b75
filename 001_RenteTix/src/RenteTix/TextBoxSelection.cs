/*
 * Keeps and draws the selection of a TextBox as an adorner over its text view. A plain selection
 * is the span between an anchor and an active cursor. A box selection also holds one range per
 * line, built from x positions when the text does not wrap. Every read goes through GetRanges,
 * which clamps to the current text length. Every change calls InvalidateVisual so that OnRender
 * repaints the highlight. CollapseTo either resets the selection to one position or, right after
 * Select, keeps the range.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace RenteTix
{
    /// <summary>
    /// The selected text of a TextBox: the range from the anchor to the caret, or a box of line ranges (Alt).
    /// </summary>
    public sealed class TextBoxSelection : Adorner, ISelection
    {
        private TextRendering.TextAreaPresenter textView;
        private Navigation.Cursor2 anchor = new Navigation.Cursor2(0);
        private Navigation.Cursor2 active = new Navigation.Cursor2(0);
        /// <summary>
        /// Non-null only in box mode; SetRange and a resetting collapse set it back to null.
        /// </summary>
        private List<TextRange> boxRanges;
        /// <summary>
        /// True from Select until a later dispatcher turn or the next change to the selection,
        /// whichever comes first.
        /// </summary>
        private bool keepOnCollapse;

        internal TextBoxSelection(TextRendering.TextAreaPresenter view)
            : base(view)
        {
            textView = view;
            // Not hit-testable, so the adorner never takes mouse input from the text beneath it.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Selects from offsetStart (the anchor) to offsetEnd. The caret move that follows in the same call
        /// keeps the range when it lands on one of its ends.
        /// </summary>
        public void Select(int offsetStart, int offsetEnd)
        {
            SetRange(new Navigation.Cursor2(offsetStart), new Navigation.Cursor2(offsetEnd));
            keepOnCollapse = true;
            // The flag is cleared on a later dispatcher turn, so only a caret move made before
            // then can keep the range.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate { keepOnCollapse = false; }));
        }

        public void SelectAll()
        {
            anchor = new Navigation.Cursor2(0);
            textView.Caret().MoveCaretToOffset(new Navigation.Cursor2(textView.Document().GetTextLength()), Editing.CaretMoveKind.Extend);
        }

        public void SelectNone()
        {
            keepOnCollapse = false;
            CollapseTo(textView.Caret().GetCaretPosition());
        }

        public int OffsetStart
        {
            // The first range's start, which in box mode is the start on the top line.
            get { return GetRanges()[0].Offset; }
        }

        public int OffsetEnd
        {
            get
            {
                List<TextRange> ranges = GetRanges();
                // The last range's end, which in box mode is on the bottom line.
                return ranges[ranges.Count - 1].End;
            }
        }

        public int TextLength
        {
            get
            {
                int length = 0;
                foreach (TextRange range in GetRanges())
                {
                    // Sums the ranges, so a zero-width box over several lines still has length 0.
                    length += range.Length;
                }
                return length;
            }
        }

        /// <summary>
        /// The selected ranges (one per line in box mode); none when nothing is selected.
        /// </summary>
        public List<TextRange> GetSelectedText()
        {
            return IsEmpty() ? new List<TextRange>() : GetRanges();
        }

        public string Text
        {
            get
            {
                List<string> lines = new List<string>();
                foreach (TextRange range in GetSelectedText())
                {
                    lines.Add(textView.Document().GetTextInRange(range));
                }
                // Box ranges are joined with Environment.NewLine, one line of text per range; a
                // plain selection has one range and so no separator.
                return string.Join(Environment.NewLine, lines.ToArray());
            }
        }

        internal void CollapseTo(Navigation.Cursor2 position)
        {
            // The range is kept only right after Select, outside box mode, and when the position
            // lands on one of its ends; anything else collapses to the position.
            if (keepOnCollapse && boxRanges == null && (position.Offset() == anchor.Offset() || position.Offset() == active.Offset()))
            {
                if (position.Offset() == anchor.Offset())
                {
                    // Landing on the anchor swaps the ends: after Select(5, 10), a move to 5 makes
                    // the anchor 10 and the active end 5, so the range stays 5 to 10 with the
                    // caret at its start.
                    anchor = active;
                }
                active = position;
            }
            else
            {
                anchor = position;
                active = position;
                boxRanges = null;
            }
            // The flag is used once, so a second collapse resets normally.
            keepOnCollapse = false;
            InvalidateVisual();
        }

        internal void SetRange(Navigation.Cursor2 anchor, Navigation.Cursor2 active)
        {
            this.anchor = anchor;
            this.active = active;
            boxRanges = null;
            keepOnCollapse = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Selects the box between the anchor's x and the point's x (the mouse, or the caret for the keyboard),
        /// over the lines from the anchor's line to the caret's line.
        /// </summary>
        internal void SetBlockRange(Navigation.Cursor2 anchor, Navigation.Cursor2 active, Point point)
        {
            // With any wrapping the box is not built and the call falls back to a plain range; the
            // code below reads only the first TextLine of each line.
            if (textView.OwnerTextBox().TextWrapping != TextWrapping.NoWrap)
            {
                SetRange(anchor, active);
                return;
            }
            TextPositions.OffsetRange anchorLocation = textView.ToTextLocation(anchor);
            TextPositions.OffsetRange activeLocation = textView.ToTextLocation(active);
            double anchorX = GetLineX(anchor, anchorLocation);
            // The point is turned into the anchor line's coordinates by adding its distance from
            // the anchor's x in the view. If the anchor sits at x 40 in its line and at 60 in the
            // view, a point at 100 gives 80.
            double activeX = anchorX + point.X - textView.GetPointFromOffset(anchor).X;
            double left = Math.Min(anchorX, activeX);
            double right = Math.Max(anchorX, activeX);
            List<Document.DocumentLine> lines = textView.Document().GetLines();
            // The lines run from the smaller to the larger line index of the two ends, whichever
            // end is above the other.
            Document.DocumentLine lastLine = lines[Math.Max(anchorLocation.Position.LogicalIndex, activeLocation.Position.LogicalIndex)];
            List<TextRange> ranges = new List<TextRange>();
            // The walk advances with GetNextVisibleLine, so only the lines it returns get a range;
            // it stops past the last line or at null.
            for (Document.DocumentLine line = lines[Math.Min(anchorLocation.Position.LogicalIndex, activeLocation.Position.LogicalIndex)]; line != null && line.GetOffset() <= lastLine.GetOffset(); line = textView.GetNextVisibleLine(line))
            {
                textView.FormatLine(line);
                TextLine textLine = line.GetTextLines()[0];
                CharacterHit startHit = textLine.GetCharacterHitFromDistance(left);
                CharacterHit endHit = textLine.GetCharacterHitFromDistance(right);
                // Hits are clamped to the line's visible length, so a box wider than a short line
                // ends at that line's end and may be empty there.
                int start = Math.Min(startHit.FirstCharacterIndex + startHit.TrailingLength, line.GetVisibleLineLength(0));
                int end = Math.Min(endHit.FirstCharacterIndex + endHit.TrailingLength, line.GetVisibleLineLength(0));
                ranges.Add(TextRange.Build(line.GetOffset() + start, line.GetOffset() + end));
            }
            // The cursors are stored as given, but while boxRanges is set the box ranges decide
            // what is selected.
            this.anchor = anchor;
            this.active = active;
            boxRanges = ranges;
            keepOnCollapse = false;
            InvalidateVisual();
        }

        internal Navigation.Cursor2 GetAnchor()
        {
            return anchor;
        }

        internal bool IsEmpty()
        {
            // Empty means no selected characters, even when a box spans several lines.
            return TextLength == 0;
        }

        internal bool IsBoxSelecting()
        {
            return boxRanges != null;
        }

        /// <summary>
        /// The x of a position on its (unwrapped) line, in the line's own coordinates.
        /// </summary>
        private double GetLineX(Navigation.Cursor2 position, TextPositions.OffsetRange location)
        {
            Document.DocumentLine line = textView.Document().GetLines()[location.Position.LogicalIndex];
            textView.FormatLine(line);
            // The distance for the position's character index within the line, taken from the
            // first TextLine only.
            return line.GetTextLines()[0].GetDistanceFromCharacterHit(new CharacterHit(position.Offset() - line.GetOffset(), 0));
        }

        /// <summary>
        /// The selected ranges in document offsets, kept inside the text; at least one.
        /// </summary>
        private List<TextRange> GetRanges()
        {
            int length = textView.Document().GetTextLength();
            List<TextRange> ranges = new List<TextRange>();
            if (boxRanges != null)
            {
                foreach (TextRange range in boxRanges)
                {
                    // Each stored range is clamped to the current length, because the text may
                    // have shrunk after the selection was made.
                    ranges.Add(TextRange.Build(Math.Min(range.Offset, length), Math.Min(range.End, length)));
                }
            }
            else
            {
                // Ordering the two ends makes a backward selection (active before anchor) read the
                // same as a forward one.
                int start = Math.Min(anchor.Offset(), active.Offset());
                int end = Math.Max(anchor.Offset(), active.Offset());
                ranges.Add(TextRange.Build(Math.Min(start, length), Math.Min(end, length)));
            }
            return ranges;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            bool focused = textView.OwnerTextBox().IsKeyboardFocusWithin;
            Brush fill = textView.TryFindResource(new ComponentResourceKey(typeof(TextBox), focused ? TextBoxElement.SelectionBackground : TextBoxElement.SelectionInactiveBackground)) as Brush;
            Brush border = textView.TryFindResource(new ComponentResourceKey(typeof(TextBox), focused ? TextBoxElement.SelectionBorderBrush : TextBoxElement.SelectionInactiveBorderBrush)) as Brush;
            // The brushes depend on whether keyboard focus is inside the owning TextBox; if
            // neither resource is found, nothing is highlighted.
            if (fill != null || border != null)
            {
                foreach (TextRange range in GetRanges())
                {
                    // Empty ranges, such as box lines shorter than the box's left edge, are not
                    // drawn.
                    if (!range.IsEmpty)
                    {
                        TextBoxCaretAttachedAdorner.DrawRangeHighlight(textView, range, drawingContext, fill, border);
                    }
                }
            }
            base.OnRender(drawingContext);
        }
    }
}
