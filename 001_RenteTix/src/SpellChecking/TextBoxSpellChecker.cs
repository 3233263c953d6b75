/*
 * Computes formatting segments for every document line by running the rule sets of an XML language
 * dictionary over the text. Each line gets a ParagraphState holding the rule state it starts in
 * and the segments found in it. The end state of one line is the start state of the next.
 * RebuildSpellCheck parses from the first line and, past a line limit, leaves the rest to DoWork
 * through ScheduleParse. InvalidateRange reparses after an edit, and GetTextCharacters hands the
 * stored segments to the text formatter as runs with RunProperties. Those properties are cached by
 * rule-state key.
 */
using System;
using BackgroundParsing;
using Formatting;
using TextChanges;

namespace SpellChecking
{
    /// <summary>
    /// Overrides DoWork and IsSuspended from BackgroundParser. parsedLineIndex and pendingRange
    /// carry an unfinished full parse over to the background pass.
    /// </summary>
    internal class TextBoxSpellChecker : BackgroundParser
    {
        /// <summary>
        /// True only while MergeDictionaries runs; a nested call returns at once instead of merging
        /// again.
        /// </summary>
        private bool isMerging;
        /// <summary>
        /// Source of the language mode, the presenter used for resources and default run
        /// properties, the line buffer and the dispatcher used for scheduling.
        /// </summary>
        private RenteTix.TextBox textBox;
        /// <summary>
        /// Rule state at the end of the last line RebuildSpellCheck parsed before it stopped early;
        /// DoWork starts its first line in this state.
        /// </summary>
        private Rules.RuleRange pendingRange;
        /// <summary>
        /// Loaded dictionaries keyed by language mode. RebuildSpellCheck clears it, and
        /// LoadDictionary replaces the entry for its mode on every call.
        /// </summary>
        private System.Collections.Generic.Dictionary<RenteTix.LanguageModes, LanguageDictionary> dictionaries =
            new System.Collections.Generic.Dictionary<RenteTix.LanguageModes, LanguageDictionary>();
        /// <summary>
        /// Parse result per line object. A line with no entry has not been parsed yet;
        /// GetTextCharacters then calls RunPendingWork or falls back to default properties.
        /// </summary>
        private System.Collections.Generic.Dictionary<Document.DocumentLine, ParagraphState> paragraphStates =
            new System.Collections.Generic.Dictionary<Document.DocumentLine, ParagraphState>();
        /// <summary>
        /// Index of the last line parsed while a partial parse is pending. -1 means nothing is
        /// pending, which IsSuspended treats as suspended.
        /// </summary>
        private int parsedLineIndex = -1;
        /// <summary>
        /// Holds span-style properties keyed by the state key alone, and keyword properties keyed
        /// by the state key plus the keyword text.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, RunProperties> ruleCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        /// <summary>
        /// The begin, end, default and first-word caches each map a states.GetKey() string to a
        /// RunProperties object. ClearCaches empties them whenever the dictionaries are rebuilt.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, RunProperties> beginCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        private System.Collections.Generic.Dictionary<string, RunProperties> endCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        private System.Collections.Generic.Dictionary<string, RunProperties> defaultCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        private System.Collections.Generic.Dictionary<string, RunProperties> wordCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        private System.Collections.Generic.Dictionary<string, RunProperties> firstWordCache =
            new System.Collections.Generic.Dictionary<string, RunProperties>();
        /// <summary>
        /// Cursor for GetTextCharacters: the last segment node returned, the line it belongs to and
        /// the document offset where that segment starts. Consecutive requests along a line then
        /// skip the walk from the first segment.
        /// </summary>
        private System.Collections.Generic.LinkedListNode<FormattedSegment> cachedSegment;
        private Document.DocumentLine cachedLine;
        private int cachedSegmentOffset;
        internal TextBoxSpellChecker(RenteTix.TextBox textBox)
        {
            this.textBox = textBox;
        }

        /// <summary>
        /// Turns a name into a language mode, ignoring case, and loads that mode's dictionary. Any
        /// exception, whether from Enum.Parse on an unknown name or from the mode overload, is
        /// replaced by a SpellCheckException built around the name. A missing resource still
        /// returns null.
        /// </summary>
        private LanguageDictionary LoadDictionary(string name)
        {
            try
            {
                RenteTix.LanguageModes mode = (RenteTix.LanguageModes)Enum.Parse(typeof(RenteTix.LanguageModes), name, true);
                return this.LoadDictionary(mode);
            }
            catch
            {
                throw new SpellCheckException(
                    string.Format(TextCodec.DecodeBase64(""), name));
            }
        }

        /// <summary>
        /// Looks the dictionary up as a resource keyed by a ComponentResourceKey of the TextBox
        /// type and the mode. The provider's XmlDocument is wrapped in a LanguageDictionary, stored
        /// under the mode and returned.
        /// </summary>
        private LanguageDictionary LoadDictionary(RenteTix.LanguageModes mode)
        {
            System.Windows.Data.XmlDataProvider provider = this.GetPresenter().TryFindResource(new System.Windows.ComponentResourceKey(
                typeof(RenteTix.TextBox), 
                mode)) as System.Windows.Data.XmlDataProvider;
            // The "as" cast also gives null when the resource exists but is not an
            // XmlDataProvider. Callers treat null as "no dictionary for this mode".
            if (provider == null)
            {
                return null;
            }

            System.Xml.XmlDocument document = provider.Document;
            if (document == null)
            {
                // A provider without a loaded document counts as a broken definition, not a
                // missing one, so this throws instead of returning null.
                throw new SpellCheckException(string.Format(
                    TextCodec.DecodeBase64(
                        
                        "VQBuAGEAYgBsAGUAIAB0AG8AIABnAGUAdAAgAHgAbQBsACAAZABvAGMAdQBtAGUAbgB0ACAAbwBiAGoAZQBjAHQAIABmAHIAbwBtACAAZABlAGYAaQBuAGkAdABpAG8AbgAgACcAewAwAH0AJwA="),
                    mode));
            }

            this.dictionaries[mode] = new LanguageDictionary(document);
            return this.dictionaries[mode];
        }

