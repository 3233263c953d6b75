using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Document;
using Formatting;

namespace Printing
{
  /// <summary>
  /// A page of the printed document: the text lines are placed from the top down.
  /// </summary>
  internal class PageCanvas : Canvas
  {
    private double numberWidth;
    private double top;
    private DrawingGroup drawing = new DrawingGroup();

    public PageCanvas(Size pageSize, double numberWidth)
    {
      this.Width = pageSize.Width;
      this.Height = pageSize.Height;
      this.numberWidth = numberWidth;
    }

    /// <summary>
    /// Places the formatted text lines of a line, from firstTextLine on, while the page has room.
    /// Returns the index of the first text line not placed (the count when all fit).
    /// </summary>
    internal int PlaceLine(DocumentLine line, int firstTextLine, int lineIndex, bool printLineNumbers, Brush background, Size size, CustomParagraphProperties paragraphProperties)
    {
      double left = printLineNumbers ? this.numberWidth : 0.0;
      int index = firstTextLine;
      using (DrawingContext drawingContext = this.drawing.Append())
      {
        for (; index < line.GetTextLines().Count; index++)
        {
          TextLine textLine = line.GetTextLines()[index];
          if (this.top > 0.0 && this.top + textLine.Height > size.Height)
            break;
          if (background != null && lineIndex % 2 == 1)
            drawingContext.DrawRectangle(background, null, new Rect(0.0, this.top, left + size.Width, textLine.Height));
          if (printLineNumbers && index == 0)
          {
            TextRunProperties properties = paragraphProperties.DefaultTextRunProperties;
            FormattedText number = new FormattedText((lineIndex + 1).ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, properties.Typeface, properties.FontRenderingEmSize, properties.ForegroundBrush);
            drawingContext.DrawText(number, new Point(0.0, this.top));
          }
          textLine.Draw(drawingContext, new Point(left, this.top), InvertAxes.None);
          this.top += textLine.Height;
        }
      }
      return index;
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);
      dc.DrawDrawing(this.drawing);
    }
  }
}
