/*
 * Declares search options as bit flags and a search interface for finding and replacing text,
 * which returns TextRange values or lists of them.
 */
using System.Collections.Generic;

namespace RenteTix
{
    /// <summary>
    /// Each basic option is a single bit, so options combine with bitwise OR.
    /// </summary>
    public enum TextSearchOptions : uint
    {
        None                    = 0x0000,
        MatchCase               = 0x0001,
        MatchWholeWord          = 0x0002,
        UseRegularExpressions   = 0x0004,
        InverseDirection        = 0x0008,
        SearchHiddenText        = 0x0010,
        SearchSelectedTextOnly  = 0x0020,
        RestartSearchAtDocumentEnd = 0x0040,
        DontSelectFoundText     = 0x0080,
        /// <summary>
        /// The composite defaults work out as DefaultMatchCase 0x0011 and DefaultMatchWholeWord
        /// 0x0012, and DefaultMatch joins both to 0x0013.
        /// </summary>
        DefaultMatchCase = MatchCase | SearchHiddenText,
        DefaultMatchWholeWord = MatchWholeWord | SearchHiddenText,
        DefaultMatch = DefaultMatchCase | DefaultMatchWholeWord
    }

    public interface ITextSearch
    {
        TextRange Find(string findWhat, TextSearchOptions searchOptions);

        TextRange FindNext();

        TextRange Replace(string findWhat, string replaceWith, TextSearchOptions searchOptions,
            bool selectNext);

        List<TextRange> ReplaceAll(string findWhat, string replaceWith, TextSearchOptions searchOptions);
        
        List<TextRange> FindAll(string findWhat, TextSearchOptions searchOptions);
    }
}
