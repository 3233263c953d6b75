/*
 * Draws the one-based numbers of the text area's visible lines in the editor's default typeface
 * and size. MeasureOverride sizes the margin for the widest number and for the visible lines.
 * OnRender then right-aligns one number at each visible line's top, so both methods depend on the
 * parent text box's layout and its current visible lines.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RenteTix
{
    /// <summary>
    /// The margin showing the numbers of the visible lines; a click or a drag in it selects lines.
    /// </summary>
    public class LineNumberMargin : TextBoxMarginBase
    {
        /// <summary>
        /// AffectsRender: setting a new brush redraws the numbers.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register("Foreground", typeof(Brush), typeof(LineNumberMargin), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Foreground
        {
            get
            {
                return (Brush)GetValue(ForegroundProperty);
            }
            set
            {
                SetValue(ForegroundProperty, value);
            }
        }

        private FormattedText FormatNumber(int number)
        {
            // Taking the typeface and size from GetTextLayout keeps the numbers in step with the
            // editor's font.
            global::Formatting.CustomParagraphProperties layout = base.ParentTextBox.GetTextLayout();
            return new FormattedText(number.ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                layout.DefaultTextRunProperties.Typeface, layout.DefaultTextRunProperties.FontRenderingEmSize, Foreground);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The base size is used until the margin belongs to a text box inside a scroll viewer
            // that is not a dummy.
            if (base.ParentTextBox == null || base.ParentTextBox.ParentScrollViewer == null || base.ParentTextBox.ParentScrollViewer.IsDummy)
            {
                return base.MeasureOverride(availableSize);
            }
            // Width comes from the line count, the largest number shown. For 1234 lines it is the
            // width of "1234" plus 4, leaving 2 on each side of that number.
            FormattedText widest = FormatNumber(base.ParentTextBox.GetDocumentLines().GetLines().Count);
            return new Size(widest.WidthIncludingTrailingWhitespace + 4.0, base.ParentTextBox.TextMetrics.LineHeight * base.ParentTextBox.TextArea.VisibleLines.Count);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (base.ParentTextBox != null)
            {
                // Filling the whole area with a transparent brush makes the empty parts of the
                // margin hit-testable.
                drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
                foreach (TextBoxLine visibleLine in base.ParentTextBox.TextArea.VisibleLines)
                {
                    FormattedText number = FormatNumber(visibleLine.LineIndex + 1);
                    // x = width − 2 − number width keeps each number 2 units from the right edge.
                    drawingContext.DrawText(number, new Point(RenderSize.Width - 2.0 - number.Width, visibleLine.Top));
                }
            }
            base.OnRender(drawingContext);
        }
    }
}
