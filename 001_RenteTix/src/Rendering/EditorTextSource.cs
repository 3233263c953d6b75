/*
 * Feeds WPF's TextFormatter the runs of one document line, with indexes counted from the line's
 * start. GetTextRun tries its cases in order: end of document, a fold at the position unless
 * folding is off, a CRLF pair, a single line break, and then a text run. The text run is plain
 * when there is no language mode, or comes from the input handler and is cached. The run is then
 * cut at the line's modifier spans so each part can carry its own format.
 */
using System;
using System.Globalization;
using System.Windows.Media.TextFormatting;
using Document;
using Formatting;
using TextModifier = Document.TextModifier;
using Markers3;

namespace Rendering
{
  internal class EditorTextSource : TextSource
  {
    private DocumentLine line;
    /// <summary>
    /// The last run taken from the input handler and the absolute offset where it ends; later
    /// requests inside it reuse its properties.
    /// </summary>
    private TextCharacters cachedRun;
    private int cachedRunEnd;
    private bool noFolding;
    private RenteTix.TextBox textBox;

    public EditorTextSource(RenteTix.TextBox textBox, DocumentLine textLine)
      : this(textBox, textLine, false)
    {
    }

    public EditorTextSource(RenteTix.TextBox textBox, DocumentLine textLine, bool noFolding)
    {
      this.textBox = textBox;
      this.line = textLine;
      this.noFolding = noFolding;
    }

    public override TextSpan<CultureSpecificCharacterBufferRange> GetPrecedingText(int offset)
    {
      // Returns the first offset characters of the line as the preceding text.
      CharacterBufferRange characterBufferRange = new CharacterBufferRange(textBox.GetDocumentLines().GetSubstring(line.GetOffset(), offset), 0, offset);
      return new TextSpan<CultureSpecificCharacterBufferRange>(offset, new CultureSpecificCharacterBufferRange(CultureInfo.CurrentUICulture, characterBufferRange));
    }

    public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index)
    {
      // Always throws; this source does not map text effect indexes.
      throw new Exception(TextCodec.DecodeBase64("VABoAGUAIABtAGUAdABoAG8AZAAgAG8AcgAgAG8AcABlAHIAYQB0AGkAbwBuACAAaQBzACAAbgBvAHQAIABpAG0AcABsAGUAbQBlAG4AdABlAGQALgA="));
    }

    public override TextRun GetTextRun(int index)
    {
      int offset = line.GetOffset() + index;
      if (offset < 0)
        throw new ArgumentOutOfRangeException(TextCodec.DecodeBase64("dABlAHgAdABTAG8AdQByAGMAZQBDAGgAYQByAGEAYwB0AGUAcgBJAG4AZABlAHgA"), TextCodec.DecodeBase64("VgBhAGwAdQBlACAAbQB1AHMAdAAgAGIAZQAgAGcAcgBlAGEAdABlAHIAIAB0AGgAYQBuACAAMAAuAA=="));
      if (offset >= textBox.GetDocumentLines().GetTextLength())
      {
        cachedRun = null;
        textBox.GetInputHandler().ResetCachedRun();
        // Past the end of the document the cache is dropped and a one-character paragraph end is
        // returned.
        return new TextEndOfParagraph(1);
      }
      if (textBox.GetFolding() != null && !noFolding)
      {
        FoldingSection folding;
        int startIndex;
        if (textBox.GetFolding().TryGetFoldingAt(offset, out folding, out startIndex))
        {
          textBox.GetInputHandler().ResetCachedRun();
          return folding.GetCharacters(startIndex, textBox.GetTextArea().GetTextLayoutContext().DefaultTextRunProperties, textBox.GetTextArea().GetTextLayoutContext().FlowDirection, textBox.GetFolding().GetCollapsedFolderBackground(), textBox.GetFolding().GetCollapsedFolderForeground(), textBox.GetFolding().GetCollapsedFolderBorderBrush());
        }
      }
      // A CRLF pair becomes one end-of-line run of length 2, and the cache is dropped.
      if (offset < textBox.GetDocumentLines().GetTextLength() - 1 && textBox.GetDocumentLines().GetCharAt(offset) == '\r' && textBox.GetDocumentLines().GetCharAt(offset + 1) == '\n')
      {
        cachedRun = null;
        textBox.GetInputHandler().ResetCachedRun();
        return new TextEndOfLine(2);
      }
      if (textBox.GetDocumentLines().GetCharAt(offset) == '\r' || textBox.GetDocumentLines().GetCharAt(offset) == '\n')
      {
        textBox.GetInputHandler().ResetCachedRun();
        return new TextEndOfLine(1);
      }
      TextCharacters run = null;
      int runLength = 0;
      if (textBox.LanguageMode == RenteTix.LanguageModes.None)
      {
        run = new TextCharacters(textBox.GetDocumentLines().GetSubstring(offset, this.line.GetEndOffset() - offset), textBox.GetTextArea().GetTextLayoutContext().DefaultTextRunProperties);
        runLength = run.Length;
      }
      else if (cachedRun != null && cachedRunEnd > offset)
      {
        runLength = cachedRunEnd - offset;
        run = new TextCharacters(textBox.GetDocumentLines().GetSubstring(offset, runLength), cachedRun.Properties);
      }
      else
      {
        run = textBox.GetInputHandler().GetTextCharacters(line, offset);
        cachedRun = run;
        runLength = run.Length;
        cachedRunEnd = offset + runLength;
      }
      // A span covering index ends the run at the span's inclusive end: an end of 12 at index 10
      // gives 3 characters, capped at the run length.
      TextModifier modifier = this.line.FindSpanAt(index);
      if (modifier != null && run != null)
      {
        textBox.GetInputHandler().ResetCachedRun();
        RunProperties runProperties = modifier.ApplyFormat(run.Properties);
        return new TextCharacters(textBox.GetDocumentLines().GetSubstring(offset, Math.Min(modifier.GetEnd() - index + 1, runLength)), runProperties);
      }
      // Otherwise the run stops just before the next span: a start of 20 at index 15 gives 5
      // characters.
      TextModifier nextModifier = this.line.FindFirstSpanAfter(index);
      if (nextModifier != null && run != null)
      {
        textBox.GetInputHandler().ResetCachedRun();
        return new TextCharacters(textBox.GetDocumentLines().GetSubstring(offset, Math.Min(nextModifier.GetStart() - index, runLength)), run.Properties);
      }
      return run;
    }

    private char GetCharAt(int offset)
    {
      return textBox.GetDocumentLines().GetCharAt(offset);
    }
  }
}