        /// <summary>
        /// Folds each loaded dictionary's base dictionary, named by BaseName, into it. A rule set
        /// whose name already exists is merged with MergeFrom; otherwise the base's SpellingEntry
        /// object itself is added.
        /// </summary>
        internal void MergeDictionaries()
        {
            if (this.isMerging)
            {
                return;
            }

            this.isMerging = true;
            // Iterates over a snapshot because LoadDictionary writes into this.dictionaries, and
            // changing a Dictionary during foreach throws InvalidOperationException. Bases loaded
            // here are not in the snapshot, so their own BaseName is not followed in this pass.
            System.Collections.Generic.List<LanguageDictionary> list = 
                new System.Collections.Generic.List<LanguageDictionary>(this.dictionaries.Values);
            foreach (LanguageDictionary dictionary in list)
            {
                if (dictionary.BaseName != null)
                {
                    // An unknown base name throws SpellCheckException out of this loop; isMerging
                    // is then left true.
                    LanguageDictionary baseDictionary = this.LoadDictionary(dictionary.BaseName);
                    if (baseDictionary != null)
                    {
                        foreach (SpellingEntry entry in 
                            baseDictionary.RuleSets.Values)
                        {
                            // Rule sets without a name cannot be keyed, so they are not carried
                            // over.
                            if (entry.Name() != null)
                            {
                                if (dictionary.RuleSets.ContainsKey(entry.Name()))
                                {
                                    dictionary.RuleSets[entry.Name()].MergeFrom(entry);
                                }
                                else
                                {
                                    dictionary.RuleSets.Add(entry.Name(), entry);
                                }
                            }
                        }

                        // Only a base that was found is flagged; the dictionary that received its
                        // rule sets keeps its own flag.
                        baseDictionary.IsMerged = true;
                    }
                }
            }

            this.isMerging = false;
        }

        internal RenteTix.LanguageModes GetLanguageMode()
        {
            return this.textBox.LanguageMode;
        }

        /// <summary>
        /// Resolves a rule-set name in three steps. First the current mode's dictionary. Then, if
        /// the name exactly matches a LanguageModes member (Enum.IsDefined is case-sensitive), that
        /// mode's dictionary is loaded and its main rule set returned. Then any loaded dictionary,
        /// in enumeration order. If none holds the name, an ArgumentException is thrown.
        /// </summary>
        internal SpellingEntry FindRuleSet(string name)
        {
            if (this.dictionaries[this.GetLanguageMode()] != null && this.dictionaries[this.GetLanguageMode()].RuleSets.ContainsKey(name))
            {
                return this.dictionaries[this.GetLanguageMode()].RuleSets[name];
            }

            if (Enum.IsDefined(typeof(RenteTix.LanguageModes), name))
            {
                return this.LoadDictionary((RenteTix.LanguageModes)Enum.Parse(typeof(RenteTix.LanguageModes), name)).GetMainRuleSet();
            }

            foreach (LanguageDictionary dictionary in this.dictionaries.Values)
            {
                if (dictionary != null && dictionary.RuleSets.ContainsKey(name))
                {
                    return dictionary.RuleSets[name];
                }
            }

            throw new ArgumentException(string.Format(TextCodec.DecodeBase64(""), name));
        }

        private TextRendering.TextAreaPresenter GetPresenter()
        {
            return this.textBox.GetTextArea();
        }

        private TextEditing.TextBuffer GetBuffer()
        {
            return this.textBox.GetDocumentLines();
        }

        /// <summary>
        /// Returns the offset just past the token that starts at textRange.Offset, or -1 for an
        /// empty range. A delimiter character forms a token with the run of the same character
        /// after it. For example, "==x" gives Offset+2. Any other character runs up to the next
        /// delimiter, or to the range end if there is none, so "foo bar" with a space delimiter
        /// gives Offset+3.
        /// </summary>
        private int FindWordEnd(SpellingEntry entry, RenteTix.TextRange textRange)
        {
            if (textRange.Length == 0)
            {
                return -1;
            }

            int offset = textRange.Offset;
            int character = this.GetPresenter().Document().GetCharAt(offset);
            // DelimiterLookup only covers codes 0 to 255. Characters at 256 and above are never
            // delimiters here and always start an ordinary word.
            if (character < 256 && character >= 0 && entry.DelimiterLookup[character])
            {
                // The first pass compares the character with itself, so a delimiter token is at
                // least one character long.
                while (offset < textRange.End)
                {
                    if (character != this.GetPresenter().Document().GetCharAt(offset))
                    {
                        break;
                    }

                    offset++;
                }

                return offset;
            }

            int delimiter = this.GetBuffer().FindAnyInRange(entry.GetDelimiters(), textRange);
            if (delimiter == -1)
            {
                return textRange.End;
            }

            return delimiter;
        }

