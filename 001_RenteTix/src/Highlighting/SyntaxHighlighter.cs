using System.Collections.Generic;
using RenteTix;

namespace Highlighting
{
    interface SyntaxHighlighter
    {
        List<TextRange> GetRanges(int lineIndex);

        void Attach(TextBox textBox);
    }
}
