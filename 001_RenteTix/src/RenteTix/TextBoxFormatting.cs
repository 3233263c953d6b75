/*
 * Adds and removes formatting spans on the document lines of a TextBox. A document range is split
 * into one span per line it touches, and the text area is reflowed after each change so the new
 * formats show.
 */
using System;
using Document;
using RenteTix.Formatting;

namespace RenteTix
{
    /// <summary>
    /// Applies custom formats to the text runs of a TextBox.
    /// </summary>
    internal class TextBoxFormatting : IFormatting
    {
        private TextBox textBox;

        internal TextBoxFormatting(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public void ApplyFormat(int offset, int lenght, TextRunFormat customFormat)
        {
            int end = offset + lenght;
            for (DocumentLine line = textBox.GetDocumentLines().GetLineAt(offset); line != null && line.GetOffset() < end; line = line.GetNextLine())
            {
                int spanStart = Math.Max(offset, line.GetOffset()) - line.GetOffset();
                // Spans hold positions relative to the line with an inclusive end. For a line at
                // offset 10 ending at 20, offset 12 with length 5 gives end 17, so spanStart is 2
                // and spanEnd is 6, which is five characters. A line that the range only touches
                // at its edge gives spanEnd below spanStart and is skipped.
                int spanEnd = Math.Min(end, line.GetEndOffset()) - line.GetOffset() - 1;
                if (spanEnd >= spanStart)
                {
                    line.AddTextSpan(new TextModifier(spanStart, spanEnd, new TextRunFormat(customFormat)));
                }
            }
            textBox.GetTextArea().ReflowLines();
        }

        public void ClearFormats(int lineIndex)
        {
            textBox.GetDocumentLines().GetLines()[lineIndex].ClearTextSpans();
            textBox.GetTextArea().ReflowLines();
        }

        public void ClearAllFormats()
        {
            foreach (DocumentLine line in textBox.GetDocumentLines().GetLines())
            {
                line.ClearTextSpans();
            }
            textBox.GetTextArea().ReflowLines();
        }
    }
}