        /// <summary>
        /// Returns the span of the rule's begin marker when it starts exactly at range.Offset,
        /// otherwise null. A rule with neither a literal pattern nor an expression never begins a
        /// span.
        /// </summary>
        private RenteTix.TextRange MatchBegin(SyntaxRules.HighlightRule rule, RenteTix.TextRange range)
        {
            if (rule.Pattern() == null && rule.Expression() == null)
            {
                return null;
            }

            if (rule.Expression() == null)
            {
                // A pattern longer than the remaining range cannot match, so it is rejected before
                // comparing text.
                if (rule.Pattern().Length > range.Length)
                {
                    return null;
                }

                int result = this.GetBuffer().MatchTextAt(range.Offset, rule.Pattern(), rule.IgnoreCase());
                // MatchTextAt reports a match as 0, so a literal "<!--" at offset 10 yields the
                // range (10, 4).
                if (result == 0)
                {
                    return new RenteTix.TextRange(range.Offset, rule.Pattern().Length);
                }
            }
            else
            {
                // The regex runs over the whole remaining range, and only a match at index 0
                // counts. The length comes from the last group: with no capture groups that is
                // group 0, the whole match; otherwise it is the last capture group.
                System.Text.RegularExpressions.Match match = rule.Expression().Match(this.GetBuffer().GetTextInRange(range));
                if (match.Success && match.Index == 0)
                {
                    return new RenteTix.TextRange(range.Offset, match.Groups[match.Groups.Count - 1].Length);
                }
            }

            return null;
        }

        /// <summary>
        /// Finds where the rule's span closes within range and returns the end marker's offset and
        /// length. If no marker is found, it returns a zero-length range at the line break (when
        /// the rule ends at line breaks) or at the range end. When the rule also has a begin
        /// pattern, begins found before the candidate end are treated as nested spans, as traced
        /// below.
        /// </summary>
        private RenteTix.TextRange FindEnd(SyntaxRules.HighlightRule rule, RenteTix.TextRange range)
        {
            int lineBreak = -1;
            if (rule.EndsAtLineBreak())
            {
                lineBreak = this.GetBuffer().FindLineBreakIn(range.Offset, range.Length);
            }

            if (rule.EndPattern() == null && rule.EndExpression() == null)
            {
                // With no end marker at all, the span runs to the line break or to the end of the
                // range, and the zero length tells HighlightRange that no marker text needs its
                // own segment.
                return new RenteTix.TextRange((lineBreak > -1) ? lineBreak : range.End, 0);
            }

            if (rule.EndExpression() == null)
            {
                int endOffset = this.GetBuffer().SearchForward(rule.EndPattern(), range, rule.IgnoreCase());
                if (endOffset > -1 && rule.Pattern() != null)
                {
                    int depth;
                    if (rule.Expression() != null)
                    {
                        RenteTix.TextRange beginMatch = this.GetBuffer().MatchRegex(rule.Expression(), range);
                        int beginOffset = beginMatch.Offset;
                        // Exclusive rules count nested begins before the current end and skip that
                        // many further ends. Example with "(" and ")" over "a(b)c)": the end is at
                        // 3 and a begin at 1, so depth becomes 1. The next begin search finds
                        // none, one more end is skipped and the end moves to 5, the closing marker
                        // of the outer span.
                        if (rule.IsExclusive())
                        {
                            while (beginOffset > -1 && endOffset > beginOffset)
                            {
                                depth = 0;
                                while (beginOffset > -1 && endOffset > beginOffset)
                                {
                                    depth++;
                                    beginMatch = this.GetBuffer().MatchRegex(rule.Expression(), RenteTix.TextRange.Build(beginOffset + beginMatch.Length, range.End));
                                    beginOffset = beginMatch.Offset;
                                }
                                while (endOffset > -1 && depth > 0)
                                {
                                    endOffset = this.GetBuffer().SearchForward(rule.EndPattern(), RenteTix.TextRange.Build(endOffset + rule.EndPattern().Length, range.End), rule.IgnoreCase());
                                    depth--;
                                }
                            }
                        }
                        else if (beginOffset > -1 && endOffset > beginOffset)
                        {
                            endOffset = beginOffset;
                        }
                    }
                    else
                    {
                        // Identical begin and end patterns, such as a quote character, skip the
                        // nesting check; otherwise the closing marker would also be counted as a
                        // new begin.
                        if (string.Compare(rule.Pattern(), rule.EndPattern(), rule.IgnoreCase()) != 0)
                        {
                            int beginOffset = this.GetBuffer().SearchForward(rule.Pattern(), range, rule.IgnoreCase());
                            if (rule.IsExclusive())
                            {
                                while (beginOffset > -1 && endOffset > beginOffset)
                                {
                                    depth = 0;
                                    while (beginOffset > -1 && endOffset > beginOffset)
                                    {
                                        depth++;
                                        beginOffset = this.GetBuffer().SearchForward(rule.Pattern(), RenteTix.TextRange.Build(beginOffset + rule.Pattern().Length, range.End), rule.IgnoreCase());
                                    }

                                    while (endOffset > -1 && depth > 0)
                                    {
                                        endOffset = this.GetBuffer().SearchForward(rule.EndPattern(), RenteTix.TextRange.Build(endOffset + rule.EndPattern().Length, range.End), rule.IgnoreCase());
                                        depth--;
                                    }
                                }
                            }
                            else if (beginOffset > -1 && endOffset > beginOffset)
                            {
                                endOffset = beginOffset;
                            }
                        }
                    }
                }

                // With EndsAtLineBreak, an end marker found at or after the line break is ignored
                // and the line break ends the span instead.
                if (endOffset > -1 && (lineBreak == -1 || (lineBreak > -1 && endOffset < lineBreak)))
                {
                    return new RenteTix.TextRange(endOffset, rule.EndPattern().Length);
                }
            }
            else
            {
                // Same nesting logic as above, but the end marker is a regex. Each search resumes
                // after the length of the previous match, and the returned length is that of the
                // final end match.
                RenteTix.TextRange endMatch = this.GetBuffer().MatchRegex(rule.EndExpression(), range);
                int endOffset = endMatch.Offset;
                if (endOffset > -1 && rule.Pattern() != null)
                {
                    int depth;
                    // A begin regex with the same pattern text as the end regex, like identical
                    // literal patterns, skips the nesting check. If there is no begin regex, the
                    // literal begin pattern is used for the nesting search.
                    if (rule.Expression() != null && string.Compare(rule.Expression().ToString(), rule.EndExpression().ToString(), false) != 0)
                    {
                        RenteTix.TextRange beginMatch = this.GetBuffer().MatchRegex(rule.Expression(), range);
                        int beginOffset = beginMatch.Offset;
                        if (rule.IsExclusive())
                        {
                            while (beginOffset > -1 && endOffset > beginOffset)
                            {
                                depth = 0;
                                while (beginOffset > -1 && endOffset > beginOffset)
                                {
                                    depth++;
                                    beginMatch = this.GetBuffer().MatchRegex(rule.Expression(), RenteTix.TextRange.Build(beginOffset + beginMatch.Length, range.End));
                                    beginOffset = beginMatch.Offset;
                                }

                                while (endOffset > -1 && depth > 0)
                                {
                                    endMatch = this.GetBuffer().MatchRegex(rule.EndExpression(), RenteTix.TextRange.Build(endOffset + endMatch.Length, range.End));
                                    endOffset = endMatch.Offset;
                                    depth--;
                                }
                            }
                        }
                        else if (beginOffset > -1 && endOffset > beginOffset)
                        {
                            endOffset = beginOffset;
                        }
                    }
                    else
                    {
                        int beginOffset = this.GetBuffer().SearchForward(rule.Pattern(), range, rule.IgnoreCase());
                        if (rule.IsExclusive())
                        {
                            while (beginOffset > -1 && endOffset > beginOffset)
                            {
                                depth = 0;
                                while (beginOffset > -1 && endOffset > beginOffset)
                                {
                                    depth++;
                                    beginOffset = this.GetBuffer().SearchForward(rule.Pattern(), RenteTix.TextRange.Build(beginOffset + rule.Pattern().Length, range.End), rule.IgnoreCase());
                                }

                                while (endOffset > -1 && depth > 0)
                                {
                                    endMatch = this.GetBuffer().MatchRegex(rule.EndExpression(), RenteTix.TextRange.Build(endOffset + endMatch.Length, range.End));
                                    endOffset = endMatch.Offset;
                                    depth--;
                                }
                            }
                        }
                        else if (beginOffset > -1 && endOffset > beginOffset)
                        {
                            endOffset = beginOffset;
                        }
                    }
                }

                if (endOffset > -1 && (lineBreak == -1 || (lineBreak > -1 && endOffset < lineBreak)))
                {
                    return new RenteTix.TextRange(endOffset, endMatch.Length);
                }
            }

            // No usable end marker in this range: the span stays open up to the line break or the
            // range end, with zero length.
            if (lineBreak > -1)
            {
                return new RenteTix.TextRange(lineBreak, 0);
            }

            return new RenteTix.TextRange(range.End, 0);
        }

