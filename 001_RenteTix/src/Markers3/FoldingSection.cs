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

        private ClosingMarker parentMarker;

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
            IsActive = false;
            engine.RemoveFolding(this);
        }

        public void Collapse()
        {
            IsActive = true;
            engine.AddFolding(this);
        }

        internal void Toggle()
        {
            if (IsActive)
            {
                Expand();
            }
            else
            {
                Collapse();
            }
        }

        internal void SetParentMarker(ClosingMarker marker)
        {
            parentMarker = marker;
        }

        internal ClosingMarker ParentMarker()
        {
            return parentMarker;
        }

        /// <summary>
        /// Returns int.MaxValue in case there is no parent marker at all
        /// </summary>
        internal int DistanceToParent()
        {
            if (parentMarker == null)
            {
                return int.MaxValue;
            }

            return parentMarker.GetOffset() - GetOffset();
        }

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

        internal void AddFoldedLine(DocumentLine line)
        {
            if (foldedLines == null)
            {
                foldedLines = new LinkedList<DocumentLine>();
            }

            foldedLines.AddLast(line);
        }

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

        internal void RelinkFoldedLines()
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
