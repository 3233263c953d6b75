/*
 * Finds and replaces text in a TextBox on top of its text buffer. Every public call stores the
 * pattern and options so that FindNext can repeat the last search. It then works out a range
 * through GetSearchRange and scans it with FindInRange or FindAllInRange, which filter raw matches
 * through IsAccepted. Plain text uses the buffer's string searches; with UseRegularExpressions, a
 * Regex built for each call uses its regex members. The scope, the last match and the caret after
 * that match are kept between calls, so repeated searches continue rather than restart.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using FoldingCore;
using Markers3;
using TextEditing;

namespace RenteTix
{
    /// <summary>
    /// Finds and replaces text in a TextBox, on the search members of its text buffer.
    /// </summary>
    internal class TextSearch : ITextSearch
    {
        private TextBox textBox;

        /// <summary>
        /// Null until the first search; FindNext returns Empty while it is null.
        /// </summary>
        private string findText;

        private TextSearchOptions findOptions;

        /// <summary>
        /// The selection searched under SearchSelectedTextOnly, and null otherwise; its length
        /// follows replacements made inside it.
        /// </summary>
        private TextRange scope;

        /// <summary>
        /// The last match or replacement, used to continue after it and to tell whether the
        /// selection is still that match.
        /// </summary>
        private TextRange lastFound;

        /// <summary>
        /// The caret index right after lastFound was set; if the caret has moved away by FindNext,
        /// the search starts from the caret instead.
        /// </summary>
        private int lastCaret;

        public TextSearch(TextBox textBox)
        {
            this.textBox = textBox;
        }

        public TextRange Find(string findWhat, TextSearchOptions searchOptions)
        {
            this.findText = findWhat;
            this.findOptions = searchOptions;
            return this.FindFromCaret(findWhat, searchOptions, false);
        }

        public TextRange FindNext()
        {
            if (this.findText == null)
            {
                return TextRange.Empty;
            }

            return this.FindFromCaret(this.findText, this.findOptions, true);
        }

        public TextRange Replace(string findWhat, string replaceWith, TextSearchOptions searchOptions, bool selectNext)
        {
            this.findText = findWhat;
            this.findOptions = searchOptions;
            TextBuffer buffer = this.textBox.GetDocumentLines();
            ISelection selection = this.textBox.Selection;
            // Only a new scope writes position; Replace uses the range, not the position.
            int position = 0;
            TextRange range = this.GetSearchRange(searchOptions, false, ref position);
            TextRange selected = TextRange.Build(selection.OffsetStart, selection.OffsetEnd);
            bool replaced = false;
            // Only a selection that lies inside the search range and is itself exactly one
            // accepted match gets replaced; otherwise the call just finds.
            if (selected.Length > 0 && selected.Offset >= range.Offset && selected.End <= range.End)
            {
                TextRange match = this.FindInRange(findWhat, searchOptions, selected, false);
                if (match.Offset == selected.Offset && match.Length == selected.Length)
                {
                    int length = buffer.GetTextLength();
                    // The replacement is worked out before the edit, while the matched text is
                    // still in the buffer.
                    this.textBox.Document.ReplaceText(selected.Offset, selected.Length, GetReplacement(buffer, CreateRegex(findWhat, searchOptions), match, replaceWith));
                    // The inserted length comes from the change in buffer length: replacing 4
                    // characters in a way that grows the text by 2 gives 4 + 2 = 6.
                    int inserted = selected.Length + buffer.GetTextLength() - length;
                    if (this.scope != null)
                    {
                        // The scope grows or shrinks by the same amount, here 2, so it still
                        // covers the text it covered before.
                        this.scope.ExtendLength(inserted - selected.Length);
                    }

                    this.textBox.Caret.MoveTo(selected.Offset + inserted);
                    // Recording the replacement as the last match makes the following search, run
                    // with next set, start after it rather than inside it.
                    this.lastFound = new TextRange(selected.Offset, inserted);
                    this.lastCaret = this.textBox.Caret.Index;
                    replaced = true;
                }
            }

            if (!selectNext)
            {
                // Without selectNext, the next match is still found and returned but left
                // unselected.
                searchOptions |= TextSearchOptions.DontSelectFoundText;
            }

            return this.FindFromCaret(findWhat, searchOptions, replaced);
        }

        public List<TextRange> ReplaceAll(string findWhat, string replaceWith, TextSearchOptions searchOptions)
        {
            this.findText = findWhat;
            this.findOptions = searchOptions;
            TextBuffer buffer = this.textBox.GetDocumentLines();
            int position = 0;
            // All matches are collected on the unchanged text before any edit is made.
            List<TextRange> matches = this.FindAllInRange(findWhat, searchOptions, this.GetSearchRange(searchOptions, false, ref position));
            List<TextRange> replaced = new List<TextRange>();
            if (matches.Count == 0)
            {
                return replaced;
            }

            Regex regex = CreateRegex(findWhat, searchOptions);
            // shift is the running difference between new and old lengths and moves every later
            // match: matches at 10 and 30 of length 3, each replaced by 5 characters, are edited
            // at 10 and then at 32.
            int shift = 0;
            // All edits form one undo block, which finally closes even if an edit throws.
            this.textBox.UndoManager.BeginUndoBlock();
            try
            {
                foreach (TextRange match in matches)
                {
                    TextRange target = new TextRange(match.Offset + shift, match.Length);
                    int length = buffer.GetTextLength();
                    this.textBox.Document.ReplaceText(target.Offset, target.Length, GetReplacement(buffer, regex, target, replaceWith));
                    // As in Replace, the inserted length is measured from the buffer, so the
                    // recorded range covers what actually went in.
                    int inserted = target.Length + buffer.GetTextLength() - length;
                    replaced.Add(new TextRange(target.Offset, inserted));
                    shift += inserted - target.Length;
                }
            }
            finally
            {
                this.textBox.UndoManager.EndUndoBlock();
            }

            if (this.scope != null)
            {
                // The scope is adjusted once by the total shift after all edits.
                this.scope.ExtendLength(shift);
            }

            return replaced;
        }

        public List<TextRange> FindAll(string findWhat, TextSearchOptions searchOptions)
        {
            this.findText = findWhat;
            this.findOptions = searchOptions;
            int position = 0;
            return this.FindAllInRange(findWhat, searchOptions, this.GetSearchRange(searchOptions, false, ref position));
        }

        /// <summary>
        /// Finds from the caret (after the selection forward, before it backward; after the last match
        /// when next and the caret has not moved), wrapping once if asked, and shows the match.
        /// </summary>
        private TextRange FindFromCaret(string findWhat, TextSearchOptions options, bool next)
        {
            bool backward = (options & TextSearchOptions.InverseDirection) != 0;
            ISelection selection = this.textBox.Selection;
            int position = this.textBox.Caret.Index;
            // FindNext continues from the last match only while the caret is still where that
            // search left it: backward from the match start, forward from its end.
            if (next && this.lastFound != null && position == this.lastCaret)
            {
                position = backward ? this.lastFound.Offset : this.lastFound.End;
            }
            else if (selection.TextLength > 0)
            {
                // Otherwise the search starts past the selection, so a selected match is not found
                // again.
                position = backward ? selection.OffsetStart : selection.OffsetEnd;
            }

            TextRange range = this.GetSearchRange(options, next, ref position);
            // The start is clamped into the range, so a caret outside a selection scope starts at
            // the nearer edge.
            position = Math.Min(Math.Max(position, range.Offset), range.End);
            // Backward searches the part before the start, and forward searches the part after it.
            TextRange found = backward
                ? this.FindInRange(findWhat, options, TextRange.Build(range.Offset, position), true)
                : this.FindInRange(findWhat, options, TextRange.Build(position, range.End), false);
            if (found.Offset < 0 && (options & TextSearchOptions.RestartSearchAtDocumentEnd) != 0)
            {
                // The wrap searches the whole range once, in the same direction.
                found = this.FindInRange(findWhat, options, range, backward);
            }

            if (found.Offset < 0)
            {
                return TextRange.Empty;
            }

            if ((options & TextSearchOptions.SearchHiddenText) != 0)
            {
                // A match in hidden text is revealed before it is selected and scrolled into view.
                this.ExpandFoldings(found);
            }

            if ((options & TextSearchOptions.DontSelectFoundText) == 0)
            {
                this.textBox.Selection.Select(found.Offset, found.End);
                this.textBox.Caret.MoveTo(found.End);
                this.textBox.TextArea.MakeVisible(found);
            }

            this.lastFound = found;
            // lastCaret is read after the caret move, so a find that does not select records the
            // caret where it already was.
            this.lastCaret = this.textBox.Caret.Index;
            return found;
        }

        /// <summary>
        /// The range to search: the document, or with SearchSelectedTextOnly the selection the search
        /// started in (kept while the selection is the last match); a new scope starts at its edge.
        /// </summary>
        private TextRange GetSearchRange(TextSearchOptions options, bool next, ref int position)
        {
            int length = this.textBox.GetDocumentLines().GetTextLength();
            if ((options & TextSearchOptions.SearchSelectedTextOnly) == 0)
            {
                this.scope = null;
                return new TextRange(0, length);
            }

            ISelection selection = this.textBox.Selection;
            // The scope carries over for FindNext, or when the selection is still exactly the last
            // match; any other selection starts a new scope.
            bool continues = next || (this.lastFound != null && selection.OffsetStart == this.lastFound.Offset && selection.OffsetEnd == this.lastFound.End);
            if (this.scope == null || !continues)
            {
                this.scope = TextRange.Build(selection.OffsetStart, selection.OffsetEnd);
                // A new scope starts at its near edge for the direction: the start when searching
                // forward, the end when searching backward.
                position = (options & TextSearchOptions.InverseDirection) != 0 ? this.scope.End : this.scope.Offset;
            }

            // The scope is clamped to the current text length before use.
            return TextRange.Build(Math.Min(this.scope.Offset, length), Math.Min(this.scope.End, length));
        }

        /// <summary>
        /// The first (or last, backward) match inside a range that the options accept; Empty if none.
        /// </summary>
        private TextRange FindInRange(string findWhat, TextSearchOptions options, TextRange range, bool backward)
        {
            if (string.IsNullOrEmpty(findWhat))
            {
                return TextRange.Empty;
            }

            TextBuffer buffer = this.textBox.GetDocumentLines();
            // Plain searches ignore case unless MatchCase is set, and CreateRegex applies the same
            // rule to the regex.
            bool ignoreCase = (options & TextSearchOptions.MatchCase) == 0;
            Regex regex = CreateRegex(findWhat, options);
            int start = range.Offset;
            int end = range.End;
            // Rejected matches are skipped by narrowing the span and searching again; the loop
            // ends when the span is empty or the buffer finds nothing.
            while (start < end)
            {
                TextRange span = TextRange.Build(start, end);
                TextRange found;
                if (regex != null)
                {
                    found = backward ? buffer.LastMatchRegex(regex, span) : buffer.MatchRegex(regex, span);
                }
                else
                {
                    int offset = backward ? buffer.SearchBackward(findWhat, span, ignoreCase) : buffer.SearchForward(findWhat, span, ignoreCase);
                    found = offset < 0 ? TextRange.Empty : new TextRange(offset, findWhat.Length);
                }

                if (found.Offset < 0)
                {
                    break;
                }

                if (this.IsAccepted(found, options))
                {
                    return found;
                }

                if (backward)
                {
                    // Backward, the end moves to one before the rejected match's end; forward, the
                    // start moves one past its start. Matches that overlap a rejected one can
                    // therefore still be found.
                    end = found.End - 1;
                }
                else
                {
                    start = found.Offset + 1;
                }
            }

            return TextRange.Empty;
        }

        /// <summary>
        /// Every match inside a range that the options accept, in document order.
        /// </summary>
        private List<TextRange> FindAllInRange(string findWhat, TextSearchOptions options, TextRange range)
        {
            List<TextRange> matches = new List<TextRange>();
            if (string.IsNullOrEmpty(findWhat))
            {
                return matches;
            }

            Regex regex = CreateRegex(findWhat, options);
            if (regex != null)
            {
                // Regex matches come from the buffer in one pass and are only filtered here.
                foreach (TextRange found in this.textBox.GetDocumentLines().MatchAllRegex(regex, range))
                {
                    if (this.IsAccepted(found, options))
                    {
                        matches.Add(found);
                    }
                }

                return matches;
            }

            TextRange match = this.FindInRange(findWhat, options, range, false);
            while (match.Offset >= 0)
            {
                matches.Add(match);
                // Plain-text matches resume at the previous match's end, so they never overlap:
                // "aa" in "aaaa" is found at 0 and at 2.
                match = this.FindInRange(findWhat, options, TextRange.Build(match.End, range.End), false);
            }

            return matches;
        }

        /// <summary>
        /// Whether a match is kept: not empty, bounded by non-word characters with MatchWholeWord,
        /// not inside a collapsed folding without SearchHiddenText.
        /// </summary>
        private bool IsAccepted(TextRange match, TextSearchOptions options)
        {
            TextBuffer buffer = this.textBox.GetDocumentLines();
            if (match.Length == 0)
            {
                // Zero-length matches, such as those from a regex that can match nothing, are
                // never accepted.
                return false;
            }

            // Word characters are letters, digits and underscore, and the start or end of the text
            // counts as a boundary.
            if ((options & TextSearchOptions.MatchWholeWord) != 0
                && ((match.Offset > 0 && IsWordChar(buffer.GetCharAt(match.Offset - 1)))
                    || (match.End < buffer.GetTextLength() && IsWordChar(buffer.GetCharAt(match.End)))))
            {
                return false;
            }

            if ((options & TextSearchOptions.SearchHiddenText) == 0)
            {
                FoldingManager folding = this.textBox.GetFolding();
                FoldingSection section;
                int length;
                // Both the first and the last character are checked, so a match with either end
                // inside a folding is rejected.
                if (folding != null && (folding.TryGetFoldingAt(match.Offset, out section, out length) || folding.TryGetFoldingAt(match.End - 1, out section, out length)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Expands the collapsed foldings that hide a match.
        /// </summary>
        private void ExpandFoldings(TextRange match)
        {
            FoldingManager folding = this.textBox.GetFolding();
            if (folding == null)
            {
                return;
            }

            foreach (int offset in new int[] { match.Offset, match.End - 1 })
            {
                FoldingSection section;
                int length;
                // Repeats while a folding is still found at the offset, so nested foldings are
                // opened one at a time. It stops if ExpandAt left the section collapsed, which
                // keeps the loop from repeating without end.
                while (folding.TryGetFoldingAt(offset, out section, out length))
                {
                    folding.ExpandAt(offset);
                    if (section.IsCollapsed())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The text that replaces a match: with UseRegularExpressions, replaceWith with its
        /// substitutions ($1, ...) taken from the match.
        /// </summary>
        private static string GetReplacement(TextBuffer buffer, Regex regex, TextRange match, string replaceWith)
        {
            if (regex == null)
            {
                return replaceWith;
            }

            // The regex runs again on the matched text alone, and Result expands substitutions
            // such as $1 in replaceWith; if that match fails, replaceWith is used as it is.
            Match result = regex.Match(buffer.GetTextInRange(match));
            return result.Success ? result.Result(replaceWith) : replaceWith;
        }

        private static Regex CreateRegex(string findWhat, TextSearchOptions options)
        {
            if ((options & TextSearchOptions.UseRegularExpressions) == 0)
            {
                // Null tells callers to use plain-text search and a literal replacement.
                return null;
            }

            // An invalid pattern makes the Regex constructor throw, and the exception reaches the
            // caller of the public method.
            return new Regex(findWhat, (options & TextSearchOptions.MatchCase) != 0 ? RegexOptions.None : RegexOptions.IgnoreCase);
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