        /// <summary>
        /// Discards all parse state, reloads the dictionary for the current mode, merges its bases
        /// and parses lines in order, starting from a state stack that holds only the main rule
        /// set. Mode None or a missing dictionary return before anything is parsed.
        /// </summary>
        internal void RebuildSpellCheck()
        {
            // Cleared first so that rule sets merged for an earlier mode are not reused.
            this.dictionaries.Clear();
            if (this.GetLanguageMode() == RenteTix.LanguageModes.None)
            {
                return;
            }

            LanguageDictionary dictionary = this.LoadDictionary(this.GetLanguageMode());
            if (dictionary == null)
            {
                return;
            }

            this.MergeDictionaries();
            this.paragraphStates.Clear();
            // Cached properties are keyed only by state keys, so entries built from the previous
            // dictionary's styles would otherwise be returned for the new one.
            this.ClearCaches();
            RuleExtents extents =
                new RuleExtents();
            extents.Push(
                new RunEntry(dictionary.GetMainRuleSet()));
            Rules.RuleRange ruleRange =
                new Rules.RuleRange(extents);
            Document.DocumentLine line = this.GetBuffer().GetFirstLine();
            this.parsedLineIndex = -1;
            while (line != null)
            {
                // Each line records the state it starts in, and the state ParseParagraph returns
                // becomes the start state of the next line.
                ParagraphState paragraph = 
                    new ParagraphState(line, ruleRange);
                this.paragraphStates.Add(line, paragraph);
                line.SetNeedsRefresh(true);
                ruleRange = this.ParseParagraph(paragraph);
                line = line.GetNextLine();
                this.parsedLineIndex++;
                // The index passes 1000 after the 1,002nd line. If lines remain, the end state is
                // kept in pendingRange and parsedLineIndex stays non-negative, so IsSuspended
                // turns false and DoWork can continue from the next line.
                if (this.parsedLineIndex > 1000 && line != null)
                {
                    this.pendingRange = ruleRange;
                    this.ScheduleParse(this.textBox.Dispatcher);
                    break;
                }
            }

            if (line == null)
            {
                this.parsedLineIndex = -1;
            }
        }

