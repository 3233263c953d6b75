/*
 * Draws translucent highlights over a text view: an outlined box around each range that the
 * owner's tag highlighter reports for the caret index, and a filled band across the caret's visual
 * line. The constructor subscribes to caret moves and calls InvalidateVisual, so OnRender runs
 * again after each move, and it draws only while the selection is empty. DrawRangeHighlight clips
 * a range to the viewport, walks its visual lines to collect one rectangle per line, and joins
 * touching rectangles into closed path figures. Three brush dependency properties supply the
 * colours and trigger a re-render when changed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace RenteTix
{
    public sealed class TextBoxCaretAttachedAdorner :  Adorner
    {
        /// <summary>
        /// The adorned view, which also answers every caret, selection, document and layout query
        /// made while rendering.
        /// </summary>
        TextRendering.TextAreaPresenter textView;
        /// <summary>
        /// Shared default for CurrentLineBackground; the adorner's 0.4 opacity turns it into a pale
        /// band rather than solid yellow.
        /// </summary>
        static SolidColorBrush defaultCurrentLineBackground = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
        /// <summary>
        /// AffectsRender means assigning a new brush schedules another OnRender without any extra
        /// invalidation code.
        /// </summary>
        public static readonly DependencyProperty CurrentLineBackgroundProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw88RG54/i/eLewfrO8e+q2ujc+fLt3yY="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultCurrentLineBackground,
                FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Fill of the tag-highlight boxes; the default brush instance is shared by every adorner
        /// through the property metadata.
        /// </summary>
        static SolidColorBrush defaultBracketHighlightBackground = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
        static readonly DependencyProperty bracketHighlightBackgroundProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw/d5W54/i/eLewfk="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultBracketHighlightBackground,
                FrameworkPropertyMetadataOptions.AffectsRender));
        static SolidColorBrush defaultBracketHighlightBorderBrush = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
        /// <summary>
        /// Outline brush of the tag-highlight boxes, stroked with a 1-unit pen in
        /// DrawRangeHighlight.
        /// </summary>
        public static readonly DependencyProperty BracketHighlightBorderBrushProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw/PJC54/i/eLewfjU/8Dt6szCze6QBzC57aHm8+ryXw=="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultBracketHighlightBorderBrush,
                FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Overrides the default style key so a theme style keyed on this type is applied to it.
        /// </summary>
        static TextBoxCaretAttachedAdorner()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(TextBoxCaretAttachedAdorner),
                new FrameworkPropertyMetadata(typeof(TextBoxCaretAttachedAdorner)));
        }
        /// <param name="view"></param>
        internal TextBoxCaretAttachedAdorner(TextRendering.TextAreaPresenter view)
            : base(view)
        {
            textView = view;
            // This subscription keeps the highlights current, because each caret move invalidates
            // the adorner and redraws it at the new position.
            textView.Caret().OnCaretPositionChanged += new EventHandler(Caret_PositionChanged);
            // Opacity scales everything drawn here, so highlights tint the text beneath instead of
            // covering it.
            Opacity = 0.4;
        }
        private void Caret_PositionChanged(object sender, EventArgs args)
        {
            InvalidateVisual();
        }
        /// <summary>
        /// Outlines one text range in view coordinates; all corners come from GetPointFromOffset,
        /// so the view's layout must be current. A range wholly outside the viewport leaves the
        /// geometry empty, and an empty drawing is still issued.
        /// </summary>
        internal static void DrawRangeHighlight(TextRendering.TextAreaPresenter textView, TextRange range, DrawingContext drawingContext, Brush fill, Brush border)
        {
            Navigation.Cursor2 startOffset = new Navigation.Cursor2(range.Offset);
            Navigation.Cursor2 endOffset = new Navigation.Cursor2(range.End);
            TextPositions.OffsetRange startLocation = textView.ToTextLocation(startOffset);
            TextPositions.OffsetRange endLocation = textView.ToTextLocation(endOffset);
            TextPositions.OffsetRange current = startLocation;
            Navigation.Cursor2 currentOffset = startOffset;
            List<Point> topLefts = new List<Point>();
            List<Point> bottomRights = new List<Point>();
            // Work only if the range overlaps the viewport; a range that ends above the first
            // visible line draws nothing.
            if (startLocation.Position <= textView.GetViewportEnd() && endLocation.Position >= textView.GetViewportStart())
            {
                // A start above the viewport moves to column 0 of the first visible line, and its
                // offset is recomputed so the walk begins there.
                if (startLocation.Position < textView.GetViewportStart())
                {
                    startLocation = new TextPositions.OffsetRange(textView.GetViewportStart(), 0);
                    startOffset = textView.ToOffset(startLocation);
                    current = startLocation;
                    currentOffset = startOffset;
                }
                // An end below the viewport moves to the end offset of the last visible visual
                // line.
                if (endLocation.Position > textView.GetViewportEnd())
                {
                    endLocation = new TextPositions.OffsetRange(textView.GetViewportEnd(), textView.Document().GetLines()[textView.GetViewportEnd().LogicalIndex].GetEndOffsetOfLine(textView.GetViewportEnd().GetVisualIndex()));
                    endOffset = textView.ToOffset(endLocation);
                }
                // Walks visual lines from start to end; each visible line adds exactly one
                // top-left and one bottom-right, so the two lists stay paired by index.
                while (current.Position <= endLocation.Position)
                {
                    if (current.Position >= textView.GetViewportStart() && current.Position <= textView.GetViewportEnd())
                    {
                        Document.DocumentLine line = textView.Document().GetLines()[current.Position.LogicalIndex];
                        Point topLeft = textView.GetPointFromOffset(currentOffset);
                        // Begins as a zero-size box at the line's left point; the branches below
                        // give it width and the line's segment height.
                        Point bottomRight = new Point(topLeft.X, topLeft.Y);
                        if (current.Position == startLocation.Position)
                        {
                            // The range starts and ends on this one line, so the width runs
                            // straight to the end point.
                            if (current.Position == endLocation.Position)
                            {
                                Point endPoint = textView.GetPointFromOffset(endOffset);
                                bottomRight.Offset(endPoint.X - topLeft.X, textView.GetSegmentHeight(current.Position));
                            }
                            else if (line.GetTextLines()[current.Position.GetVisualIndex()].NewlineLength > 0)
                            {
                                // A line that ends in a newline reaches one character width past
                                // its end, so a covered line break is visible.
                                Point lineEndPoint = textView.GetPointFromOffset(new Navigation.Cursor2(line.GetEndOffsetOfLine(current.Position.GetVisualIndex()), Folding3.CaretAffinity.Leading));
                                bottomRight.Offset(lineEndPoint.X - topLeft.X + textView.GetCharWidth(), textView.GetSegmentHeight(current.Position));
                            }
                            else
                            {
                                // Without a trailing newline, the box stops exactly at the line's
                                // end.
                                Point lineEndPoint = textView.GetPointFromOffset(new Navigation.Cursor2(line.GetEndOffsetOfLine(current.Position.GetVisualIndex()), Folding3.CaretAffinity.Trailing));
                                bottomRight.Offset(lineEndPoint.X - topLeft.X, textView.GetSegmentHeight(current.Position));
                            }
                        }
                        else if (current.Position < endLocation.Position)
                        {
                            // Middle lines are covered across their full measured width, including
                            // trailing whitespace, plus one character width when a newline
                            // follows.
                            if (line.GetTextLines()[current.Position.GetVisualIndex()].NewlineLength > 0)
                            {
                                bottomRight.Offset(line.GetTextLines()[current.Position.GetVisualIndex()].WidthIncludingTrailingWhitespace + textView.GetCharWidth(), textView.GetSegmentHeight(current.Position));
                            }
                            else
                            {
                                bottomRight.Offset(line.GetTextLines()[current.Position.GetVisualIndex()].WidthIncludingTrailingWhitespace, textView.GetSegmentHeight(current.Position));
                            }
                        }
                        else if (current.Position == endLocation.Position)
                        {
                            // Last line: from its left point up to the range end.
                            Point endPoint = textView.GetPointFromOffset(endOffset);
                            bottomRight.Offset(endPoint.X - topLeft.X, textView.GetSegmentHeight(current.Position));
                        }
                        topLefts.Add(topLeft);
                        bottomRights.Add(bottomRight);
                    }
                    // Advances one visual line; a null result means there is no further line and
                    // ends the walk.
                    current = textView.GetRangeAfter(new TextPositions.OffsetRange(current.Position, 0));
                    if (current == null) break;
                    currentOffset = textView.ToOffset(current);
                }
            }
            Point[] starts = new Point[topLefts.Count];
            Point[] ends = new Point[bottomRights.Count];
            // X values left of the view's origin are clamped to 0, so boxes start no further left
            // than the view.
            for (int index = 0; index < topLefts.Count; index++)
            {
                starts[index] = new Point(System.Math.Max(topLefts[index].X, 0), topLefts[index].Y);
            }
            for (int index = 0; index < bottomRights.Count; index++)
            {
                ends[index] = new Point(System.Math.Max(bottomRights[index].X, 0), bottomRights[index].Y);
            }
            PathGeometry geometry = new PathGeometry();
            PathFigure figure = null;
            int first = 0;
            // Consecutive non-empty rows merge into one closed figure by tracing the left edges
            // downward and then the right edges upward. For example, rows (10,0)-(100,16) and
            // (0,16)-(50,32) give one outline through (10,16), (0,16), (0,32), (50,32), (50,16),
            // (100,16) and (100,0).
            while (first < starts.Length)
            {
                figure = new PathFigure(); //经过方框左上角的路径  
                figure.IsClosed = true; //闭合路径  
                figure.IsFilled = true; //方框内填充背景  
                figure.StartPoint = starts[first];//第一个拐点为方框左上角的点  
                int last;
                for (last = first; last < starts.Length; last++)
                {
                    // A row whose rounded left and right X are equal has no width; it ends the
                    // current figure and is itself skipped.
                    if (System.Math.Round(starts[last].X) == System.Math.Round(ends[last].X))
                    {
                        break;
                    }
                    figure.Segments.Add(new LineSegment(starts[last], true));
                    figure.Segments.Add(new LineSegment(new Point(starts[last].X, ends[last].Y), true));
                    // If the next row ends left of where this row starts, the two do not touch.
                    // This row's right side is closed here and the next row starts a new figure,
                    // so row (40,0)-(100,16) above row (0,16)-(30,32) gives two separate boxes.
                    if (last < starts.Length - 1 && starts[last].X > ends[last + 1].X)
                    {
                        figure.Segments.Add(new LineSegment(ends[last], true));
                        figure.Segments.Add(new LineSegment(new Point(ends[last].X, starts[last].Y), true));
                        break;
                    }
                }
                // Traces the remaining right edges back up from the row before the stop point,
                // which closes the outline.
                for (int back = last - 1; back >= first; back--)
                {
                    figure.Segments.Add(new LineSegment(ends[back], true));
                    figure.Segments.Add(new LineSegment(new Point(ends[back].X, starts[back].Y), true));
                }
                // A figure with no segments comes from a zero-width first row and is dropped.
                if (figure.Segments.Count > 0)
                {
                    geometry.Figures.Add(figure);
                }
                // Resumes after the row that ended this figure, which skips a zero-width row
                // entirely.
                first = last + 1;
            }
            // One drawing fills every figure and strokes its outline with a 1-unit pen.
            drawingContext.DrawDrawing(new GeometryDrawing(fill, new Pen(border, 1), geometry));
        }

        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn while text is selected; only a bare caret gets tag and current-line
            // highlights.
            if (textView != null)
            {
                if (textView.Selection() != null && textView.Selection().TextLength == 0)
                {
                    if (textView.OwnerTextBox().GetTagHighlighter() != null && textView.Caret() != null)
                    {
                        // The tag highlighter decides which ranges relate to the caret index. Each
                        // returned range gets its own outlined box, and the boxes are drawn before
                        // the current-line band.
                        List<TextRange> ranges = textView.OwnerTextBox().GetTagHighlighter().GetRanges(textView.Caret().Index);
                        Brush background = BracketHighlightBackground;
                        Brush border = BracketHighlightBorderBrush;
                        foreach (TextRange range in ranges)
                        {
                            DrawRangeHighlight(textView, range, drawingContext, background, border);
                        }
                    }
                    if (textView.OwnerTextBox().IsCurrentLineHighlighted && textView.Caret() != null)
                    {
                        TextPositions.OffsetRange caretLocation = textView.ToTextLocation(textView.Caret().GetCaretPosition());
                        Point caretPoint = textView.GetPointFromOffset(textView.Caret().GetCaretPosition());
                        // The band is drawn only when the caret's line is inside the viewport and
                        // its point is not left of the origin. It spans the full render width at
                        // the caret's Y, with that line's segment height.
                        if (caretPoint.X >= 0 && caretLocation.Position >= textView.GetViewportStart() && caretLocation.Position <= textView.GetViewportEnd())
                        {
                            drawingContext.DrawRectangle(
                                    CurrentLineBackground, null,
                                    new Rect(0, caretPoint.Y, textView.RenderSize.Width, textView.GetSegmentHeight(caretLocation.Position)));
                        }
                    }
                }
            }
            // The base adorner renders after the highlights.
            base.OnRender(drawingContext);
        }
        public Brush CurrentLineBackground
        {
            get { return (Brush)GetValue(CurrentLineBackgroundProperty); }
            set { SetValue(CurrentLineBackgroundProperty, value); }
        }
        /// <summary>
        /// Reads fall back to the shared LightGray default until a value is set.
        /// </summary>
        public Brush BracketHighlightBackground
        {
            get { return (Brush)GetValue(bracketHighlightBackgroundProperty); }
            set { SetValue(bracketHighlightBackgroundProperty, value); }
        }
        public Brush BracketHighlightBorderBrush
        {
            get { return (Brush)GetValue(BracketHighlightBorderBrushProperty); }
            set { SetValue(BracketHighlightBorderBrushProperty, value); }
        }
    }
}
