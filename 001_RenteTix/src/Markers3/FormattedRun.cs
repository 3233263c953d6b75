/*
 * Draws a collapsed fold as a bordered box holding a label, placed in a formatted line as one
 * embedded object. The label is measured once in the constructor. Format, ComputeBoundingBox and
 * Draw all derive the same box from it: the label's width plus Padding on each side, by the
 * label's height, with the label's baseline on the line's baseline.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace Markers3
{
    /// <summary>
    /// The run that stands for a collapsed section: a box with the section's text,
    /// as long as the folded text so that the formatter skips it.
    /// </summary>
    internal class FormattedRun : TextEmbeddedObject
    {
        /// <summary>
        /// Gap between the border and the label on the left and on the right. A label 40 units wide
        /// gives a box 44 wide.
        /// </summary>
        private const double Padding = 2.0;

        private int length;

        private TextRunProperties properties;

        private Brush background;

        private Brush border;

        /// <summary>
        /// Built from section.ShowText() with the run's culture, typeface and size. The foreground
        /// brush is used only here.
        /// </summary>
        private FormattedText text;

        public FormattedRun(FoldingSection section, int length, TextRunProperties properties, FlowDirection flowDirection,
            Brush background, Brush foreground, Brush border)
        {
            this.length = length;
            this.properties = properties;
            this.background = background;
            this.border = border;
            text = new FormattedText(section.ShowText(), properties.CultureInfo, flowDirection,
                properties.Typeface, properties.FontRenderingEmSize, foreground);
        }

        public override int Length
        {
            get
            {
                return length;
            }
        }

        public override TextRunProperties Properties
        {
            get
            {
                return properties;
            }
        }

        public override CharacterBufferReference CharacterBufferReference
        {
            get
            {
                // An empty reference, because the object supplies no characters; its label is
                // painted by Draw.
                return new CharacterBufferReference();
            }
        }

        public override LineBreakCondition BreakBefore
        {
            get
            {
                // Breaks are possible on both sides, so with wrapping the box can start or end a
                // visual line.
                return LineBreakCondition.BreakPossible;
            }
        }

        public override LineBreakCondition BreakAfter
        {
            get
            {
                return LineBreakCondition.BreakPossible;
            }
        }

        public override bool HasFixedSize
        {
            get
            {
                // The size never depends on the remaining width, which Format ignores.
                return true;
            }
        }

        public override TextEmbeddedObjectMetrics Format(double remainingParagraphWidth)
        {
            return new TextEmbeddedObjectMetrics(text.WidthIncludingTrailingWhitespace + 2 * Padding, text.Height, text.Baseline);
        }

        public override Rect ComputeBoundingBox(bool rightToLeft, bool sideways)
        {
            // Y is measured from the baseline, so the top of the box sits at minus the baseline.
            return new Rect(0, -text.Baseline, text.WidthIncludingTrailingWhitespace + 2 * Padding, text.Height);
        }

        /// <summary>
        /// Draws the box; the origin is on the baseline.
        /// </summary>
        public override void Draw(DrawingContext drawingContext, Point origin, bool rightToLeft, bool sideways)
        {
            Point topLeft = new Point(origin.X, origin.Y - text.Baseline);
            drawingContext.DrawRectangle(background, new Pen(border, 1.0),
                new Rect(topLeft, new Size(text.WidthIncludingTrailingWhitespace + 2 * Padding, text.Height)));
            drawingContext.DrawText(text, new Point(topLeft.X + Padding, topLeft.Y));
        }
    }
}
