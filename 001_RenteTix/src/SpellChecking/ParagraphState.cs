using System.Collections.Generic;
using System.Windows.Media;

namespace SpellChecking
{
    /// <summary>
    /// The highlighting of one line: its start state and its formatted segments, in order.
    /// </summary>
    internal class ParagraphState
    {
        public readonly Document.DocumentLine Line;

        public readonly Rules.RuleRange StartState;

        public readonly LinkedList<FormattedSegment> Segments = new LinkedList<FormattedSegment>();

        internal ParagraphState(Document.DocumentLine line, Rules.RuleRange startState)
        {
            this.Line = line;
            this.StartState = startState;
        }

        internal void Clear()
        {
            this.Segments.Clear();
        }

        internal void Add(FormattedSegment segment)
        {
            this.Segments.AddLast(segment);
        }

        /// <summary>
        /// The background of the first span open at the line's start that has one, or null.
        /// </summary>
        internal Brush GetBackgroundBrush()
        {
            foreach (RunEntry entry in this.StartState.GetExtents())
            {
                if (entry.Rule != null && entry.Rule.SpanStyle().Background != null)
                {
                    return entry.Rule.SpanStyle().Background;
                }
            }

            return null;
        }
    }
}