        /// <summary>
        /// Updates line states after a text change and returns the span of reparsed lines. It
        /// returns null when nothing was reparsed here: mode None, a zero-length change, a
        /// background parse still pending, or a full rebuild.
        /// </summary>
        internal InvalidatedSpan InvalidateRange(ChangeEventArgs args)
        {
            if (this.GetLanguageMode() == RenteTix.LanguageModes.None)
            {
                return null;
            }

            if (args.Length == 0)
            {
                return null;
            }

            int lineIndex = this.GetBuffer().FindLineIndex(args.Offset);
            // With no states at all, a full parse runs first so the changed line can be found
            // below.
            if (this.paragraphStates.Count == 0)
            {
                this.RebuildSpellCheck();
            }

            if (!this.IsSuspended())
            {
                // A change above the parse frontier rewinds parsedLineIndex to the line before the
                // changed one. States are then dropped from the changed line down to the first
                // line without a state, so DoWork's Dictionary.Add calls do not meet existing
                // keys.
                if (lineIndex < this.parsedLineIndex)
                {
                    this.parsedLineIndex = lineIndex - 1;
                    for (Document.DocumentLine line = args.ChangedLine; line != null; line = line.GetNextLine())
                    {
                        if (!this.paragraphStates.ContainsKey(line))
                        {
                            break;
                        }

                        this.paragraphStates.Remove(line);
                    }
                }

                this.RunPendingWork();
                this.RemoveDeletedLines(args);
                return null;
            }

            // The changed line is reparsed from the start state it already had. Later lines follow
            // until one whose stored start state equals, by ==, the state just produced; from
            // there on nothing can differ.
            if (this.paragraphStates.ContainsKey(args.ChangedLine))
            {
                this.RemoveDeletedLines(args);
                Rules.RuleRange ruleRange = this.paragraphStates[args.ChangedLine].StartState;
                this.paragraphStates.Remove(args.ChangedLine);
                // The line at lineIndex is taken after the removed lines' states are dropped,
                // while the start state comes from the entry keyed by args.ChangedLine.
                Document.DocumentLine line = this.GetBuffer().GetLines()[lineIndex];
                int lastIndex = lineIndex;
                while (line != null)
                {
                    ParagraphState paragraph;
                    if (!this.paragraphStates.TryGetValue(line, out paragraph))
                    {
                        paragraph = new ParagraphState(line, ruleRange);
                        this.paragraphStates.Add(line, paragraph);
                        line.SetNeedsRefresh(true);
                    }
                    else
                    {
                        if (ruleRange == paragraph.StartState)
                        {
                            break;
                        }

                        paragraph = new ParagraphState(line, ruleRange);
                        this.paragraphStates[line] = paragraph;
                        line.SetNeedsRefresh(true);
                    }

                    ruleRange = this.ParseParagraph(paragraph);
                    line = line.GetNextLine();
                    lastIndex++;
                }

                return new InvalidatedSpan(lineIndex, lastIndex - lineIndex - 1);
            }

            // A changed line that was never parsed leaves no start state to resume from, so
            // everything is parsed again.
            this.RebuildSpellCheck();
            return null;
        }

        /// <summary>
        /// Drops the state kept for each line in args.RemovedLines, so the map does not keep
        /// entries keyed by those line objects.
        /// </summary>
        private void RemoveDeletedLines(ChangeEventArgs args)
        {
            if (args.RemovedLines != null && args.RemovedLines.Count > 0)
            {
                for (System.Collections.Generic.LinkedListNode<Document.DocumentLine> linkedListNode = args.RemovedLines.First;
                     linkedListNode != null;
                     linkedListNode = linkedListNode.Next)
                {
                    this.paragraphStates.Remove(linkedListNode.Value);
                }
            }
        }

        /// <summary>
        /// Background continuation of the parse. Each line after parsedLineIndex is parsed,
        /// starting from pendingRange. The loop stops at the last line or when cancelRequested is
        /// set. parsedLineIndex is reset to -1 after the loop either way.
        /// </summary>
        protected override object DoWork(object state)
        {
            if (this.IsSuspended())
            {
                return null;
            }

            Rules.RuleRange ruleRange = this.pendingRange;
            Document.DocumentLine line;
            if (this.parsedLineIndex == -1)
            {
                line = this.GetBuffer().GetFirstLine();
            }
            else
            {
                line = this.GetBuffer().GetLines()[this.parsedLineIndex].GetNextLine();
            }

            while (line != null && !this.cancelRequested)
            {
                ParagraphState paragraph = new ParagraphState(line, ruleRange);
                // Dictionary.Add throws if the line already has a state; InvalidateRange removes
                // the states past the frontier before rewinding so that this does not occur.
                this.paragraphStates.Add(line, paragraph);
                line.SetNeedsRefresh(true);
                ruleRange = this.ParseParagraph(paragraph);
                line = line.GetNextLine();
                this.parsedLineIndex++;
            }

            this.parsedLineIndex = -1;
            return null;
        }

        /// <summary>
        /// No work while no partial parse is pending (index -1) or while no language is active.
        /// </summary>
        protected override bool IsSuspended()
        {
            return this.parsedLineIndex == -1 || this.GetLanguageMode() == RenteTix.LanguageModes.None;
        }

        /// <summary>
        /// Rebuilds one line's segments. The extents taken from StartState.Duplicate() are pushed
        /// and popped as spans open and close. A new RuleRange over them becomes the next line's
        /// start state.
        /// </summary>
        private Rules.RuleRange ParseParagraph(ParagraphState paragraph)
        {
            Rules.RuleRange ruleRange = paragraph.StartState.Duplicate();
            RuleExtents states = ruleRange.GetExtents();
            paragraph.Clear();
            this.HighlightRange(paragraph, RenteTix.TextRange.Build(paragraph.Line.GetOffset(), paragraph.Line.GetEndOffset()), states);
            return new Rules.RuleRange(states);
        }

