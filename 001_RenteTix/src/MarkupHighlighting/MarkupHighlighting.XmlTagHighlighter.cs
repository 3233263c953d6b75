/*
 * Finds the text ranges to highlight for XML markup shown in a RenteTix.TextBox. It supplies
 * comment-like spans (the base comments plus CDATA sections) and, for the tag delimiter, comment
 * marker or attribute quote at or just before an offset, that piece together with its partner.
 * GetTagRanges first moves the offset so the character before it is the '<', '>' or '"' of
 * interest and skips positions on comment characters. It then scans ViewText() forward or backward
 * with index arithmetic and the base _forward and _backward helpers. An empty list means no
 * counterpart was matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenteTix;

namespace MarkupHighlighting
{
    /// <summary>
    /// Adds XML delimiters and tag matching on top of MarkupHighlighterBase; every scan calls
    /// ViewText() at each step rather than keeping a copy of the text.
    /// </summary>
    internal class XmlTagHighlighter : MarkupHighlighterBase
    {
        /// <summary>
        /// Opening delimiter of a CDATA section; GetCommentRanges treats everything from here
        /// through BlockEnd as a comment-like span.
        /// </summary>
        private static readonly string BlockStart = "<![CDATA[";

        /// <summary>
        /// Closing delimiter of a CDATA section; its length is added to the found index so the
        /// range includes it.
        /// </summary>
        private static readonly string BlockEnd = "]]>";
        /// <summary>
        /// Configures the base highlighter with the XML comment markers and the double quote as the
        /// escaped character.
        /// </summary>
        public XmlTagHighlighter(RenteTix.TextBox textBox)
            : base(textBox)
        {
            this.CommentStart = "<!--";
            this.CommentEnd = "-->";
            this.EscapedChar = "\"";
        }

        /// <summary>
        /// True unless the base class's IsStartCommentChar or IsEndCommentChar reports the offset,
        /// so GetTagRanges drops carets that sit on comment characters.
        /// </summary>
        private bool _isNotCommentChar(int index)
        {
            if (IsStartCommentChar(index))
            {
                return false;
            }
            if (IsEndCommentChar(index))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Characters accepted in element names here are letters, digits, '_', ':', '-' and the
        /// combining diacritical marks U+0300 to U+036F; anything else, including '.', whitespace,
        /// '/' and '&gt;', ends a name scan.
        /// </summary>
        private static bool _isValidElementChar(char ch)
        {
            if ((char.IsLetterOrDigit(ch)) || ch == '_' || ch == ':' || ch == '-' || (ch >= '\u0300' && ch <= '\u036F'))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Adds every CDATA section to the base comment ranges so its content is highlighted like a
        /// comment. Each search resumes after the previous section's end, so sections never
        /// overlap. Example: for a&lt;![CDATA[x]]&gt;b (length 15) the start is found at 1, ]]&gt;
        /// at 11, and the end becomes min(15, 11 + 3) = 14, just past ]]&gt;.
        /// </summary>
        protected override List<TextRange> GetCommentRanges()
        {
            List<TextRange> ranges = base.GetCommentRanges();
            // Missing or empty document: only the base ranges are returned.
            if (TextBox == null || TextBox.GetDocumentLines() == null || TextBox.GetDocumentLines().GetTextLength() == 0)
            {
                return ranges;
            }
            int index = 0;
            int indexEnd = 0;
            while (index < ViewText().GetTextLength())
            {
                index = ViewText().FindIndex(BlockStart, index);
                if (index == -1)
                {
                    break;
                }
                indexEnd = ViewText().FindIndex(BlockEnd, index + BlockStart.Length);
                // No closing ]]>: the section runs to the end of the text.
                if (indexEnd == -1)
                {
                    indexEnd = ViewText().GetTextLength();
                }
                // Adds the three ]]> characters; Math.Min clips this back to the text length for
                // an unterminated section.
                indexEnd = Math.Min(ViewText().GetTextLength(), indexEnd + BlockEnd.Length);
                ranges.Add(TextRange.Build(index, indexEnd));
                // indexEnd is always at least nine past index, so the loop always advances and
                // cannot find the same start twice.
                index = indexEnd;
            }
            return ranges;
        }

        /// <summary>
        /// Returns the ranges for the element at offset and its partner: an opening tag with its
        /// closing tag, a self-closing tag, a &lt;!-- and --&gt; pair, or a pair of attribute
        /// quotes. The caret may sit on the delimiter or just after it. The list is empty when the
        /// character before the adjusted offset is not '&lt;', '&gt;' or '"', when the position is
        /// a comment character, or when no partner is found.
        /// </summary>
        public override List<TextRange> GetTagRanges(int offset)
        {
            List<TextRange> ranges = new List<TextRange>();
            // '\0' stands for a position past the end, so an offset equal to the text length
            // matches no case and stays unchanged.
            char charAtOffset = '\0';
            if (offset < ViewText().GetTextLength())
            {
                charAtOffset = ViewText().GetCharAt(offset);
            }
            char charBeforeOffset;
            int a, aEnd, bStart, cStart, cEnd;
            // A caret on '<', '>' or '"' moves one right so the delimiter becomes the character
            // before offset. On '/' it moves past a following '/>' so it acts like a caret after
            // that '>'; otherwise it returns to the slash, and a '</' is then seen as '<' followed
            // by '/'.
            switch (charAtOffset)
            {
                case '<':
                case '>':
                case '\"':
                    offset++;
                    break;
                // A caret on '=' keeps its offset, so the character before the '=' decides the
                // case below.
                case '=':
                    break;
                case '/':
                    offset++;
                    if (offset < ViewText().GetTextLength() && ViewText().GetCharAt(offset) == '>')
                    {
                        offset++;
                    }
                    else
                    {
                        offset--;
                    }
                    break;
            }
            // Both neighbours are re-read after the adjustment; offset may now equal the text
            // length, which leaves charAtOffset as '\0'.
            charAtOffset = '\0';
            if (offset < ViewText().GetTextLength())
            {
                charAtOffset = ViewText().GetCharAt(offset);
            }
            charBeforeOffset = '\0';
            if (1 <= offset && offset <= ViewText().GetTextLength())
            {
                charBeforeOffset = ViewText().GetCharAt(offset - 1);
            }
            // Gate: after '<' continue only for '<!' or a non-comment position, after '>' only for
            // a non-comment position, after '"' always; any other character returns the empty
            // list.
            switch (charBeforeOffset)
            {
                case '<':
                    if (!(charAtOffset == '!' || _isNotCommentChar(offset)))
                    {
                        return ranges;
                    }
                    break;
                case '>':
                    if (!_isNotCommentChar(offset))
                    {
                        return ranges;
                    }
                    break;
                case '\"':
                    break;
                default:
                    return ranges;
            }
            switch (charBeforeOffset)
            {
                case '<':
                    // '</name': the caret is on a closing tag, so the matching opening tag is
                    // searched backward.
                    if (offset < ViewText().GetTextLength() && ViewText().GetCharAt(offset) == '/')
                    {
                        a = offset + 1;
                        // Skips the name; a is left on the first non-name character.
                        for (; a < ViewText().GetTextLength() && _isValidElementChar(ViewText().GetCharAt(a)); a++)
                        {
                        }
                        // A name that runs to the end of the text has no terminating '>' and is
                        // not matched.
                        if (a != ViewText().GetTextLength())
                        {
                            // bStart is the name length. Example: for '</ab>' with '<' at 10,
                            // offset is 11 and a stops at 14, so bStart = 14 - 11 - 1 = 2.
                            bStart = a - offset - 1;
                            string tagName = string.Empty;
                            if (bStart > 0)
                            {
                                tagName = ViewText().GetSubstring(offset + 1, bStart);
                            }
                            if (!string.IsNullOrEmpty(tagName))
                            {
                                // cStart is the '<' of the closing tag and cLength covers '</',
                                // the name and '>', so '</ab>' at 10 gives the range (10, 5). The
                                // backward scan then starts two characters before that '<'.
                                a = offset - 1;
                                aEnd = -1;
                                int aLength = 0;
                                cStart = a;
                                int cLength = bStart + 3;
                                cEnd = -1;
                                int cEndLength = 0;
                                a = a - 2;
                                int lc = 0;
                                char currChar;
                                // Walks backward to the nearest '<' whose following text matches
                                // the name, MatchTextAt returning 0 for a match; lc changes on
                                // each '>' and '<' passed.
                                while (a >= 0)
                                {
                                    currChar = ViewText().GetCharAt(a);
                                    if (currChar == '>')
                                    {
                                        lc++;
                                    }
                                    else if (currChar == '<')
                                    {
                                        if (a < ViewText().GetTextLength() - bStart + 1 && ViewText().MatchTextAt(a + 1, tagName, false) == 0)
                                        {
                                            // aEnd is the '<' of the opening tag; a jumps to the
                                            // character just after its name.
                                            aEnd = a;
                                            a = a + bStart + 1;
                                            // '<name>' with nothing after the name: one range of
                                            // bStart + 2 covers '<', the name and '>', 4
                                            // characters for '<ab>'.
                                            if (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) == '>')
                                            {
                                                aLength = bStart + 2;
                                            }
                                            else
                                            {
                                                // Attributes follow the name: the '>' that ends the
                                                // start tag gets its own one-character range, and
                                                // the first range covers only '<' and the name.
                                                while (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) != '>')
                                                {
                                                    _forward(ref a);
                                                }

                                                // With no '>' before the end, only the '<name' part
                                                // is highlighted.
                                                if (a < ViewText().GetTextLength())
                                                {
                                                    cEnd = a;
                                                    cEndLength = 1;
                                                }

                                                aLength = bStart + 1;
                                            }

                                            // The scan runs backward, so the nearest matching
                                            // opening tag wins.
                                            break;
                                        }
                                        lc--;
                                    }
                                    else if (currChar == '<')
                                    {
                                        lc--;
                                    }
                                    _backward(ref a);
                                }
                                // No opening tag found: break leaves the switch and the empty list
                                // is returned.
                                if (aEnd == -1 || cStart == -1 || aLength <= 0 || cLength <= 0)
                                {
                                    break;
                                }

                                // Ranges are added in this order: the opening tag, then its
                                // separate '>' when there is one, then the closing tag.
                                ranges.Add(new TextRange(aEnd, aLength));
                                if (cEnd != -1 && cEndLength > 0)
                                {
                                    ranges.Add(new TextRange(cEnd, cEndLength));
                                }
                                ranges.Add(new TextRange(cStart, cLength));
                            }
                        }
                    }
                    else if (offset + 3 < ViewText().GetTextLength() && ViewText().MatchTextAt(offset - 1, "<!--", false) == 0)
                    {
                        // '<!--' starts at offset - 1 and at least one character follows it: the
                        // four opening characters and a three-character range ending where
                        // _forward leaves index are highlighted.
                        int index = offset;
                        _forward(ref index);
                        ranges.Add(new TextRange(offset - 1, 4));
                        ranges.Add(new TextRange(index - 3, 3));
                    }
                    else
                    {
                        // Opening tag '<name': scans the name, then searches forward for the end
                        // of the start tag and for the matching closing tag.
                        a = offset;
                        for (; a < ViewText().GetTextLength() && _isValidElementChar(ViewText().GetCharAt(a)); a++)
                        {
                        }
                        bStart = a - offset;
                        string tagName = string.Empty;
                        if (bStart > 0)
                        {
                            tagName = ViewText().GetSubstring(offset, bStart);
                        }
                        cStart = -1;
                        int cLength = 0;
                        cEnd = -1;
                        int cEndLength = 0;
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            int lc = 0;
                            // Forward scan from just after the name. Quoted text is skipped, so
                            // '<' or '>' inside attribute values is ignored. The first '>' ends
                            // the start tag, and '/>' before any '>' marks a self-closing tag and
                            // stops the scan. lc rises on each later '<' and falls on each later
                            // '>', so '</name>' is accepted only at lc 0, when every '<' seen
                            // since the start tag has been followed by a '>'.
                            while (a < ViewText().GetTextLength())
                            {
                                char currChar = ViewText().GetCharAt(a);
                                if (currChar == '\"')
                                {
                                    // Steps to the closing quote; the _forward at the end of the
                                    // loop then moves past it.
                                    _forward(ref a);
                                    while (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) != '\"')
                                    {
                                        _forward(ref a);
                                    }
                                }
                                else if (currChar == '>' && cStart == -1)
                                {
                                    cStart = a;
                                    cLength = 1;
                                }
                                else if (currChar == '>')
                                {
                                    lc--;
                                }
                                else
                                {
                                    if (currChar == '/' && cStart == -1 && a < ViewText().GetTextLength() - 1 && ViewText().GetCharAt(a + 1) == '>')
                                    {
                                        cStart = a;
                                        cLength = 2;
                                        break;
                                    }
                                    else
                                    {
                                        if (currChar == '<')
                                        {
                                            // cEndLength covers '</', the name and '>', which is 5
                                            // for 'ab'.
                                            if (lc == 0 && a < ViewText().GetTextLength() - 1 && ViewText().GetCharAt(a + 1) == '/' && ViewText().MatchTextAt(a + 2, tagName + ">", false) == 0)
                                            {
                                                cEnd = a;
                                                cEndLength = tagName.Length + 3;
                                                break;
                                            }
                                            lc++;
                                        }
                                    }
                                }
                                _forward(ref a);
                            }
                            // Needs the end of the start tag and either a self-closing '/>'
                            // (cLength 2) or a found closing tag; a start tag without a closing
                            // tag adds nothing.
                            if (cStart > -1 && cLength > 0)
                            {
                                if (cLength > 1 || (cEnd > -1 && cEndLength > 0))
                                {
                                    // When '>' or '/>' directly follows the name, one range covers
                                    // the whole start tag: for '<br/>' at 0, offset is 1, bStart 2
                                    // and cStart 3, giving (0, 2 + 1 + 2 = 5). Otherwise '<name'
                                    // and the terminator are separate ranges.
                                    if (offset + bStart == cStart)
                                    {
                                        ranges.Add(new TextRange(offset - 1, bStart + 1 + cLength));
                                    }
                                    else
                                    {
                                        ranges.Add(new TextRange(offset - 1, bStart + 1));
                                        ranges.Add(new TextRange(cStart, cLength));
                                    }
                                    if (cEnd > -1 && cEndLength > 0)
                                    {
                                        ranges.Add(new TextRange(cEnd, cEndLength));
                                    }
                                }
                            }
                        }
                    }

                    break;
                case '>':
                    // '-->' ends just before offset: it is highlighted together with a
                    // four-character range starting one past where _backward leaves index.
                    if (offset >= 3 && ViewText().MatchTextAt(offset - 3, "-->", false) == 0)
                    {
                        int index = offset - 3;
                        _backward(ref index);
                        ranges.Add(new TextRange(index + 1, 4));
                        ranges.Add(new TextRange(offset - 3, 3));
                        break;
                    }
                    // Scans backward over name characters from the one before '>'; a ends on the
                    // first non-name character, or at -1.
                    a = offset - 2;
                    for (; a >= 0 && _isValidElementChar(ViewText().GetCharAt(a)); a--)
                    {
                    }

                    // At least one name character lies before '>' (offset - a > 2) and the
                    // character before the name is not '<'; a plain '<name>' is left to the
                    // opening-tag search further down. Example: for '</ab>' with '<' at 0, offset
                    // is 5, a stops on '/' at 1, and 5 - 1 = 4 > 2.
                    bool mayBeClosingTag = (a >= 0 && offset - a > 2 && ViewText().GetCharAt(a) != '<');
                    if (mayBeClosingTag) 
                    {
                        bStart = offset - 2 - a;
                        string tagName = string.Empty;
                        if (bStart > 0)
                        {
                            tagName = ViewText().GetSubstring(a + 1, bStart);
                        }
                        // Only '</name>' goes on; any other name directly before '>', such as the
                        // last attribute name in '<x y>', returns no ranges.
                        bool isClosingTag = (ViewText().GetCharAt(a) == '/' && a > 0 && ViewText().GetCharAt(a - 1) == '<');
                        if (string.IsNullOrEmpty(tagName) || !isClosingTag)
                        {
                            break;
                        }
                        aEnd = -1;
                        int aLength = 0;
                        // cStart is the '<' of '</' and cLength covers '</', the name and '>'; the
                        // backward scan starts just before that '<'.
                        cStart = a - 1;
                        int cLength = bStart + 3;
                        cEnd = -1;
                        int cEndLength = 0;
                        a = a - 2;
                        int lc = 0;
                        char currChar;
                        while (a >= 0)
                        {
                            currChar = ViewText().GetCharAt(a);
                            if (currChar == '>')
                            {
                                lc++;
                            }
                            else if (currChar == '<')
                            {
                                // Besides matching the name, the character after it must be a
                                // space or '>', so '<abc>' is not taken as the opening tag of
                                // '</ab>'.
                                if (a < ViewText().GetTextLength() - bStart + 1 && ViewText().MatchTextAt(a + 1, tagName, false) == 0 && a + bStart + 1 < ViewText().GetTextLength())
                                {
                                    if (ViewText().GetCharAt(a + bStart + 1) == ' ' || ViewText().GetCharAt(a + bStart + 1) == '>')
                                    {
                                        aEnd = a;
                                        a = a + bStart + 1;
                                        if (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) == '>')
                                        {
                                            aLength = bStart + 2;
                                        }
                                        else
                                        {
                                            while (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) != '>')
                                            {
                                                _forward(ref a);
                                            }

                                            if (a < ViewText().GetTextLength())
                                            {
                                                cEnd = a;
                                                cEndLength = 1;
                                            }

                                            aLength = bStart + 1;
                                        }

                                        break;
                                    }
                                }
                                lc--;
                            }
                            else if (currChar == '<')
                            {
                                lc--;
                            }
                            _backward(ref a);
                        }
                        if (aEnd == -1 || cStart == -1 || aLength <= 0 || cLength <= 0)
                        {
                            break;
                        }

                        ranges.Add(new TextRange(aEnd, aLength));
                        if (cEnd != -1 && cEndLength > 0)
                        {
                            ranges.Add(new TextRange(cEnd, cEndLength));
                        }
                        ranges.Add(new TextRange(cStart, cLength));
                        break;
                    }

                    // No closing tag at the caret: walks back to the '<' that opens the tag ending
                    // here, then reruns the opening-tag search from the name after it.
                    while (a >= 0 && ViewText().GetCharAt(a) != '<')
                    {
                        _backward(ref a);
                    }
                    // No '<' before the caret: nothing to match.
                    if (a >= 0)
                    {
                        // offset becomes the position after the '<' so that, as in the '<' case,
                        // the ranges below start at offset - 1.
                        _forward(ref a);
                        offset = a;
                        for (; a < ViewText().GetTextLength() && _isValidElementChar(ViewText().GetCharAt(a)); a++) ;
                        bStart = a - offset;
                        string tagName = string.Empty;
                        if (bStart > 0)
                        {
                            tagName = ViewText().GetSubstring(offset, bStart);
                        }
                        cStart = -1;
                        int cLength = 0;
                        cEnd = -1;
                        int cEndLength = 0;
                        if (!string.IsNullOrEmpty(tagName))
                        {
                            int lc = 0;
                            // Same forward scan as in the '<' case: quotes are skipped, the first
                            // '>' or '/>' ends the start tag, and '</name>' found at lc 0 is the
                            // closing tag.
                            while (a < ViewText().GetTextLength())
                            {
                                char currChar = ViewText().GetCharAt(a);
                                if (currChar == '\"')
                                {
                                    _forward(ref a);
                                    while (a < ViewText().GetTextLength() && ViewText().GetCharAt(a) != '\"')
                                    {
                                        _forward(ref a);
                                    }
                                }
                                else if (currChar == '>' && cStart == -1)
                                {
                                    cStart = a;
                                    cLength = 1;
                                }
                                else if (currChar == '>')
                                {
                                    lc--;
                                }
                                else
                                {
                                    if (currChar == '/' && cStart == -1 && a < ViewText().GetTextLength() - 1 && ViewText().GetCharAt(a + 1) == '>')
                                    {
                                        cStart = a;
                                        cLength = 2;
                                        break;
                                    }
                                    else
                                    {
                                        if (currChar == '<')
                                        {
                                            if (lc == 0 && a < ViewText().GetTextLength() - 1 && ViewText().GetCharAt(a + 1) == '/' && ViewText().MatchTextAt(a + 2, tagName + ">", false) == 0)
                                            {
                                                cEnd = a;
                                                cEndLength = tagName.Length + 3;
                                                break;
                                            }
                                            lc++;
                                        }
                                    }
                                }
                                _forward(ref a);
                            }
                            // As before, a start tag is highlighted only when it is self-closing
                            // or its closing tag was found.
                            if (cStart > -1 && cLength > 0)
                            {
                                if (cLength > 1 || (cEnd > -1 && cEndLength > 0))
                                {
                                    if (offset + bStart == cStart)
                                    {
                                        ranges.Add(new TextRange(offset - 1, bStart + 1 + cLength));
                                    }
                                    else
                                    {
                                        ranges.Add(new TextRange(offset - 1, bStart + 1));
                                        ranges.Add(new TextRange(cStart, cLength));
                                    }
                                    if (cEnd > -1 && cEndLength > 0)
                                    {
                                        ranges.Add(new TextRange(cEnd, cEndLength));
                                    }
                                }
                            }
                        }
                    }

                    break;
                case '\"':
                    // Caret after a quote: walks back counting quotes to the '<' of the enclosing
                    // tag. Meeting a '>' first, or reaching the start of the text, leaves
                    // newOffsetFrom at -1, so only quotes inside a tag are paired.
                    int newOffsetFrom = offset - 1;
                    int quoteCount = 0;
                    for (; newOffsetFrom >= 0; newOffsetFrom--)
                    {
                        char currChar = ViewText().GetCharAt(newOffsetFrom);
                        if (currChar == '\"')
                        {
                            // The count includes the quote at offset - 1 itself, so it is at least
                            // one.
                            quoteCount++;
                        }
                        if (currChar == '<')
                        {
                            break;
                        }
                        else
                        {
                            if (currChar == '>')
                            {
                                newOffsetFrom = -1;
                                break;
                            }
                        }
                    }
                    if (newOffsetFrom != -1)
                    {
                        bool isStarted = false;
                        int remainder;
                        // An odd count means this quote opens a value. An even count means it
                        // closes one, and the tag then holds an earlier quote with no '<' or '>'
                        // in between, which the backward search below finds.
                        Math.DivRem(quoteCount, 2, out remainder);
                        if (remainder == 1)
                        {
                            isStarted = true;
                        }
                        if (isStarted)
                        {
                            // Searches forward from offset for the closing quote, giving up at '<'
                            // or '>'. newOffsetTo starts at offset, so no match, or a quote right
                            // at offset as in an empty value "", adds nothing. Example: for '<a
                            // b="x">' with the caret on the first quote at 5, offset is 6, the
                            // count is 1 and the closing quote is at 7, giving (5, 1) and (7, 1).
                            newOffsetFrom = offset;
                            int newOffsetTo = newOffsetFrom;
                            for (; newOffsetFrom < ViewText().GetTextLength(); newOffsetFrom++)
                            {
                                char ch = ViewText().GetCharAt(newOffsetFrom);
                                if (ch == '\"')
                                {
                                    newOffsetTo = newOffsetFrom;
                                    break;
                                }
                                else
                                {
                                    if (ch == '<' ||
                                       ch == '>')
                                    {
                                        break;
                                    }
                                }
                            }
                            if (newOffsetTo > offset)
                            {
                                ranges.Add(new TextRange(offset - 1, 1));
                                ranges.Add(new TextRange(newOffsetTo, 1));
                            }
                        }
                        else
                        {
                            // Searches backward from the character before this quote for the
                            // opening quote, stopping at '<' or '>'; the pair is added opening
                            // quote first.
                            newOffsetFrom = offset - 2;
                            int newOffsetTo = newOffsetFrom;
                            for (; newOffsetFrom > 0; newOffsetFrom--)
                            {
                                char ch = ViewText().GetCharAt(newOffsetFrom);
                                if (ch == '\"')
                                {
                                    newOffsetTo = newOffsetFrom;
                                    break;
                                }
                                else
                                {
                                    if (ch == '<' ||
                                       ch == '>')
                                    {
                                        break;
                                    }
                                }
                            }
                            if (newOffsetTo < offset)
                            {
                                ranges.Add(new TextRange(newOffsetTo, 1));
                                ranges.Add(new TextRange(offset - 1, 1));
                            }
                        }
                    }
                    break;
            }
            return ranges;
        }

    }
}
