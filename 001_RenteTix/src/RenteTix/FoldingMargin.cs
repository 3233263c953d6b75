/*
 * Draws the fold gutter beside a parent text box and toggles folds on click. MeasureOverride sizes
 * the margin to a fixed width and to the height of the text area's visible lines. OnRender draws
 * one symbol per visible line, chosen by that line's FoldingLineType. OnMouseLeftButtonDown maps
 * the click to a document line and asks the folding service to toggle it. Both brushes are
 * dependency properties, so they can be styled or bound.
 */
using Microsoft.Windows.Design;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;


namespace RenteTix
{
    [ToolboxBrowsable(false)]
    [Localizability(LocalizationCategory.None, Readability = Readability.Unreadable)]
    public class FoldingMargin : TextBoxMarginBase
    {
        /// <summary>
        /// Fills the whole margin before any symbols are drawn; white by default.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.White));

        public static readonly DependencyProperty SymbolStrokeProperty = DependencyProperty.Register("SymbolStroke", typeof(Brush), typeof(FoldingMargin), new FrameworkPropertyMetadata(Brushes.Gray));

        public Brush Background
        {
            get
            {
                return (Brush)GetValue(BackgroundProperty);
            }
            set
            {
                SetValue(BackgroundProperty, value);
            }
        }

        public Brush SymbolStroke
        {
            get
            {
                return (Brush)GetValue(SymbolStrokeProperty);
            }
            set
            {
                SetValue(SymbolStrokeProperty, value);
            }
        }

        /// <summary>
        /// Falls back to base measurement when there is no parent text box, no scroll viewer, or a
        /// dummy one. Otherwise the height is LineHeight times the visible line count, so 20 lines
        /// of 15 units give 300, and the width is fixed at 11, enough for the 8-unit box centred at
        /// x = 5.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (base.ParentTextBox == null || base.ParentTextBox.ParentScrollViewer == null || base.ParentTextBox.ParentScrollViewer.IsDummy)
            {
                return base.MeasureOverride(availableSize);
            }
            double height = base.ParentTextBox.TextMetrics.LineHeight * base.ParentTextBox.TextArea.VisibleLines.Count;
            double width = 11.0;
            return new Size(width, height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (base.ParentTextBox == null)
            {
                base.OnRender(drawingContext);
                return;
            }
            // A transparent fill with a 1-unit pen makes each rectangle an outline, and rectangles
            // with zero width or height draw as single horizontal or vertical lines.
            Brush transparent = Brushes.Transparent;
            Brush brush = SymbolStroke;
            Pen pen = new Pen(brush, 1.0);
            drawingContext.DrawRectangle(Background, null, new Rect(default(Point), RenderSize));
            foreach (TextBoxLine visibleLine in base.ParentTextBox.TextArea.VisibleLines)
            {
                // Lines under 10 units high have no room for the 8-unit box; the loop stops at the
                // first such line, so no later line gets a symbol either.
                if (visibleLine.Height < 10.0)
                {
                    break;
                }
                Point origin = new Point(0.0, visibleLine.Top);
                Point center = new Point(origin.X + 5.0, origin.Y + visibleLine.Height / 2.0);
                FoldingLineType foldingLineType = visibleLine.FoldingLineType;
                // Guidelines snap the thin strokes to device pixels; each push is matched by the
                // Pop at the end of the iteration, so the stack stays balanced from line to line.
                GuidelineSet guidelineSet = new GuidelineSet();
                guidelineSet.GuidelinesX.Add(center.X - 4.5);
                guidelineSet.GuidelinesX.Add(center.X - 2.5);
                guidelineSet.GuidelinesY.Add(origin.Y);
                guidelineSet.GuidelinesY.Add(center.Y - 4.5);
                guidelineSet.GuidelinesY.Add(center.Y - 2.5);
                drawingContext.PushGuidelineSet(guidelineSet);
                // A closed fold shows a boxed plus: the 8x8 square around the centre, a horizontal
                // bar and a vertical bar. The nested form also draws connectors from the line top
                // to the box and from the box down to the line bottom; on a 16-unit line the
                // centre is 8 down and each connector is 16/2 - 4 = 4 long.
                if (foldingLineType == FoldingLineType.StartClosed || foldingLineType == FoldingLineType.NestedStartClosed)
                {
                    if (foldingLineType == FoldingLineType.NestedStartClosed)
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, origin.Y, 0.0, visibleLine.Height / 2.0 - 4.0));
                    }
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X - 4.0, center.Y - 4.0, 8.0, 8.0));
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X - 2.0, center.Y, 4.0, 0.0));
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, center.Y - 2.0, 0.0, 4.0));
                    if (foldingLineType == FoldingLineType.NestedStartClosed)
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, center.Y + 4.0, 0.0, visibleLine.Height / 2.0 - 4.0));
                    }
                }
                else if (foldingLineType == FoldingLineType.StartOpen || foldingLineType == FoldingLineType.NestedStartOpen)
                {
                    if (foldingLineType == FoldingLineType.NestedStartOpen)
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, origin.Y, 0.0, visibleLine.Height / 2.0 - 4.0));
                    }
                    // The open fold's box gets only the horizontal bar, giving a boxed minus, and
                    // nested forms add the same connectors as closed ones.
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X - 4.0, center.Y - 4.0, 8.0, 8.0));
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X - 2.0, center.Y, 4.0, 0.0));
                    if (foldingLineType == FoldingLineType.NestedStartOpen)
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, center.Y + 4.0, 0.0, visibleLine.Height / 2.0 - 4.0));
                    }
                }
                else if (foldingLineType == FoldingLineType.End || foldingLineType == FoldingLineType.NestedEnd)
                {
                    // A plain End runs its vertical line only from the top to the centre, closing
                    // the bracket; NestedEnd runs it the full height so the enclosing fold
                    // continues below. Both add a 3-unit tick to the right.
                    if (foldingLineType == FoldingLineType.End)
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, origin.Y, 0.0, visibleLine.Height / 2.0));
                    }
                    else
                    {
                        drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, origin.Y, 0.0, visibleLine.Height));
                    }
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, center.Y, 3.0, 0.0));
                }
                else if (foldingLineType == FoldingLineType.Included)
                {
                    // Included lines get a full-height vertical line that joins the start and end
                    // symbols.
                    drawingContext.DrawRectangle(transparent, pen, new Rect(center.X, origin.Y, 0.0, visibleLine.Height));
                }
                drawingContext.Pop();
            }
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Acts only when no earlier handler took the event. Focus moves to the text box first; the
        /// click point, taken relative to the text area, becomes a document offset and then a line,
        /// and the event is marked handled only when the toggle reports success, so other handlers
        /// can still react otherwise.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled && base.ParentTextBox != null)
            {
                Keyboard.Focus(base.ParentTextBox);
                ITextArea textArea = base.ParentTextBox.TextArea;
                IDocument document = base.ParentTextBox.Document;
                IFolding folding = base.ParentTextBox.Folding;
                if (base.ParentTextBox != null && textArea != null && document != null && folding != null)
                {
                    TextBoxLine lineAt = document.GetLineAt(textArea.GetOffsetFromAreaPosition(e.GetPosition(textArea as IInputElement)));
                    e.Handled = folding.ToggleFolderStatusAtLine(lineAt);
                }
            }
            base.OnMouseLeftButtonDown(e);
        }
    }
}
