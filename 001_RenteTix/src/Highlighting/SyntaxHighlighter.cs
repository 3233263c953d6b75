/*
 * Declares a highlighter that attaches to a text box and returns text ranges for an offset.
 */
using System.Collections.Generic;
using RenteTix;

namespace Highlighting
{
    interface SyntaxHighlighter
    {
        List<TextRange> GetRanges(int offset);

        void Attach(TextBox textBox);
    }
}
