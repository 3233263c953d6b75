/*
 * Represents a foldable region of the document as a linked marker that tracks its collapsed state,
 * its closing marker, the lines hidden under it and a cached display run. Collapse and Expand set
 * the inherited collapsed flag and then register or unregister the section with the folding
 * manager, and Toggle picks one of them from the current state. Folded lines are kept in order so
 * that ReleaseFoldedLines can later detach the marker from each of them.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Document;
using FoldingCore;
using Markers;
using Markers2;

namespace Markers3
{
    class FoldingSection : LinkedMarker
    {
        private string showText;

        private ClosingMarker closingMarker;

        private FormattedRun formattedRun;

        private LinkedList<DocumentLine> foldedLines;

        public FoldingSection(FoldingManager engine, int offset, string showText)
            : base(engine, offset)
        {
            this.showText = showText;
        }

        public FoldingSection(FoldingManager engine, LinkedMarker prevMarker, int offset, string showText)
            : base(engine, prevMarker, offset)
        {
            this.showText = showText;
        }

        public string ShowText()
        {
            return showText;
        }

        public void Expand()
        {
            collapsed = false;
            engine.RemoveFolding(this);
        }

        public void Collapse()
        {
            collapsed = true;
            engine.AddFolding(this);
        }

        internal void Toggle()
        {
            if (collapsed)
            {
                Expand();
            }
            else
            {
                Collapse();
            }
        }

        internal void SetClosingMarker(ClosingMarker marker)
        {
            closingMarker = marker;
        }

        internal ClosingMarker GetClosingMarker()
        {
            return closingMarker;
        }

        /// <summary>
        /// Returns int.MaxValue in case there is no closing marker at all
        /// </summary>
        internal int DistanceToClosingMarker()
        {
            if (closingMarker == null)
            {
                return int.MaxValue;
            }

            // The distance is a plain offset difference, so a section at 10 with its closing
            // marker at 42 gives 32.
            return closingMarker.GetOffset() - GetOffset();
        }

        /// <summary>
        /// Reuses the cached run while its length matches and builds a new one only for a different
        /// length, so changed properties or brushes alone do not replace it.
        /// </summary>
        internal FormattedRun GetCharacters(int length, TextRunProperties prop, FlowDirection flowDirection,
            Brush background, Brush foreground, Brush border)
        {
            if (formattedRun == null || formattedRun.Length != length)
            {
                formattedRun = new FormattedRun(this, length, prop, flowDirection, background,
                    foreground, border);
            }

            return formattedRun;
        }

        /// <summary>
        /// The list is created on first use, so a section that never folds lines holds no list.
        /// </summary>
        internal void AddFoldedLine(DocumentLine line)
        {
            if (foldedLines == null)
            {
                foldedLines = new LinkedList<DocumentLine>();
            }

            foldedLines.AddLast(line);
        }

        /// <summary>
        /// Inserts the replacement right after the old line and then removes the old one, so the
        /// replacement keeps its place in the order; with no list yet, the replacement becomes its
        /// only entry.
        /// </summary>
        internal void ReplaceFoldedLine(DocumentLine line, DocumentLine replacementLine)
        {
            if (foldedLines == null)
            {
                foldedLines = new LinkedList<DocumentLine>();
                foldedLines.AddLast(replacementLine);
            }
            else
            {
                foldedLines.AddAfter(foldedLines.Find(line), replacementLine);
                foldedLines.Remove(line);
            }
        }

        /// <summary>
        /// Does nothing when no line was ever folded. The folding region is cleared on the first
        /// folded line, this marker is removed from every folded line, and the list itself is not
        /// emptied.
        /// </summary>
        internal void ReleaseFoldedLines()
        {
            if (foldedLines == null)
            {
                return;
            }

            LinkedListNode<DocumentLine> node = foldedLines.First;

            node.Value.SetFoldingRegion(null);
            for (; node != null; node = node.Next)
            {
                node.Value.RemoveMarker(this);
            }
        }
    }
}
