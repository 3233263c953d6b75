using System;
using System.Collections.Generic;
using RenteTix;
using TextEditing;

namespace MarkupHighlighting
{
    /// <summary>
    /// Base of the tag highlighters: finds the ranges to mark at the caret, stepping over comments.
    /// </summary>
    internal abstract class MarkupHighlighterBase : Highlighting.SyntaxHighlighter
    {
        private List<TextRange> commentRanges;

        public MarkupHighlighterBase(RenteTix.TextBox textBox)
        {
            TextBox = textBox;
        }

        public RenteTix.TextBox TextBox { get; set; }

        public string CommentStart { get; set; }

        public string CommentEnd { get; set; }

        public string EscapedChar { get; set; }

        protected TextBuffer ViewText()
        {
            return TextBox.GetDocumentLines();
        }

        /// <summary>
        /// Gets the ranges of the text from each CommentStart to its CommentEnd (or the end of the text).
        /// </summary>
        protected virtual List<TextRange> GetCommentRanges()
        {
            List<TextRange> ranges = new List<TextRange>();
            if (TextBox == null || TextBox.GetDocumentLines() == null)
            {
                return ranges;
            }
            int index = 0;
            while (index < ViewText().GetTextLength())
            {
                index = ViewText().FindIndex(CommentStart, index);
                if (index == -1)
                {
                    break;
                }
                int indexEnd = ViewText().FindIndex(CommentEnd, index + CommentStart.Length);
                indexEnd = indexEnd == -1 ? ViewText().GetTextLength() : indexEnd + CommentEnd.Length;
                ranges.Add(TextRange.Build(index, indexEnd));
                index = indexEnd;
            }
            return ranges;
        }

        /// <summary>
        /// Gets the ranges to mark for the caret at the offset.
        /// </summary>
        public abstract List<TextRange> GetTagRanges(int offset);

        public List<TextRange> GetRanges(int offset)
        {
            commentRanges = GetCommentRanges();
            List<TextRange> ranges = GetTagRanges(offset);
            commentRanges = null;
            return ranges;
        }

        public void Attach(RenteTix.TextBox textBox)
        {
            TextBox = textBox;
        }

        /// <summary>
        /// Gets whether the character at i belongs to a CommentStart.
        /// </summary>
        protected bool IsStartCommentChar(int i)
        {
            return IsTokenChar(i, CommentStart);
        }

        /// <summary>
        /// Gets whether the character at i belongs to a CommentEnd.
        /// </summary>
        protected bool IsEndCommentChar(int i)
        {
            return IsTokenChar(i, CommentEnd);
        }

        private bool IsTokenChar(int i, string token)
        {
            for (int start = Math.Max(0, i - token.Length + 1); start <= i; start++)
            {
                if (ViewText().MatchTextAt(start, token, false) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Steps one character forward; landing inside a comment, goes on to the end of the comment.
        /// </summary>
        protected void _forward(ref int i)
        {
            i++;
            foreach (TextRange range in CommentRanges())
            {
                if (i >= range.Offset && i < range.End)
                {
                    i = range.End;
                    return;
                }
            }
        }

        /// <summary>
        /// Steps one character back; landing inside a comment, goes on to the character before the comment.
        /// </summary>
        protected void _backward(ref int i)
        {
            i--;
            foreach (TextRange range in CommentRanges())
            {
                if (i >= range.Offset && i < range.End)
                {
                    i = range.Offset - 1;
                    return;
                }
            }
        }

        private List<TextRange> CommentRanges()
        {
            return commentRanges ?? GetCommentRanges();
        }
    }
}