        /// <summary>
        /// Appends segments that together cover range, using the rule set and rule on top of
        /// states. The first phase closes spans still open from earlier lines. The second phase
        /// scans for child-rule begins, keywords and plain words.
        /// </summary>
        private void HighlightRange(ParagraphState paragraph, RenteTix.TextRange range, RuleExtents states)
        {
            SpellingEntry entry = states.Top().RuleSet;
            SyntaxRules.HighlightRule rule = states.Top().Rule;
            int offset = range.Offset;
            int start = offset;
            // Open spans are closed only when the range reaches the line end, which is true for
            // the whole-line call but not for the recursive calls on the inner text of a span.
            // This keeps those calls from searching for the same end again.
            if (range.End == paragraph.Line.GetEndOffset())
            {
                while (offset < range.End && rule != null)
                {
                    RenteTix.TextRange endRange = this.FindEnd(rule, range);
                    // No end marker on this line means the open span continues onto the next line,
                    // so the rest is scanned inside it.
                    if (endRange.Length <= 0)
                    {
                        break;
                    }

                    // The text before the end marker is highlighted with the open span still on
                    // the stack, so it gets that span's styles.
                    this.HighlightRange(paragraph, RenteTix.TextRange.Build(offset, endRange.Offset), states);
                    if (rule.EndStyle() != null)
                    {
                        paragraph.Add(new FormattedSegment(endRange.Length, this.GetEndProperties(rule, states)));
                    }
                    else
                    {
                        paragraph.Add(new FormattedSegment(endRange.Length, this.GetRuleProperties(rule, states)));
                    }

                    states.Pop();
                    range = RenteTix.TextRange.Build(endRange.End, range.End);
                    entry = states.Top().RuleSet;
                    rule = states.Top().Rule;
                    offset = range.Offset;
                    start = offset;
                }
            }

            // With no rule set on top of the stack, no child rules or keywords apply, and the rest
            // of the range becomes one segment with default properties.
            if (entry == null && offset < range.End)
            {
                paragraph.Add(new FormattedSegment(range.Length, this.GetDefaultProperties(states)));
                return;
            }

            while (offset < range.End)
            {
                range = RenteTix.TextRange.Build(offset, range.End);
                RenteTix.TextRange beginRange = null;
                // Child rules are tried in their listed order, and the first whose begin marker
                // sits exactly at the current offset wins.
                foreach (SyntaxRules.HighlightRule childRule in entry.ChildRules)
                {
                    beginRange = this.MatchBegin(childRule, range);
                    if (beginRange != null)
                    {
                        RenteTix.TextRange endRange = this.FindEnd(childRule, RenteTix.TextRange.Build(beginRange.End, range.End));
                        if (string.IsNullOrEmpty(childRule.RuleSet()))
                        {
                            // A rule without a named rule set is pushed on its own; one with a
                            // name is pushed together with the rule set FindRuleSet resolves, so
                            // its inner text is scanned by that rule set.
                            states.Push(new RunEntry(childRule));
                        }
                        else
                        {
                            states.Push(new RunEntry(this.FindRuleSet(childRule.RuleSet()), childRule));
                        }

                        if (childRule.BeginStyle() != null)
                        {
                            paragraph.Add(new FormattedSegment(beginRange.Length, this.GetBeginProperties(childRule, states)));
                        }
                        else
                        {
                            paragraph.Add(new FormattedSegment(beginRange.Length, this.GetRuleProperties(childRule, states)));
                        }

                        // Inner text of a plain span is one segment in the span style; inner text
                        // of a span with its own rule set is scanned recursively.
                        if (endRange.Offset > beginRange.End)
                        {
                            if (string.IsNullOrEmpty(childRule.RuleSet()))
                            {
                                paragraph.Add(new FormattedSegment(endRange.Offset - beginRange.End, this.GetRuleProperties(childRule, states)));
                            }
                            else
                            {
                                this.HighlightRange(paragraph, RenteTix.TextRange.Build(beginRange.End, endRange.Offset), states);
                            }
                        }

                        if (endRange.Length > 0)
                        {
                            if (childRule.EndStyle() != null)
                            {
                                paragraph.Add(new FormattedSegment(endRange.Length, this.GetEndProperties(childRule, states)));
                            }
                            else
                            {
                                paragraph.Add(new FormattedSegment(endRange.Length, this.GetRuleProperties(childRule, states)));
                            }
                        }

                        // A span is popped only if its end marker was found, or if it ends at a
                        // line break and reached the line end. Otherwise it stays on the stack,
                        // and the next line starts inside it.
                        if (endRange.Length > 0 || (childRule.EndsAtLineBreak() && endRange.Offset == paragraph.Line.GetEndOffset()))
                        {
                            states.Pop();
                        }

                        offset = endRange.End;
                        break;
                    }
                }

                // A matched rule has already moved offset past its span, so scanning resumes
                // there. Only when no rule matched does the keyword and word handling below run.
                if (beginRange != null)
                {
                    continue;
                }

                // A delimiter that is itself a keyword, such as an operator, is styled as a
                // one-character keyword. FindWordEnd would otherwise group it with the repeats
                // after it.
                int character = this.GetPresenter().Document().GetCharAt(range.Offset);
                if (character < 256 && character >= 0 && entry.DelimiterLookup[character])
                {
                    string text = new string(new char[]
                    {
                        this.GetPresenter().Document().GetCharAt(range.Offset)
                    });
                    if (entry.Keywords().ContainsKey(text))
                    {
                        paragraph.Add(new FormattedSegment(1, this.GetKeywordProperties(text, entry, states)));
                        offset = range.Offset + 1;
                        continue;
                    }
                }

                int wordEnd = this.FindWordEnd(entry, range);
                if (wordEnd > offset)
                {
                    string word = this.GetBuffer().GetSubstring(offset, wordEnd - offset);
                    if (entry.Keywords().ContainsKey(word))
                    {
                        paragraph.Add(new FormattedSegment(word.Length, this.GetKeywordProperties(word, entry, states)));
                        offset = wordEnd;
                        continue;
                    }
                }

                // The first-word style applies only to the token at the start of this range, and
                // only when that start lies past the line's first character.
                if (offset == start && offset > paragraph.Line.GetOffset() && entry.FirstWordStyle() != null)
                {
                    paragraph.Add(new FormattedSegment(wordEnd - offset, this.GetFirstWordProperties(entry, states)));
                }
                else
                {
                    paragraph.Add(new FormattedSegment(wordEnd - offset, this.GetDefaultProperties(states)));
                }

                offset = wordEnd;
            }
        }

