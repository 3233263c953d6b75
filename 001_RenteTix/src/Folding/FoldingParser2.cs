/*
 * Scans the whole text in one pass and builds a linked chain of folding markers. Each brace block
 * or block comment opens a FoldingSection, which is pushed on a stack. Its matching end pops the
 * stack and adds a ClosingMarker after the last marker. Line comments, string literals and
 * character literals are skipped, so braces and slashes inside them start nothing. A depth counter
 * limits folds to the outer nesting levels. Parse reports success only when the scan reached the
 * end, was not cancelled and left no section open.
 */
using System.Collections.Generic;
using RenteTix;
using FoldingCore;
using Markers;
using Markers2;
using Markers3;

namespace Folding
{
  internal class FoldingParser2 : FoldingManager
  {
    public FoldingParser2(TextBox textBox)
      : base(textBox)
    {
      this.foldingCharacters = new [] { '}', '{', '/', '*', '\r', '\n', '#' };
    }

    /// <summary>
    /// firstFolder is by ref: if it is null, the first section created becomes the head of the
    /// chain; otherwise new markers are linked after lastFolder, which starts at the passed-in
    /// head.
    /// </summary>
    protected override bool Parse(ref LinkedMarker firstFolder)
    {
      TextRange textRange = TextRange.Build(0, this.GetLineTree().GetTextLength());
      int offset = textRange.Offset;
      Stack<FoldingSection> folderStack = new Stack<FoldingSection>();
      LinkedMarker lastFolder = firstFolder;
      // depth counts braces seen but not yet closed; it is checked before it changes. With
      // namespace, class and method braces, the first two fold (depth 0 and 1) and the method's
      // brace at depth 2 does not.
      int depth = 0;
      while (offset < this.GetLineTree().GetTextLength() && !this.cancelRequested)
      {
        char current = this.GetLineTree().GetCharAt(offset);
        // Two-character checks run only while a following character exists.
        if (offset < this.GetLineTree().GetTextLength() - 1)
        {
          char next = this.GetLineTree().GetCharAt(offset + 1);
          if (current == '/' && next == '/')
          {
            // A line comment is skipped up to its line break; with no break left, offset jumps to
            // the end, which also ends the loop.
            offset = this.GetLineTree().FindLineBreakFrom(offset + 2);
            if (offset == -1)
              offset = this.GetLineTree().GetTextLength();
            ++offset;
            if (offset < this.GetLineTree().GetTextLength() - 1 && current == '\n')
              ++offset;
            continue;
          }
          else if (current == '/' && next == '*')
          {
            // A comment fold is opened only at depth 2 or less; its label is the rest of the line
            // after the two opening characters.
            if (depth <= 2)
            {
              int lineEnd = this.GetLineTree().FindLineBreakFrom(offset + 2);
              string section = this.GetLineTree().GetTextInRange(TextRange.Build(offset + 2, lineEnd > -1 ? lineEnd : this.GetLineTree().GetTextLength()));
              FoldingSection header;
              if (firstFolder == null)
              {
                header = new FoldingSection(this, offset, section);
                firstFolder = header;
              }
              else
              {
                header = new FoldingSection(this, lastFolder, offset, section);
              }
              lastFolder = header;
              folderStack.Push(header);
            }
            offset += 2;
            // If the searched string is not found, the loop breaks with offset short of the end,
            // so Parse returns false.
            int commentEnd = this.GetLineTree().FindIndex(TextCodec.DecodeBase64("KgAvAA=="), offset);
            if (commentEnd == -1)
              break;
            // The push above and this pop share the same depth condition with depth unchanged, so
            // this pops the header just pushed; its closing marker sits two characters past the
            // match.
            if (depth <= 2 && folderStack.Count > 0)
            {
              FoldingSection openFolding = folderStack.Pop();
              if (openFolding != null)
              {
                ClosingMarker marker = new ClosingMarker(this, lastFolder, commentEnd + 2, openFolding);
                lastFolder = marker;
              }
            }
            offset = commentEnd + 2;
            continue;
          }
        }
        // A string literal is skipped to the next quote or line break; not finding one ends the
        // scan and makes Parse fail.
        if (current == '"')
        {
          offset = this.GetLineTree().FindAnyFrom(new []
          {
            '"',
            '\r',
            '\n'
          }, offset + 1);
          if (offset == -1)
            break;
          ++offset;
          // After stepping past the stop character, a following '\n' is also skipped so a CRLF
          // pair is passed as one.
          if (offset < this.GetLineTree().GetTextLength() - 1 && this.GetLineTree().GetCharAt(offset) == '\n')
            ++offset;
        }
        else
        {
          // A character literal spans 3 characters, or 4 with a backslash escape; e.g. 'a' at
          // offset 10 expects a quote at 12. Anything else stops the scan.
          if (current == '\'')
          {
            if (offset < this.GetLineTree().GetTextLength() - 1 && this.GetLineTree().GetCharAt(offset + 1) != '\\')
              offset += 2;
            else
              offset += 3;
            if (offset >= this.GetLineTree().GetTextLength() || this.GetLineTree().GetCharAt(offset) != '\'')
              break;
          }
          if (current == '{')
          {
            if (depth <= 1)
            {
              int start;
              // Walks back over spaces and line breaks so the fold begins right after the previous
              // token; e.g. in "class A\r\n{" it starts just after 'A'.
              for (start = offset - 1; start > 0; --start)
              {
                char previous = this.GetLineTree().GetCharAt(start);
                if (previous != ' ' && previous != '\n' && previous != '\r')
                  break;
              }
              FoldingSection folding;
              if (firstFolder == null)
              {
                folding = new FoldingSection(this, start + 1, TextCodec.DecodeBase64("LgAuAC4A"));
                firstFolder = folding;
              }
              else
              {
                folding = new FoldingSection(this, lastFolder, start + 1, TextCodec.DecodeBase64("LgAuAC4A"));
              }
              lastFolder = folding;
              // The Tag is compared on '}' so a brace only closes a section that this branch
              // created.
              folding.Tag = TextCodec.DecodeBase64("ewA=");
              folderStack.Push(folding);
            }
            ++depth;
          }
          else if (current == '}')
          {
            --depth;
            // The closing marker goes at offset + 1, just after the brace; braces deeper than
            // level 1 change depth only.
            if (depth <= 1 && folderStack.Count > 0)
            {
              FoldingSection openFolding = folderStack.Pop();
              if (openFolding != null && openFolding.Tag == TextCodec.DecodeBase64("ewA="))
              {
                ClosingMarker marker = new ClosingMarker(this, lastFolder, offset + 1, openFolding);
                lastFolder = marker;
              }
            }
          }
          // Jumps to the next character this loop reacts to; none left means the end of the text.
          offset = this.GetLineTree().FindAnyInRange(new []
          {
            '{',
            '}',
            '"',
            '/',
            '\''
          }, TextRange.Build(offset + 1, textRange.End));
          if (offset == -1)
            offset = this.GetLineTree().GetTextLength();
        }
      }
      // Any unclosed section on the stack also counts as a failed parse.
      if (this.cancelRequested || offset < this.GetLineTree().GetTextLength() || folderStack.Count > 0)
        return false;
      return true;
    }
  }
}
