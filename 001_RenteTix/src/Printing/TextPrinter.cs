/*
 * Lays the editor's text out onto fixed pages for printing. The printable area is the page minus
 * its margins. Start and end lines come from the selection when selectionOnly applies. Paragraph
 * properties copy the editor layout but always wrap. A gutter is reserved for line numbers. Each
 * document line is formatted to the remaining width, and PageCanvas places its wrapped lines; when
 * a page cannot take them all, it is closed and placing continues on a new one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Document;
using Formatting;
using Styling;

namespace Printing
{
  internal class TextPrinter : RenteTix.IPrinting
  {
    private RenteTix.TextBox textBox;
    private TextFormatter formatter;

    public TextPrinter(RenteTix.TextBox textBox)
    {
      this.textBox = textBox;
    }

    public FixedDocument CreateFixedDocument(Size pageSize, Thickness margin, bool printLineNumbers, bool selectionOnly)
    {
      return this.CreateFixedDocument(pageSize, margin, printLineNumbers, selectionOnly, null);
    }

    public FixedDocument CreateFixedDocument(Size pageSize, Thickness margin, bool printLineNumbers, bool selectionOnly, Brush background)
    {
      FixedDocument fixedDocument = new FixedDocument();
      fixedDocument.DocumentPaginator.PageSize = pageSize;
      double textWidth = pageSize.Width - margin.Left - margin.Right;
      double textHeight = pageSize.Height - margin.Top - margin.Bottom;
      Size pageArea = new Size(textWidth, textHeight);
      int lineIndex = selectionOnly && this.textBox.Selection != null && this.textBox.Selection.TextLength > 0 ? this.textBox.GetDocumentLines().FindLineIndex(this.textBox.Selection.OffsetStart) : 0;
      DocumentLine line = this.textBox.GetDocumentLines().GetLines()[lineIndex];
      int textLineIndex = 0;
      // A null endLine means printing runs until GetNextLine yields null.
      DocumentLine endLine = selectionOnly && this.textBox.Selection != null && this.textBox.Selection.TextLength > 0 ? this.textBox.GetDocumentLines().GetLineAt(this.textBox.Selection.OffsetEnd) : null;
      // When the selection ends after the start of its last line, that line is included by
      // stopping at the line after it.
      if (endLine != null && endLine.GetOffset() < this.textBox.Selection.OffsetEnd)
        endLine = endLine.GetNextLine();
      TextStyle textStyle = new TextStyle(this.textBox.GetTextLayout().DefaultTextRunProperties.FontRenderingEmSize, this.textBox.GetTextLayout().TextAlignment, this.textBox.GetTextLayout().TextDecorations, this.textBox.GetTextLayout().DefaultTextRunProperties.ForegroundBrush, this.textBox.GetTextLayout().DefaultTextRunProperties.Typeface);
      CustomParagraphProperties paragraphProperties = new CustomParagraphProperties(textStyle, TextWrapping.Wrap, this.textBox.GetTextLayout().FlowDirection, this.textBox.GetTextLayout().DefaultIncrementalTab);
      Typeface typeface = paragraphProperties.DefaultTextRunProperties.Typeface;
      double emSize = paragraphProperties.DefaultTextRunProperties.FontRenderingEmSize;
      Brush foreground = paragraphProperties.DefaultTextRunProperties.ForegroundBrush;
      // The gutter is sized from one more 'W' than the digits in the line count; 250 lines gives
      // "WWWW".
      string sample = new string('W', this.textBox.GetDocumentLines().GetLines().Count.ToString().Length + 1);
      FormattedText formattedText = new FormattedText(sample, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, emSize, foreground);
      textWidth -= formattedText.Width;
      PageCanvas canvas = new PageCanvas(pageArea, formattedText.Width);
      canvas.Margin = margin;
      while (!object.ReferenceEquals(line, endLine))
      {
        this.FormatLines(line, textWidth, paragraphProperties);
        // PlaceLine returns the index of the next wrapped line still to place; equal to the line's
        // count means the whole line fit.
        textLineIndex = canvas.PlaceLine(line, textLineIndex, lineIndex, printLineNumbers, background, new Size(textWidth, textHeight), paragraphProperties);
        if (textLineIndex == line.GetTextLines().Count)
        {
          line = line.GetNextLine();
          ++lineIndex;
          textLineIndex = 0;
        }
        else
        {
          // The page is full: it is flushed and a fresh canvas continues the same line from
          // textLineIndex.
          PageContent pageContent = new PageContent();
          FixedPage fixedPage = new FixedPage();
          fixedPage.Children.Add(canvas);
          ((IAddChild) pageContent).AddChild(fixedPage);
          fixedDocument.Pages.Add(pageContent);
          canvas = line != null ? new PageCanvas(pageArea, formattedText.Width) : null;
          if (canvas != null)
            canvas.Margin = margin;
        }
      }
      // Flushes the last, partly filled page, so even empty output yields one page.
      if (canvas != null)
      {
        PageContent pageContent = new PageContent();
        FixedPage fixedPage = new FixedPage();
        fixedPage.Children.Add(canvas);
        ((IAddChild) pageContent).AddChild(fixedPage);
        fixedDocument.Pages.Add(pageContent);
      }
      return fixedDocument;
    }

    private TextFormatter GetFormatter()
    {
      // Created on first use and reused for every later line.
      if (this.formatter == null)
        this.formatter = TextFormatter.Create();
      return this.formatter;
    }

    /// <summary>
    /// Rebuilds a line's wrapped TextLines for the given width. A change in width or a mismatch
    /// between total and visual length forces a reset. It then formats and appends TextLines,
    /// advancing the character index by each line's length, until the line reports EndsWithNewLine.
    /// If it already does, nothing is formatted.
    /// </summary>
    internal void FormatLines(DocumentLine line, double maxWidth, CustomParagraphProperties paragraphProperties)
    {
      Rendering.EditorTextSource textSource = null;
      if (line.GetAvailableWidth() != maxWidth || line.GetTotalLength() != line.GetVisualLength())
      {
        line.SetNeedsRefresh(true);
        line.TryReset(maxWidth);
      }
      int textSourceCharacterIndex = 0;
      while (!line.EndsWithNewLine())
      {
        if (textSource == null)
          textSource = new Rendering.EditorTextSource(this.textBox, line, true);
        TextLine textLine = this.GetFormatter().FormatLine(textSource, textSourceCharacterIndex, maxWidth, paragraphProperties, null, line.GetRunCache());
        line.AddTextLine(textLine);
        textSourceCharacterIndex += textLine.Length;
      }
    }
  }
}
