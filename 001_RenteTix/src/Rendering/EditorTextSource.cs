using System;
using System.Globalization;
using System.Windows.Media.TextFormatting;
using Document;
using TPXySnY37cCCStnUVn;
using xT7qwMQjPmTa8YFK4tp;
using ZowCn4QfUVcDbUonbq3;

namespace Rendering
{
  internal class EditorTextSource : TextSource
  {
    private DocumentLine line;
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
      CharacterBufferRange characterBufferRange = new CharacterBufferRange(textBox.GetDocumentLines().ABMZhkyRK(0, offset), 0, offset);
      return new TextSpan<CultureSpecificCharacterBufferRange>(offset, new CultureSpecificCharacterBufferRange(CultureInfo.CurrentUICulture, characterBufferRange));
    }

    public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index)
    {
      throw new Exception(TextCodec.DecodeBase64("VABoAGUAIABtAGUAdABoAG8AZAAgAG8AcgAgAG8AcABlAHIAYQB0AGkAbwBuACAAaQBzACAAbgBvAHQAIABpAG0AcABsAGUAbQBlAG4AdABlAGQALgA="));
    }

    public override TextRun GetTextRun(int index)
    {
      int offset = line.GetOffset() + index;
      if (offset < 0)
        throw new ArgumentOutOfRangeException(TextCodec.DecodeBase64("dABlAHgAdABTAG8AdQByAGMAZQBDAGgAYQByAGEAYwB0AGUAcgBJAG4AZABlAHgA"), TextCodec.DecodeBase64("VgBhAGwAdQBlACAAbQB1AHMAdAAgAGIAZQAgAGcAcgBlAGEAdABlAHIAIAB0AGgAYQBuACAAMAAuAA=="));
      if (offset >= textBox.GetDocumentLines().HUkQcDmO8N())
      {
        cachedRun = null;
        textBox.GetInputHandler().ew();
        return new TextEndOfParagraph(1);
      }
      if (textBox.GetFolding() != null && !noFolding)
      {
        FoldingSection folding;
        int startIndex;
        if (textBox.GetFolding().TryGetFoldingAt(offset, out folding, out startIndex))
        {
          textBox.GetInputHandler().ew();
          return folding.G5WyARb48(startIndex, textBox.GetTextArea().qF8QrhfR8O().DefaultTextRunProperties, textBox.GetTextArea().qF8QrhfR8O().FlowDirection, textBox.GetFolding().GetCollapsedFolderBackground(), textBox.GetFolding().GetCollapsedFolderForeground(), textBox.GetFolding().GetCollapsedFolderBorderBrush());
        }
      }
      if (offset < textBox.GetDocumentLines().HUkQcDmO8N() - 1 && textBox.GetDocumentLines().xjXBhgd9J(offset) == '\r' && textBox.GetDocumentLines().xjXBhgd9J(offset + 1) == '\n')
      {
        cachedRun = null;
        textBox.GetInputHandler().ew();
        return new TextEndOfLine(2);
      }
      if (textBox.GetDocumentLines().xjXBhgd9J(offset) == '\r' || textBox.GetDocumentLines().xjXBhgd9J(offset) == '\n')
      {
        textBox.GetInputHandler().ew();
        return new TextEndOfLine(1);
      }
      TextCharacters run = null;
      int runLength = 0;
      if (textBox.LanguageMode == 0)
      {
        run = new TextCharacters(textBox.GetDocumentLines().ABMZhkyRK(offset, this.line.GetEndOffset() - offset), textBox.GetTextArea().qF8QrhfR8O().DefaultTextRunProperties);
        runLength = run.Length;
      }
      else if (cachedRun != null && cachedRunEnd > offset)
      {
        runLength = cachedRunEnd - offset;
        run = new TextCharacters(textBox.GetDocumentLines().ABMZhkyRK(offset, runLength), cachedRun.Properties);
      }
      else
      {
        run = textBox.GetInputHandler().UmwnKUEwQ(line, offset);
        cachedRun = run;
        runLength = run.Length;
        cachedRunEnd = offset + runLength;
      }
      TextModifier modifier = this.line.FindSpanAt(index);
      if (modifier != null && run != null)
      {
        textBox.GetInputHandler().ew();
        RunProperties runProperties = modifier.qDhQE0cq9(run.Properties);
        return new TextCharacters(textBox.GetDocumentLines().ABMZhkyRK(offset, Math.Min(modifier.TAsp7Mh1o() - index + 1, runLength)), (TextRunProperties) runProperties);
      }
      TextModifier nextModifier = this.line.FindFirstSpanAfter(index);
      if (nextModifier != null && run != null)
      {
        textBox.GetInputHandler().ew();
        return new TextCharacters(textBox.GetDocumentLines().ABMZhkyRK(offset, Math.Min(nextModifier.G5WyARb48() - index, runLength)), run.Properties);
      }
      return run;
    }

    private char GetCharAt(int offset)
    {
      return textBox.GetDocumentLines().xjXBhgd9J(offset);
    }
  }
}