        /// <summary>
        /// Called on every rebuild, because cached properties depend on the styles of the loaded
        /// dictionaries.
        /// </summary>
        private void ClearCaches()
        {
            this.ruleCache.Clear();
            this.beginCache.Clear();
            this.endCache.Clear();
            this.defaultCache.Clear();
            this.wordCache.Clear();
            this.firstWordCache.Clear();
        }

        /// <summary>
        /// Returns the same RunProperties object for every request with the same state key and
        /// creates it once on a miss. The Get methods below follow this pattern with their own
        /// cache.
        /// </summary>
        private RunProperties GetDefaultProperties(RuleExtents states)
        {
            RunProperties properties;
            if (this.defaultCache.TryGetValue(states.GetKey(), out properties))
            {
                return properties;
            }

            properties = this.CreateDefaultProperties(states);
            this.defaultCache[states.GetKey()] = properties;
            return properties;
        }

        /// <summary>
        /// The key is the state key alone, not the rule, so the first rule resolved under a given
        /// key decides the span properties for that key.
        /// </summary>
        private RunProperties GetRuleProperties(SyntaxRules.HighlightRule rule, RuleExtents states)
        {
            RunProperties properties;
            if (this.ruleCache.TryGetValue(states.GetKey(), out properties))
            {
                return properties;
            }

            properties = this.CreateProperties(rule.SpanStyle(), states);
            this.ruleCache[states.GetKey()] = properties;
            return properties;
        }

        private RunProperties GetBeginProperties(SyntaxRules.HighlightRule rule, RuleExtents states)
        {
            RunProperties properties;
            if (this.beginCache.TryGetValue(states.GetKey(), out properties))
            {
                return properties;
            }

            properties = this.CreateProperties(rule.BeginStyle(), states);
            this.beginCache[states.GetKey()] = properties;
            return properties;
        }

        /// <summary>
        /// The rule name is added to the key, so rules under the same state key keep separate end
        /// styles.
        /// </summary>
        private RunProperties GetEndProperties(SyntaxRules.HighlightRule rule, RuleExtents states)
        {
            RunProperties properties;
            if (this.endCache.TryGetValue(states.GetKey() + rule.Name(), out properties))
            {
                return properties;
            }

            properties = this.CreateProperties(rule.EndStyle(), states);
            this.endCache[states.GetKey() + rule.Name()] = properties;
            return properties;
        }

        /// <summary>
        /// Keyword entries share ruleCache with span entries; adding the keyword text to the key
        /// keeps each keyword's style apart.
        /// </summary>
        private RunProperties GetKeywordProperties(string text, SpellingEntry ruleSet, RuleExtents states)
        {
            string key = states.GetKey() + text;
            RunProperties properties;
            if (this.ruleCache.TryGetValue(key, out properties))
            {
                return properties;
            }

            properties = this.CreateProperties(ruleSet.Keywords()[text], states);
            this.ruleCache[key] = properties;
            return properties;
        }

        private RunProperties GetFirstWordProperties(SpellingEntry ruleSet, RuleExtents states)
        {
            RunProperties properties;
            if (this.firstWordCache.TryGetValue(states.GetKey(), out properties))
            {
                return properties;
            }

            properties = this.CreateProperties(ruleSet.FirstWordStyle(), states);
            this.firstWordCache[states.GetKey()] = properties;
            return properties;
        }

        private RunProperties CreateDefaultProperties(RuleExtents states)
        {
            return this.CreateProperties(null, states);
        }

        /// <summary>
        /// Resolves each font attribute separately. A style that sets the attribute wins (for
        /// style, weight and stretch its Inherits flag must be false; brushes must be non-null; the
        /// family non-empty). Otherwise the first state in the enumeration whose rule's span style
        /// sets it is used. Otherwise the presenter's default run properties apply. Em sizes,
        /// decorations, baseline alignment and culture always come from those defaults.
        /// </summary>
        private RunProperties CreateProperties(Styling2.TextStyle style, RuleExtents states)
        {
            // These initial values are always replaced, because every branch below assigns one.
            System.Windows.FontStyle fontStyle = System.Windows.FontStyles.Normal;
            if (style != null && !style.InheritsStyle)
            {
                fontStyle = style.Style;
            }
            else
            {
                bool foundStyle = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && !run.Rule.SpanStyle().InheritsStyle)
                    {
                        fontStyle = run.Rule.SpanStyle().Style;
                        foundStyle = true;
                        break;
                    }
                }

                if (!foundStyle)
                {
                    fontStyle = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.Typeface.Style;
                }
            }

