/*
 * Keeps the text of a text box in one StringBuilder, alongside a list of DocumentLine objects that
 * are also chained through their previous and next links, each holding a start offset, a content
 * length and a line-break count. Every edit goes through InsertText or RemoveText. Each one
 * changes the content, shifts the offsets of the lines that follow, rebuilds the edited line in
 * place, and then splits new lines out or drops merged ones. The public wrappers and ReplaceText
 * record the result with the parent's undo manager. A running modified counter goes up for normal
 * edits and down while undoing, and it raises ModifiedChanged whenever it crosses zero. Searching,
 * regex matching, indentation rewriting and word navigation all read the same content and line
 * list.
 */
using RenteTix;
using Document;
using Navigation;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace TextEditing
{
    internal class TextBuffer
    {
        #region Fields

        /// <summary>
        /// The two characters that can start a line break. Both InsertText's normalisation and the
        /// line-break lookups scan for either one, so CR, LF and CRLF are all found.
        /// </summary>
        private static readonly char[] LineBreakSearchArray = new char[] { '\r', '\n' };

        /// <summary>
        /// The owning text box. It supplies the undo manager that is cast to IUndoManager2 on every
        /// edit, and the optional text area that is refreshed after edits and change-mark resets.
        /// </summary>
        private TextBox parent;

        /// <summary>
        /// The whole document text. Every offset in this class is an index into this builder.
        /// </summary>
        private StringBuilder content = new StringBuilder();
        /// <summary>
        /// Lines in document order. Edits update this list by index and also walk the same lines
        /// through their next links, so both views must stay in step.
        /// </summary>
        private List<DocumentLine> lines = new List<DocumentLine>();
        /// <summary>
        /// Position adjustments summed by GetMarkedLength. Nothing in this class adds entries to
        /// it.
        /// </summary>
        private LinkedList<Positions.MarkChange> textTransformations = new LinkedList<Positions.MarkChange>();

        /// <summary>
        /// Net count of edited characters since the last reset. Normal inserts and removes add
        /// their length and edits made while undoing subtract it, so IsModified is true whenever it
        /// is nonzero.
        /// </summary>
        private int modifiedLength;

        // events
        private EventHandler modifiedChanged;

        #endregion

        #region Ctor

        /// <summary>
        /// Creates new model
        /// </summary>
        public TextBuffer(TextBox textBox)
        {
            // The parent must be set before any edit, because InsertText and RemoveText query its
            // undo manager.
            parent = textBox;
            // The content is still empty here, so this builds exactly one empty line at offset 0,
            // which GetFirstLine and GetLastLine then index.
            RebuildLines();
        }

        #endregion


        internal TextBox GetTextBox()
        {
            return parent;
        }

        #region Content handling

        /// <summary>
        /// Rebuilds the lines of the textbox
        /// </summary>
        public void RebuildLines()
        {
            // Throws away every line object and re-splits the whole text from offset 0. Per-line
            // markers and modified or saved state are not carried over.
            lines.Clear();
            int i = 0;
            DocumentLine line = null;

            // The test allows i to equal the text length, so empty text still yields one line, and
            // text that ends in a break gets a trailing empty line at the end offset.
            for (i = 0; i <= GetTextLength(); )
            {
                // Only the previous line is passed, so each new line is linked back to the one
                // built just before it.
                line = GetLine(line, i);
                if (line == null)
                    break;
                lines.Add(line);
                i += line.GetTotalLength();
            }
        }

        internal List<DocumentLine> GetLines()
        {
            return lines;
        }

        #region Fast line Splitting
        /// <summary>
        /// Creates the line that starts at the given offset
        /// </summary>
        private DocumentLine GetLine(DocumentLine previousLine, int offset)
        {
            return GetLine(previousLine, null, offset);
        }
        /// <summary>
        /// Creates the line that starts at the given offset
        /// </summary>
        private DocumentLine GetLine(DocumentLine previousLine, DocumentLine nextLine, int offset)
        {
            // An offset past the end has no line, which stops the RebuildLines loop.
            if (offset > GetTextLength())
                return null;

            // Finds the first CR or LF at or after the offset. When the offset equals the text
            // length the span is empty, so this returns -1.
            int index = FindLineBreakFrom(offset);

            if (index == -1)
            {
                // No break remains, so the line runs to the end of the text and keeps a break
                // count of 1.
                if (offset <= GetTextLength())
                    return new DocumentLine(previousLine, nextLine, offset, GetTextLength() - offset, 1);
                else
                    return null;
            }

            // A CR followed directly by LF gives a two-character break. For example, in "ab\r\ncd"
            // at offset 0 the break is found at 2, and the line gets offset 0, length 2 and count
            // 2.
            if (content[index] == '\r')
                if (index < GetTextLength() - 1 && content[index + 1] == '\n')
                    return new DocumentLine(previousLine, nextLine, offset, index - offset, 2);

            // A lone CR or a lone LF ends the line with a one-character break.
            return new DocumentLine(previousLine, nextLine, offset, index - offset, 1);
        }

        #endregion

        #region Line lookup

        /// <summary>
        /// Maps a text offset to an index in lines. It starts from a proportional guess and then
        /// walks the line links toward the offset, returning as soon as the offset falls between a
        /// line's start and end offsets, both inclusive.
        /// </summary>
        internal int FindLineIndex(int offset)
        {
            if (offset < 0)
                offset = 0;

            // Offsets at or below zero, and any offset in empty text, belong to the first line.
            if (GetTextLength() == 0 || offset == 0)
                return 0;
            // Any offset at or past the end belongs to the last line.
            if (offset >= GetTextLength())
                return lines.Count - 1;

            // Guesses the line by assuming lines of even length. For example, with 11 lines,
            // length 100 and offset 50, the guess is 10 × 0.5 = 5.
            int md = (int)((lines.Count - 1) * (1.0f * offset / GetTextLength()));

            DocumentLine curLine = lines[md];
            // The guess lies past the offset, so the walk moves backward one line at a time,
            // keeping md equal to the index of curLine.
            if (curLine.GetOffset() > offset)
            {
                curLine = curLine.GetPrevLine();
                md--;
                while (curLine != null)
                {
                    if (offset >= curLine.GetOffset() && offset <= curLine.GetEndOffset())
                        return md;
                    // Moving backward, the first line that ends before the offset is returned.
                    // This happens when the offset sits inside that line's break characters.
                    if (curLine.GetEndOffset() < offset)
                        return md;
                    curLine = curLine.GetPrevLine();
                    md--;
                }
            }
            else if (curLine.GetOffset() < offset)
            {
                // The guess starts before the offset, so the walk moves forward.
                while (curLine != null)
                {
                    if (offset >= curLine.GetOffset() && offset <= curLine.GetEndOffset())
                        return md;
                    // Moving forward, the first line that starts after the offset is returned.
                    // This happens when the offset lies inside the previous line's break.
                    if (curLine.GetOffset() > offset)
                        return md;
                    curLine = curLine.GetNextLine();
                    md++;
                }
            }
            else
            {
                return md;
            }
            // Reached only if a walk runs past the first or last line without returning.
            throw new ArgumentException("H0FpuXTJvG");
        }

        #endregion

        #region Locating Line

        /// <summary>
        /// The offset is clamped the same way FindLineIndex clamps it, so any integer offset gives
        /// a line as long as the list is not empty.
        /// </summary>
        internal DocumentLine GetLineAt(int offset)
        {
            return lines[FindLineIndex(offset)];
        }
        #endregion

        /// <summary>
        /// Shifts the offsets of the lines after the given line
        /// </summary>
        private void ShiftLinesAfter(int lineIndex, int delta)
        {
            // Resolves the index to its line object and shifts by following the next links, not by
            // position in the list.
            ShiftLinesAfter(lines[lineIndex], delta);
        }
        /// <summary>
        /// Shifts the offsets of the lines after the given line
        /// </summary>
        private void ShiftLinesAfter(DocumentLine changedLine, int delta)
        {
            // Starts at the line after the changed one, so the changed line keeps its own offset
            // and every later line moves by delta. A negative delta moves them back after a
            // removal.
            for (DocumentLine line = changedLine.GetNextLine(); line != null; line = line.GetNextLine())
            {
                line.ShiftOffsetForward(delta);
            }
        }

        /// <summary>
        /// Relies on lines never being empty, which RebuildLines ensures by always producing at
        /// least one line.
        /// </summary>
        internal DocumentLine GetLastLine()
        {
            return lines[lines.Count - 1];
        }

        internal DocumentLine GetFirstLine()
        {
            return lines[0];
        }

        #region Text Transformations Offset Calculation
        /// <summary>
        /// Adds up RelativeOffset for every entry whose LineIndex is at or before the given offset,
        /// walking the whole list each time. With no entries the result is 0.
        /// </summary>
        internal int GetMarkedLength(int offset)
        {
            LinkedListNode<Positions.MarkChange> current = textTransformations.First;

            int currOffset = 0;
            while (current != null)
            {
                if (offset >= current.Value.LineIndex)
                    currOffset += current.Value.RelativeOffset();
                current = current.Next;
            }
            return currOffset;
        }
        #endregion

        #region Text manipulation
        /// <summary>
        /// Inserts text without recording undo. It returns null for empty text. Otherwise it
        /// returns the change with the normalised text and the offset actually used, together with
        /// the line object that was replaced.
        /// </summary>
        private TextChanges.ChangeEventArgs InsertText(int offset, string text)
        {
            // check position
            if (offset < 0 || offset > GetTextLength())
                throw new ArgumentException("IavO6zjYUE");

            // An offset between the CR and LF of a pair is moved past the LF, so the insertion
            // never splits a CRLF.
            if (offset < GetTextLength())
                if (GetCharAt(offset) == '\n' && offset > 0)
                    if (GetCharAt(offset - 1) == '\r')
                        offset++;

            // Rebuilds the text with every break written as Environment.NewLine. For example,
            // "a\rb\nc" becomes "a", NewLine, "b", NewLine, "c". A null text throws at
            // text.Length.
            StringBuilder sb = new StringBuilder(text.Length);

            int endpos = 0;
            int lastpos = 0;
            while (text.Length > 0)
            {
                // Searches from lastpos, the first character after the previously copied break.
                endpos = text.IndexOfAny(LineBreakSearchArray, lastpos);
                if (endpos == -1)
                {
                    sb.Append(text, lastpos, text.Length - lastpos);
                    break;
                }
                sb.Append(text, lastpos, endpos - lastpos);

                // A CR takes a following LF with it, so CRLF becomes one NewLine rather than two.
                if (text[endpos] == '\r')
                {
                    endpos++;
                    if (endpos < text.Length && text[endpos] == '\n')
                        endpos++;
                    sb.Append(Environment.NewLine);
                }
                else if (text[endpos] == '\n')
                {
                    endpos++;
                    sb.Append(Environment.NewLine);
                }
                lastpos = endpos;
            }
            // From here on the normalised text and its length are what gets inserted, recorded and
            // counted.
            text = sb.ToString();

            // find line & position at line of offset
            int curLineNum = FindLineIndex(offset); // find line num
            DocumentLine curLine = lines[curLineNum];

            // -------------------------------------------------------------------------
            // do insertion & mark line(s) invalidated

            // text length
            int textLength = text.Length;
            // Empty text changes nothing and returns null, so InsertTextWithUndo records nothing.
            if (textLength == 0)
                return null;
            // insert in model
            content.Insert(offset, text);

            // mark change
            ShiftLinesAfter(curLine, textLength);
            // Rebuilds the edited line from its unchanged start offset. If the inserted text
            // contains a break, the new line now stops at that break and the text after it is
            // split off below.
            DocumentLine newLine = GetLine(curLineNum > 0 ? lines[curLineNum - 1] : null, curLineNum < lines.Count - 1 ? lines[curLineNum + 1] : null, lines[curLineNum].GetOffset());
            lines[curLineNum] = newLine;
            // The replacement line inherits the old line's markers, modified length and saved
            // flag, so editing a line does not clear its change state.
            newLine.CopyMarkersFrom(curLine);
            newLine.SetModifiedLength(curLine.GetModifiedLength());
            newLine.SetIsSaved(curLine.GetIsSaved());

            // During undo the inserted length is subtracted, so undoing a removal cancels the
            // count that the removal added. For example, removing 3 characters adds 3, and the
            // undo's 3-character insert brings the counter back to 0.
            if ((parent.UndoManager as UndoSupport.IUndoManager2).IsUndoing())
            {
                newLine.DecreaseModifiedLength(textLength);
                SubtractModifiedLength(textLength);
            }
            else
            {
                newLine.IncreaseModifiedLength(textLength);
                AddModifiedLength(textLength);
            }
            // ----------------------------------------------------------------------
            // add new lines & update others
            int i = curLineNum;
            // Splits off lines until the current line ends exactly where the next one begins. The
            // last line is compared with one past the text length instead of with a following
            // line. Each new line starts at the end of the one before it.
            while (i >= 0 && (i < lines.Count - 1 ? lines[i + 1].GetOffset() : (GetTextLength() + 1)) != lines[i].GetOffset() + lines[i].GetTotalLength())
            {
                i++;
                if (i < lines.Count)
                    lines.Insert(i, GetLine(lines[i - 1], lines[i], lines[i - 1].GetOffset() + lines[i - 1].GetTotalLength()));
                else
                    lines.Add(GetLine(lines[i - 1], null, lines[i - 1].GetOffset() + lines[i - 1].GetTotalLength()));

                // Lines created by an ordinary insert get a modified length one higher than the
                // length they were built with. Lines created during undo keep that length
                // unchanged.
                if (!(parent.UndoManager as UndoSupport.IUndoManager2).IsUndoing())
                {
                    DocumentLine addedLine = lines[i];
                    addedLine.SetModifiedLength(addedLine.GetModifiedLength() + 1);
                }
            }

            // Carries the old line object rather than its replacement, along with the possibly
            // moved offset.
            return new TextChanges.ChangeEventArgs(offset, text.Length, text, curLine);
        }



        /// <summary>
        /// Records undo using the offset and normalised text that InsertText actually applied,
        /// which may differ from the arguments when the offset was moved past an LF.
        /// </summary>
        internal TextChanges.ChangeEventArgs InsertTextWithUndo(int offset, string text)
        {
            TextChanges.ChangeEventArgs insertedText = InsertText(offset, text);

            if (insertedText != null)
            {
                // The text and offset come from the returned change, so undo replays the exact
                // characters that were stored.
                UndoOperations.InsertOperation undoOperation = new UndoOperations.InsertOperation(insertedText.EditText, insertedText.Offset);
                (parent.UndoManager as UndoSupport.IUndoManager2).Record(undoOperation);
            }

            return insertedText;
        }


        /// <summary>
        /// Removes text without recording undo. It returns null when there is nothing to delete.
        /// Otherwise it returns the change with a negative length, the deleted text, the old start
        /// line and the line objects that were dropped.
        /// </summary>
        private TextChanges.ChangeEventArgs RemoveText(int offset, int length)
        {
            // check if nothing to delete
            if (length == 0)
                return null;

            // check if it is the end of the text
            if (offset == GetTextLength())
                return null;

            // check position
            if (!IsValidPosition(offset))
                throw new ArgumentException("lN0dq4yvQx");
            // Past this check the whole range is known to lie inside the text.
            if (offset + length > GetTextLength())
                throw new ArgumentException(TextCodec.DecodeBase64("JwB0AGUAeAB0AEwAZQBuACcAIABpAHMAIAB0AG8AbwAgAG0AdQBjAGgAIAB0AGUAeAB0ACAAdABvACAAYgBlACAAcgBlAG0AbwB2AGUAZAA="));

            // A range that ends on the CR of a CRLF is grown by one so the pair goes together. For
            // example, in "a\r\nb", removing offset 1 with length 1 becomes length 2.
            if (offset + length < GetTextLength())
                if (GetCharAt(offset + length) == '\n')
                    if (offset + length - 1 >= 0)
                        if (GetCharAt(offset + length - 1) == '\r')
                            length++;

            // When exactly one character is being removed and the next character exists and falls
            // in U+0300 to U+036F (combining diacritical marks), that mark is removed too. Only
            // one mark is taken, and this step is skipped when the length was already grown for a
            // CRLF.
            if (length == 1 && (offset + length + 1) <= GetTextLength())
            {
                char c = GetCharAt(offset + 1);
                if (c >= '\u0300' && c <= '\u036f')
                    length++;
            }

            // The start and end lines are found before the content changes, while the offsets
            // still match the text.
            int curLineNum = FindLineIndex(offset); // line number of start
            int offEndLineNum = FindLineIndex(offset + length); // line number of end

            DocumentLine curLine = lines[curLineNum];
            LinkedList<DocumentLine> removedLines = new LinkedList<DocumentLine>();
            DocumentLine cur = curLine;
            // Collects every line after the start line up to the end line by following next links.
            // They are returned to the caller as the removed lines.
            for (int i = curLineNum + 1; i <= offEndLineNum; i++)
            {
                cur = cur.GetNextLine();
                removedLines.AddLast(cur);
            }
            // Removes those lines from the list, so the start line's later neighbours move up to
            // follow it.
            lines.RemoveRange(curLineNum + 1, offEndLineNum - curLineNum);

            // simulate deletion
            string deleted = content.ToString(offset, length);
            // The deleted text is captured before removal so it can be returned and recorded for
            // undo.
            content.Remove(offset, length);

            // mark line as Changed
            ShiftLinesAfter(curLineNum, -length);

            // Rebuilds the start line from its unchanged offset. The line now runs to the next
            // break after the deleted range, so one line covers what was merged.
            DocumentLine newLine = GetLine(curLineNum > 0 ? lines[curLineNum - 1] : null, curLineNum < lines.Count - 1 ? lines[curLineNum + 1] : null, lines[curLineNum].GetOffset());
            lines[curLineNum] = newLine;
            newLine.CopyMarkersFrom(curLine);
            newLine.SetModifiedLength(curLine.GetModifiedLength());
            newLine.SetIsSaved(curLine.GetIsSaved());

            // The counting rule matches InsertText: the count goes down while undoing and up
            // otherwise.
            if ((parent.UndoManager as UndoSupport.IUndoManager2).IsUndoing())
            {
                newLine.DecreaseModifiedLength(length);
                SubtractModifiedLength(length);
            }
            else
            {
                newLine.IncreaseModifiedLength(length);
                AddModifiedLength(length);
            }
            // The negative length marks this change as a removal for whoever receives it.
            return new TextChanges.ChangeEventArgs(offset, -length, deleted, curLine, removedLines);
        }

        /// <summary>
        /// Records the deleted text and its offset so an undo can put them back.
        /// </summary>
        internal TextChanges.ChangeEventArgs RemoveTextWithUndo(int offset, int length)
        {
            TextChanges.ChangeEventArgs retval = RemoveText(offset, length);
            if (retval != null)
            {
                // Built from the returned change, so undo uses the length after CRLF or
                // combining-mark growth.
                UndoOperations.SelectionState undoOperation = new UndoOperations.SelectionState(retval.EditText, retval.Offset);
                (parent.UndoManager as UndoSupport.IUndoManager2).Record(undoOperation);
            }

            return retval;
        }

        /// <summary>
        /// Deletes and then inserts at the same offset, refreshing the text area after each step.
        /// Both steps go into one UndoAction, so one undo reverses the whole replacement. Either
        /// out value can be null.
        /// </summary>
        internal void ReplaceText(int offset, int length, string text, out TextChanges.ChangeEventArgs inserted, out TextChanges.ChangeEventArgs deleted)
        {
            // A length of -1 means replace as many characters as the new text has.
            if (length == -1)
                length = text.Length;

            // Deleting first means the offset still refers to the original text when the insertion
            // happens.
            deleted = RemoveText(offset, length); // first: delete
            UndoOperations.SelectionState rtDelete = null;
            if (deleted != null)
                rtDelete = new UndoOperations.SelectionState(deleted.EditText, deleted.Offset);
            // The refresh after deletion is skipped when nothing was removed.
            if (parent.GetTextArea() != null && deleted != null)
                parent.GetTextArea().RefreshAtOffset(deleted);

            // Uses the undo-free InsertText so that no separate undo entry is recorded.
            inserted = InsertText(offset, text); // second: insert

            UndoOperations.InsertOperation rtInserted = null;
            if (inserted != null)
                rtInserted = new UndoOperations.InsertOperation(inserted.EditText, inserted.Offset);
            // This refresh is called even when the insert returned null.
            if (parent.GetTextArea() != null)
                parent.GetTextArea().RefreshAtOffset(inserted);

            // When neither step changed the text, nothing is recorded.
            if (rtInserted == null && rtDelete == null)
                return;
            // Combines both operations into a single undo entry.
            UndoOperations.UndoAction action = new UndoOperations.UndoAction(rtInserted, rtDelete);
            (parent.UndoManager as UndoSupport.IUndoManager2).Record(action);
        }

        /// <summary>
        /// Returns the line with one more indent level, using tabs. Each full run of tabSize spaces
        /// becomes a tab, each tab stays a tab, and one extra tab is added. For example, with
        /// tabSize 4, six spaces then "x" becomes tab, tab, two spaces, "x".
        /// </summary>
        internal string GetIndentAsTabs(int lineIndex, int tabSize)
        {
            DocumentLine line = lines[lineIndex];
            string val = GetSubstring(line.GetOffset(), line.GetLength());
            StringBuilder sb = new StringBuilder(val.Length);

            int spaceCount = 0;
            int i;
            for (i = 0; i < val.Length; i++)
            {
                // Spaces are counted until they fill a tab stop. Leftover spaces are not emitted
                // here; they are copied back later with the rest of the line.
                if (val[i] == ' ')
                {
                    spaceCount++;
                    if (spaceCount == tabSize)
                    {
                        sb.Append('\t');
                        spaceCount = 0;
                    }
                    continue;
                }
                // A tab wipes out any partial run of spaces before it, so those spaces do not
                // appear in the result.
                if (val[i] == '\t')
                {
                    sb.Append('\t');
                    spaceCount = 0;
                    continue;
                }
                // otherwise stop looping
                break;
            }

            // The added indent level.
            sb.Append('\t');

            // Copies the text from the first leftover space onward. On a line that is only
            // whitespace, leftover spaces are dropped.
            if (i < val.Length)
                sb.Append(val.Substring(i - spaceCount, val.Length - i + spaceCount));

            return sb.ToString();
        }

        /// <summary>
        /// Works like GetIndentAsTabs, but every indent level is written as tabSize spaces. For
        /// example, with tabSize 4, tab then "x" becomes eight spaces then "x".
        /// </summary>
        internal string GetIndentAsSpaces(int lineIndex, int tabSize)
        {
            DocumentLine line = lines[lineIndex];
            string val = GetSubstring(line.GetOffset(), line.GetLength());
            StringBuilder sb = new StringBuilder(val.Length);

            int spaceCount = 0;
            int i;
            for (i = 0; i < val.Length; i++)
            {
                if (val[i] == ' ')
                {
                    spaceCount++;
                    if (spaceCount == tabSize)
                    {
                        sb.Append(new string(' ', tabSize));
                        spaceCount = 0;
                    }
                    continue;
                }
                if (val[i] == '\t')
                {
                    sb.Append(new string(' ', tabSize));
                    spaceCount = 0;
                    continue;
                }
                // otherwise stop looping
                break;
            }

            // The added indent level, written as spaces.
            sb.Append(new string(' ', tabSize));

            if (i < val.Length)
                sb.Append(val.Substring(i - spaceCount, val.Length - i + spaceCount));

            return sb.ToString();
        }

        /// <summary>
        /// Converts leading whitespace to tabs like GetIndentAsTabs, but removes one indent level
        /// instead of adding one. For example, two tabs then "x" becomes one tab then "x".
        /// </summary>
        internal string GetIndentTabsTrimmed(int lineIndex, int tabSize)
        {
            DocumentLine line = lines[lineIndex];
            string val = GetSubstring(line.GetOffset(), line.GetLength());
            StringBuilder sb = new StringBuilder(val.Length);

            int spaceCount = 0;
            int i;
            for (i = 0; i < val.Length; i++)
            {
                if (val[i] == ' ')
                {
                    spaceCount++;
                    if (spaceCount == tabSize)
                    {
                        sb.Append('\t');
                        spaceCount = 0;
                    }
                    continue;
                }
                if (val[i] == '\t')
                {
                    sb.Append('\t');
                    spaceCount = 0;
                    continue;
                }
                // otherwise stop looping
                break;
            }
            // Only a converted tab can be removed. A line whose indent is shorter than one tab
            // stop keeps its leftover spaces unchanged.
            if (sb.Length >= 1 && sb[sb.Length - 1] == '\t')
                sb.Remove(sb.Length - 1, 1);

            if (i < val.Length)
                sb.Append(val.Substring(i - spaceCount, val.Length - i + spaceCount));
            return sb.ToString();
        }

        /// <summary>
        /// Converts leading whitespace to spaces like GetIndentAsSpaces, then removes one level of
        /// tabSize spaces if the converted indent holds at least that many.
        /// </summary>
        internal string GetIndentSpacesTrimmed(int lineIndex, int tabSize)
        {
            DocumentLine line = lines[lineIndex];
            string val = GetSubstring(line.GetOffset(), line.GetLength());
            StringBuilder sb = new StringBuilder(val.Length);

            int spaceCount = 0;
            int i;
            for (i = 0; i < val.Length; i++)
            {
                if (val[i] == ' ')
                {
                    spaceCount++;
                    if (spaceCount == tabSize)
                    {
                        sb.Append(new string(' ', tabSize));
                        spaceCount = 0;
                    }
                    continue;
                }
                if (val[i] == '\t')
                {
                    sb.Append(new string(' ', tabSize));
                    spaceCount = 0;
                    continue;
                }
                // otherwise stop looping
                break;
            }

            // remove whitespaces
            if (sb.Length >= tabSize &&
                char.IsWhiteSpace(sb[sb.Length - tabSize]))
                sb.Remove(sb.Length - tabSize, tabSize);

            // The remaining text, including leftover spaces, follows the reduced indent.
            if (i < val.Length)
                sb.Append(val.Substring(i - spaceCount, val.Length - i + spaceCount));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the offset of the first character in the line that is neither a space nor a tab,
        /// or the line's end offset if there is none.
        /// </summary>
        internal int GetIndentEnd(int lineIndex)
        {
            DocumentLine line = lines[lineIndex];
            int retval = line.GetOffset();
            while (retval < line.GetEndOffset())
            {
                char c = GetCharAt(retval);
                if (c != ' ' && c != '\t')
                    break;
                retval++;
            }
            return retval;
        }

        internal int GetTextLength()
        {
            return content.Length;
        }

        internal string GetText()
        {
            return GetSubstring(0, GetTextLength());
        }

        internal string GetTextInRange(RenteTix.TextRange range)
        {
            return GetSubstring(range.Offset, range.Length);
        }

        /// <summary>
        /// Checks that the whole range lies within the text before copying, and throws
        /// ArgumentOutOfRangeException otherwise. A range ending exactly at the text length is
        /// allowed.
        /// </summary>
        internal string GetSubstring(int offset, int length)
        {
            if (offset < 0 || offset > GetTextLength())
                throw new ArgumentOutOfRangeException("W4dBfG9g4f", ("cqQZMwLMz1"));
            if (length < 0 || offset + length > GetTextLength())
                throw new ArgumentOutOfRangeException("jjXnVacGPL", TextCodec.DecodeBase64("VABlAHgAdAAgAHMAZQBnAG0AZQBuAHQAIABlAHgAYwBlAGUAZABzACAAZABvAGMAdQBtAGUAbgB0ACAAbABpAG0AaQB0AHMA"));

            return content.ToString(offset, length);
        }

        /// <summary>
        /// No bounds check is made here; an out-of-range offset throws from the StringBuilder
        /// indexer.
        /// </summary>
        internal char GetCharAt(int offset)
        {
            return content[offset];
        }



        /// <summary>
        /// Returns the absolute offset of the next CR or LF at or after the offset, or -1 if there
        /// is none.
        /// </summary>
        internal int FindLineBreakFrom(int offset)
        {
            return FindAnyFrom(LineBreakSearchArray, offset);
        }

        internal int FindLineBreakIn(int offset, int length)
        {
            return FindAnyInSpan(LineBreakSearchArray, offset, length);
        }

        internal int FindAnyInText(char[] chars)
        {
            return FindAnyInSpan(chars, 0, GetTextLength());
        }

        internal int FindAnyInRange(char[] chars, RenteTix.TextRange range)
        {
            return FindAnyInSpan(chars, range.Offset, range.Length);
        }

        /// <summary>
        /// Searches from the offset to the end. An offset equal to the text length gives an empty
        /// span and so returns -1.
        /// </summary>
        internal int FindAnyFrom(char[] chars, int offset)
        {
            return FindAnyInSpan(chars, offset, GetTextLength() - offset);
        }

        /// <summary>
        /// Scans the span from left to right and returns the first absolute position whose
        /// character is in chars, or -1. The span is not clamped, so it must lie inside the text.
        /// </summary>
        internal int FindAnyInSpan(char[] chars, int offset, int length)
        {
            for (int position = offset; position < offset + length; position++)
            {
                char current = content[position];
                int index = 0;
                for (; index < chars.Length; index++)
                {
                    if (chars[index] == current)
                        break;
                }
                if (index < chars.Length)
                    return position;
            }
            return -1;
        }

        /// <summary>
        /// Naive backward search that returns the start of the last match lying wholly inside the
        /// range, or -1. For example, searching "abcabc" for "bc" compares from offset 5 back to 4
        /// and returns 4. With ignoreCase, both sides are compared in upper case.
        /// </summary>
        internal int SearchBackward(string text, RenteTix.TextRange range, bool ignoreCase)
        {
            int i;
            int j;
            if (ignoreCase)
            {
                text = text.ToUpperInvariant();
                for (i = range.End - 1; i >= range.Offset; i--)
                {
                    // Matches the pattern from its last character to its first, moving i left as j
                    // goes down.
                    for (j = text.Length - 1;
                         i >= range.Offset && j >= 0;
                         i--, j--)
                    {
                        if (char.ToUpperInvariant(content[i]) != text[j])
                        {
                            // Puts i back to the candidate end it started from. The outer i-- then
                            // tries the position one to the left.
                            i += text.Length - 1 - j;
                            break;
                        }
                    }
                    // After a full match, i is one left of the match start.
                    if (j == -1)
                        return i + 1;
                }
            }
            else
            {
                for (i = range.End - 1; i >= range.Offset; i--)
                {
                    for (j = text.Length - 1;
                         i >= range.Offset && j >= 0;
                         i--, j--)
                    {
                        if (content[i] != text[j])
                        {
                            i += text.Length - 1 - j;
                            break;
                        }
                    }
                    if (j == -1)
                        return i + 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Searches the range from 0 up to end, not including end.
        /// </summary>
        internal int FindLastIndex(string text, int end)
        {
            return SearchBackward(text, RenteTix.TextRange.Build(0, end), false);
        }

        internal int FindLastIndexCase(string text, int end, bool ignoreCase)
        {
            return SearchBackward(text, RenteTix.TextRange.Build(0, end), ignoreCase);
        }

        /// <summary>
        /// The span ends at start. For example, start 10 and length 4 searches offsets 7 to 10.
        /// </summary>
        internal int SearchBackwardInSpan(string text, int start, int length, bool ignoreCase)
        {
            return SearchBackward(text, new RenteTix.TextRange(start - length + 1, length), ignoreCase);
        }

        /// <summary>
        /// Naive forward search that returns the start of the first match lying wholly inside the
        /// range, or -1. For example, searching "abcabc" for "bc" fails at 0 and returns 1.
        /// </summary>
        internal int SearchForward(string text, RenteTix.TextRange range, bool ignoreCase)
        {
            int i;
            if (ignoreCase)
            {
                text = text.ToUpperInvariant();
                for (i = range.Offset; i < range.End; i++)
                {
                    int j;
                    for (j = 0; i < range.End && j < text.Length; i++, j++)
                    {
                        if (char.ToUpperInvariant(content[i]) != text[j])
                        {
                            // Puts i back to the candidate start. The outer i++ then tries the
                            // next position.
                            i -= j;
                            break;
                        }
                    }
                    // A partial match cut off by the end of the range fails this test, so matches
                    // never cross the range end.
                    if (j == text.Length)
                        return i - text.Length;
                }
            }
            else
            {
                for (i = range.Offset; i < range.End; i++)
                {
                    int j;
                    for (j = 0; i < range.End && j < text.Length; i++, j++)
                    {
                        if (content[i] != text[j])
                        {
                            i -= j;
                            break;
                        }
                    }
                    if (j == text.Length)
                        return i - text.Length;
                }
            }
            return -1;
        }

        /// <summary>
        /// Searches from start to the end of the text.
        /// </summary>
        internal int FindIndex(string text, int start)
        {
            return SearchForward(text, RenteTix.TextRange.Build(start, GetTextLength()), false);
        }

        internal int FindIndexCase(string text, int start, bool ignoreCase)
        {
            return SearchForward(text, RenteTix.TextRange.Build(start, GetTextLength()), ignoreCase);
        }

        /// <summary>
        /// Unlike SearchBackwardInSpan, this span starts at start and runs forward.
        /// </summary>
        internal int SearchForwardInSpan(string text, int start, int length, bool ignoreCase)
        {
            return SearchForward(text, new RenteTix.TextRange(start, length), ignoreCase);
        }

        /// <summary>
        /// Runs the regex on a copy of the range only, so anchors such as ^ match at the range
        /// start and lookarounds cannot see outside it. The match index is moved back into document
        /// offsets.
        /// </summary>
        internal RenteTix.TextRange MatchRegex(Regex regex, RenteTix.TextRange range)
        {
            // On success the result is shifted by range.Offset. For example, a match at 3 within a
            // range at 100 becomes offset 103.
            Match match = regex.Match(GetTextInRange(range));
            // if a match is found
            if (match.Success)
                return new RenteTix.TextRange(match.Index + range.Offset, match.Length);
            // return an error TextRange
            return RenteTix.TextRange.Empty;
        }

        internal RenteTix.TextRange MatchRegexInSpan(Regex regex, int start, int length)
        {
            return MatchRegex(regex, new RenteTix.TextRange(start, length));
        }

        internal RenteTix.TextRange MatchRegexFrom(Regex regex, int start)
        {
            return MatchRegex(regex, RenteTix.TextRange.Build(start, GetTextLength()));
        }

        /// <summary>
        /// Returns every match in document offsets, in the order the regex finds them. No matches
        /// gives an empty array.
        /// </summary>
        internal RenteTix.TextRange[] MatchAllRegex(Regex regex, RenteTix.TextRange range)
        {
            MatchCollection matches = regex.Matches(GetTextInRange(range));
            RenteTix.TextRange[] result = new RenteTix.TextRange[matches.Count];
            int index = 0;
            foreach (Match match in matches)
            {
                result[index++] = new RenteTix.TextRange(match.Index + range.Offset, match.Length);
            }
            return result;
        }

        /// <summary>
        /// Collects all matches in the range and keeps only the last one. The same substring rules
        /// apply as in MatchRegex.
        /// </summary>
        internal RenteTix.TextRange LastMatchRegex(Regex regex, RenteTix.TextRange range)
        {
            MatchCollection matches = regex.Matches(GetTextInRange(range));
            if (matches.Count > 0)
            {
                // return the last match
                Match lastMatch = matches[matches.Count - 1];
                return new RenteTix.TextRange(lastMatch.Index + range.Offset, lastMatch.Length);
            }

            // return an error TextRange
            return RenteTix.TextRange.Empty;
        }

        /// <summary>
        /// Like SearchBackwardInSpan, the span ends at start and reaches back length characters.
        /// </summary>
        internal RenteTix.TextRange LastMatchRegexInSpan(Regex regex, int start, int length)
        {
            return LastMatchRegex(regex, new RenteTix.TextRange(start - length + 1, length));
        }

        /// <summary>
        /// Searches the range from 0 up to end, not including end.
        /// </summary>
        internal RenteTix.TextRange LastMatchRegexTo(Regex regex, int end)
        {
            return LastMatchRegex(regex, RenteTix.TextRange.Build(0, end));
        }

        /// <summary>
        /// Returns 0 when the text at the offset equals suffix, and -1 when it differs or suffix
        /// would run past the end. It does not return a position. An empty suffix always gives 0.
        /// </summary>
        internal int MatchTextAt(int offset, string suffix, bool ignoreCase)
        {
            int endpos;
            int j;
            int i;
            if (ignoreCase)
            {
                endpos = suffix.Length + offset;
                if (endpos > GetTextLength())
                    return -1;

                j = offset;
                i = 0;
                while (j < endpos)
                {
                    if (char.ToUpperInvariant(GetCharAt(j)) != char.ToUpperInvariant(suffix[i]))
                        return -1;
                    j++;
                    i++;
                }
                // All characters matched, comparing each pair in upper case.
                return 0; // match
            }
            else
            {
                endpos = suffix.Length + offset;
                if (endpos > GetTextLength())
                    return -1;

                j = offset;
                i = 0;
                while (j < endpos)
                {
                    if (GetCharAt(j) != suffix[i])
                        return -1;
                    j++;
                    i++;
                }
                return 0; // match
            }
        }
        #endregion

        #region Checking position
        /// <summary>
        /// A valid position lies between 0 and the text length inclusive and is not between the CR
        /// and LF of a pair.
        /// </summary>
        internal bool IsValidPosition(int offset)
        {
            if (offset < 0)
                return false;
            if (offset > GetTextLength())
                return false;

            // An offset on an LF that follows a CR would split the pair.
            if (offset < GetTextLength())
                if (GetCharAt(offset) == '\n')
                    if (offset > 0)
                        if (GetCharAt(offset - 1) == '\r')
                            return false;
            return true;
        }
        #endregion

        /// <summary>
        /// Returns the in-line positions where a word or punctuation token starts, always ending
        /// with the line length. Letters, digits and underscores make words, each punctuation
        /// character is its own token, and whitespace joins the token before it. For example, "ab,
        /// cd" gives 2, 4 and 6.
        /// </summary>
        internal List<int> GetWordBreaks(DocumentLine line)
        {
            int lineStart = line.GetOffset();
            int lineLength = line.GetLength();
            List<int> breaks = new List<int>();
            if (lineLength > 0)  // if the text has a length > 0
            {
                // The first character only sets the starting state. Whitespace also counts as not
                // being a word character, and position 0 is never listed.
                bool inPunctuation = !char.IsLetterOrDigit(GetCharAt(lineStart)) && !(GetCharAt(lineStart) == '_');
                bool inWhitespace = char.IsWhiteSpace(GetCharAt(lineStart));
                for (int i = 1; i < lineLength; i++)
                {
                    char c = GetCharAt(lineStart + i);
                    // A combining mark takes the class of the character before it, so accented
                    // letters do not break a word.
                    if ((lineStart + i) > 0)
                        if (c >= '\u0300' && c <= '\u036f')
                            c = GetCharAt(lineStart + i - 1);
                    // A word character starts a new token only after whitespace or punctuation.
                    if (char.IsLetterOrDigit(c) || c == '_')
                    {
                        if (inPunctuation || inWhitespace)
                        {
                            breaks.Add(i);
                            inPunctuation = false;
                            inWhitespace = false;
                        }
                    }
                    else if (char.IsWhiteSpace(c))
                        inWhitespace = true;
                    else
                    {
                        // Every punctuation character adds a break, even when it follows other
                        // punctuation.
                        breaks.Add(i);
                        inPunctuation = true;
                        inWhitespace = false;
                    }
                }
            }
            // The line length is always the last entry, which gives the word searches an end
            // guard.
            breaks.Add(lineLength);
            return breaks;
        }

        /// <summary>
        /// Gets the next word boundary.
        /// </summary>
        /// <param name="caretPosition">A text offset.</param>
        /// <returns></returns>
        internal Cursor2 GetNextWordStart(Cursor2 caretPosition)
        {
            // Moves to the next token start after the caret. At the end of a line it jumps to the
            // start of the next line, and stops there unless that line begins with whitespace.
            DocumentLine line = GetLineAt(caretPosition.Offset());

            if (caretPosition.Offset() == (line.GetOffset() + line.GetLength()))
            {
                line = line.GetNextLine();
                if (line != null)
                {
                    caretPosition = new Cursor2(line.GetOffset());

                    // A break character counts as whitespace here, so an empty next line does not
                    // return early and is handled by the break search below.
                    if (caretPosition.Offset() < GetTextLength() && !char.IsWhiteSpace(GetCharAt(caretPosition.Offset())))
                        return caretPosition;
                }
            }

            // Only reached when the caret is at the end of the last line, and then the caret is
            // returned unchanged.
            if (line == null)
                return caretPosition;

            // find all words in line
            List<int> breaks = GetWordBreaks(line);

            // find in line, with end guard at line end
            for (int i = 0; i < breaks.Count; i++)
            {
                // Returns the first break after the caret. For example, moving from a line start
                // of "  foo" gives breaks 2 and 5, so the caret goes to offset 2 of that line.
                if (breaks[i] > caretPosition.Offset() - line.GetOffset())
                    return new Cursor2(line.GetOffset() + breaks[i]);
            }
            // Reached only when the caret is at or past the last break.
            return new Cursor2(line.GetOffset() + line.GetLength());
        }

        /// <summary>
        /// Gets the previous word boundary.
        /// </summary>
        /// <param name="caretPosition">A text offset.</param>
        /// <returns></returns>
        internal Cursor2 GetPreviousWordStart(Cursor2 caretPosition)
        {
            // Moves to the token start before the caret. At the start of a line it jumps to the
            // end of the previous line.
            DocumentLine line = GetLineAt(caretPosition.Offset());

            if (caretPosition.Offset() == line.GetOffset())
            {
                line = line.GetPrevLine();
                if (line != null)
                {
                    caretPosition = new Cursor2
                                        (line.GetOffset() + line.GetLength());

                    // When the previous line ends with a letter or digit the caret stops at that
                    // line's end. An underscore does not count here, unlike in GetWordBreaks.
                    if (caretPosition.Offset() > 0 && char.IsLetterOrDigit(GetCharAt(caretPosition.Offset() - 1)))
                        return caretPosition;
                }
            }

            if (line == null)
                return caretPosition;

            // find all words in line
            List<int> breaks = GetWordBreaks(line);

            // find in line, with beginning guard at line start
            for (int i = breaks.Count - 1; i >= 0; i--)
            {
                // Returns the last break before the caret. For example, from the end of "ab, cd",
                // with breaks 2, 4 and 6, the caret goes to 4.
                if (breaks[i] < caretPosition.Offset() - line.GetOffset())
                    return new Cursor2(line.GetOffset() + breaks[i]);
            }
            // No break lies before the caret, so the line start is used.
            return new Cursor2(line.GetOffset());
        }

        /// <summary>
        /// Locates word around position
        /// </summary>
        internal RenteTix.TextRange GetWordRange(Cursor2 caretPosition)
        {
            // Returns the token containing the caret as an absolute range, or null on an empty
            // line.
            DocumentLine line = GetLineAt(caretPosition.Offset());

            int lineStart = line.GetOffset();
            int lineLength = line.GetLength();
            if (lineLength == 0)
                return null;

            int wordStart = 0;
            int wordEnd = lineLength;
            List<int> breaks = GetWordBreaks(line);

            bool foundPos = false;
            for (int i = 0; i < breaks.Count; i++)
            {
                // The first break past the caret closes the token, and the break before it, or the
                // line start, opens it. For example, in "ab, cd" with the caret at 1, the range is
                // 0 to 2.
                if (breaks[i] > caretPosition.Offset() - line.GetOffset())
                {
                    if (i == 0)
                        wordStart = 0;
                    else
                        wordStart = breaks[i - 1];
                    wordEnd = breaks[i];
                    // When the chosen span is a single whitespace character and is not the first
                    // span, the span before it is used instead.
                    if (wordEnd - wordStart == 1 && char.IsWhiteSpace(GetCharAt(lineStart + wordStart)) && i > 0)
                    {
                        if (i <= 1)
                            wordStart = 0;
                        else
                            wordStart = breaks[i - 2];
                        wordEnd = breaks[i - 1];
                    }
                    foundPos = true;
                    break;
                }
            }
            // A caret at the line end picks the last token. For example, in "ab, cd" the range is
            // 4 to 6.
            if (!foundPos)
            {
                if (breaks.Count > 1)
                    wordStart = breaks[breaks.Count - 2];
                else
                    wordStart = 0;
                wordEnd = lineLength;
            }
            return RenteTix.TextRange.Build(line.GetOffset() + wordStart, line.GetOffset() + wordEnd);
        }

        /// <summary>
        /// Resets every line's modified length and saved flag, sets the counter to zero, raises
        /// ModifiedChanged if it was nonzero, and asks the text area to redraw the line marks.
        /// </summary>
        internal void ClearChangeMarks()
        {
            for (DocumentLine line = GetFirstLine(); line != null; line = line.GetNextLine())
            {
                if (line.HasModifiedLength() || line.GetIsSaved())
                {
                    line.SetModifiedLength(0);
                    line.SetIsSaved(false);
                }
            }
            if (modifiedLength != 0)
            {
                modifiedLength = 0;
                OnModifiedChanged();
            }
            if (parent.GetTextArea() != null)
                parent.GetTextArea().MarkVisibleLines();
        }

        /// <summary>
        /// Lines with modified length are switched to the saved state and their length is cleared.
        /// Lines without it keep their current saved flag. The counter is then zeroed in the same
        /// way as ClearChangeMarks.
        /// </summary>
        internal void SetChangeMarks()
        {
            for (DocumentLine line = GetFirstLine(); line != null; line = line.GetNextLine())
            {
                if (line.HasModifiedLength())
                {
                    line.SetModifiedLength(0);
                    line.SetIsSaved(true);
                }
            }
            if (modifiedLength != 0)
            {
                modifiedLength = 0;
                OnModifiedChanged();
            }
            if (parent.GetTextArea() != null)
                parent.GetTextArea().MarkVisibleLines();
        }

        /// <summary>
        /// This is a net count, not a real comparison with saved text. For example, typing two
        /// characters and then deleting them normally leaves 4, so the buffer still counts as
        /// modified.
        /// </summary>
        internal bool IsModified()
        {
            return (modifiedLength != 0);
        }

        #endregion
        /// <summary>
        /// Raised when the modified state changes
        /// </summary>
        internal event EventHandler ModifiedChanged
        {
            // The Synchronized attribute locks these accessors on the instance, so concurrent
            // subscribe and unsubscribe calls do not race each other.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { modifiedChanged += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { modifiedChanged -= value; }
        }

        /// <summary>
        /// Does nothing when no handlers are attached.
        /// </summary>
        private void OnModifiedChanged()
        {
            if (modifiedChanged != null)
                modifiedChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears all change marks, including saved flags, in the same way as ClearChangeMarks.
        /// </summary>
        internal void AcceptChanges()
        {
            ClearChangeMarks();
        }

        /// <summary>
        /// Raises ModifiedChanged only when the counter crosses zero. For example, adding 5 to 3
        /// raises nothing, while adding 2 to 0 raises it.
        /// </summary>
        private void AddModifiedLength(int length)
        {
            bool wasModified = IsModified();
            modifiedLength += length;
            if (wasModified != IsModified())
                OnModifiedChanged();
        }
        /// <summary>
        /// Raises ModifiedChanged only when the counter crosses zero. For example, subtracting 3
        /// from 3 reaches 0 and raises it.
        /// </summary>
        private void SubtractModifiedLength(int length)
        {
            bool wasModified = IsModified();
            modifiedLength -= length;
            if (wasModified != IsModified())
                OnModifiedChanged();
        }
    }
}