            System.Windows.FontWeight fontWeight = System.Windows.FontWeights.Normal;
            if (style != null && !style.InheritsWeight)
            {
                fontWeight = style.Weight;
            }
            else
            {
                bool foundWeight = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && !run.Rule.SpanStyle().InheritsWeight)
                    {
                        fontWeight = run.Rule.SpanStyle().Weight;
                        foundWeight = true;
                        break;
                    }
                }

                if (!foundWeight)
                {
                    fontWeight = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.Typeface.Weight;
                }
            }

            System.Windows.FontStretch fontStretch = System.Windows.FontStretches.Normal;
            if (style != null && !style.InheritsStretch)
            {
                fontStretch = style.Stretch;
            }
            else
            {
                bool foundStretch = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && !run.Rule.SpanStyle().InheritsStretch)
                    {
                        fontStretch = run.Rule.SpanStyle().Stretch;
                        foundStretch = true;
                        break;
                    }
                }

                if (!foundStretch)
                {
                    fontStretch = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.Typeface.Stretch;
                }
            }

            System.Windows.Media.Brush background = null;
            if (style != null && style.Background != null)
            {
                background = style.Background;
            }
            else
            {
                bool foundBackground = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && run.Rule.SpanStyle().Background != null)
                    {
                        background = run.Rule.SpanStyle().Background;
                        foundBackground = true;
                        break;
                    }
                }

                if (!foundBackground)
                {
                    background = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.BackgroundBrush;
                }
            }

            System.Windows.Media.Brush foreground = null;
            if (style != null && style.Foreground != null)
            {
                foreground = style.Foreground;
            }
            else
            {
                bool foundForeground = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && run.Rule.SpanStyle().Foreground != null)
                    {
                        foreground = run.Rule.SpanStyle().Foreground;
                        foundForeground = true;
                        break;
                    }
                }

                if (!foundForeground)
                {
                    foreground = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.ForegroundBrush;
                }
            }

            string fontFamily = null;
            if (style != null && !string.IsNullOrEmpty(style.FontFamily))
            {
                fontFamily = style.FontFamily;
            }
            else
            {
                bool foundFontFamily = false;
                foreach (RunEntry run in states)
                {
                    if (run.Rule != null && !string.IsNullOrEmpty(run.Rule.SpanStyle().FontFamily))
                    {
                        fontFamily = run.Rule.SpanStyle().FontFamily;
                        foundFontFamily = true;
                        break;
                    }
                }

                if (!foundFontFamily)
                {
                    fontFamily = this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.Typeface.FontFamily.Source;
                }
            }

            return new RunProperties(new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily(fontFamily), fontStyle, fontWeight, fontStretch), 
                this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.FontRenderingEmSize, 
                this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.FontHintingEmSize, 
                this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.TextDecorations, 
                foreground, 
                background, 
                this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.BaselineAlignment, 
                this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties.CultureInfo
                );
        }

        /// <summary>
        /// Returns a run from offset to the end of the formatted segment that contains it on the
        /// given line. Example: segments of length 3, 4 and 5 on a line starting at 100. Offset 105
        /// passes 103 and falls inside the segment starting at 103, so the run has length 2. A
        /// following call at 107 matches that segment's end and moves the cursor on to the
        /// 5-character segment.
        /// </summary>
        internal System.Windows.Media.TextFormatting.TextCharacters GetTextCharacters(Document.DocumentLine line, int offset)
        {
            if (this.cachedLine == line)
            {
                // An offset equal to the cached segment's end is the next sequential request, so
                // the cursor steps to the next node without a walk.
                if (offset == this.cachedSegmentOffset + this.cachedSegment.Value.Length)
                {
                    this.cachedSegment = this.cachedSegment.Next;
                    this.cachedSegmentOffset = offset;
                    return new System.Windows.Media.TextFormatting.TextCharacters(
                        this.GetBuffer().GetSubstring(offset, this.cachedSegment.Value.Length), 0, this.cachedSegment.Value.Length,
                        this.cachedSegment.Value.Properties);
                }

                if (offset < this.cachedSegmentOffset + this.cachedSegment.Value.Length)
                {
                    int length = this.cachedSegment.Value.Length + this.cachedSegmentOffset - offset;
                    return new System.Windows.Media.TextFormatting.TextCharacters(this.GetBuffer().GetSubstring(offset, length), 0,
                        length, this.cachedSegment.Value.Properties);
                }
            }

            while (true)
            {
                ParagraphState paragraph;
                if (!this.paragraphStates.TryGetValue(line, out paragraph))
                {
                    // An unparsed line gets one attempt at pending work. If that does nothing, the
                    // rest of the line is returned unformatted with the default properties;
                    // otherwise the lookup is retried.
                    if (!this.RunPendingWork())
                    {
                        return new System.Windows.Media.TextFormatting.TextCharacters(
                            this.GetBuffer().GetSubstring(offset, line.GetEndOffset() - offset), this.GetPresenter().GetTextLayoutContext().DefaultTextRunProperties);
                    }
                }
                else
                {
                    int segmentStart = line.GetOffset();
                    System.Collections.Generic.LinkedListNode<FormattedSegment> segment = paragraph.Segments.First;
                    while (segment != null)
                    {
                        // The first segment whose end lies past offset contains it; it becomes the
                        // cursor for the next call.
                        if (segmentStart + segment.Value.Length > offset)
                        {
                            this.cachedLine = line;
                            this.cachedSegment = segment;
                            this.cachedSegmentOffset = segmentStart;
                            int length = segmentStart + segment.Value.Length - offset;
                            return new System.Windows.Media.TextFormatting.TextCharacters(this.GetBuffer().GetSubstring(offset, length), 0, length,
                                segment.Value.Properties);
                        }

                        segmentStart += segment.Value.Length;
                        segment = segment.Next;
                    }

                    // The segments did not reach offset, so the line is looked up again from the
                    // offset. Finding the same line means the offset cannot be mapped, and the
                    // ArgumentException after the loop is thrown.
                    Document.DocumentLine lineAtOffset = this.GetBuffer().GetLineAt(offset);
                    if (lineAtOffset == line)
                    {
                        break;
                    }

                    line = lineAtOffset;
                }
            }

            throw new ArgumentException(TextCodec.DecodeBase64("dABlAHgAdABTAG8AdQByAGMAZQBDAGgAYQByAGEAYwB0AGUAcgBJAG4AZABlAHgA"));
        }

        /// <summary>
        /// Clearing cachedLine makes the next GetTextCharacters call walk the paragraph's segments
        /// from the start instead of using the stored node.
        /// </summary>
        internal void ResetCachedRun()
        {
            this.cachedLine = null;
        }

        /// <summary>
        /// Returns the background brush of the line's parse result, or null when no language is
        /// active or the line has not been parsed.
        /// </summary>
        internal System.Windows.Media.Brush GetBackgroundBrush(Document.DocumentLine line)
        {
            if (this.GetLanguageMode() == RenteTix.LanguageModes.None)
            {
                return null;
            }

            ParagraphState paragraph;
            if (this.paragraphStates.TryGetValue(line, out paragraph))
            {
                return paragraph.GetBackgroundBrush();
            }

            return null;
        }
    }
}
