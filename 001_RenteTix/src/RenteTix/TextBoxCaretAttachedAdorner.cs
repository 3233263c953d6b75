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
        TextRendering.TextAreaPresenter textView;
        static SolidColorBrush defaultCurrentLineBackground = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
        public static readonly DependencyProperty CurrentLineBackgroundProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw88RG54/i/eLewfrO8e+q2ujc+fLt3yY="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultCurrentLineBackground,
                FrameworkPropertyMetadataOptions.AffectsRender));
        static SolidColorBrush defaultBracketHighlightBackground = new SolidColorBrush(System.Windows.Media.Colors.LightGray);
        static readonly DependencyProperty bracketHighlightBackgroundProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw/d5W54/i/eLewfk="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultBracketHighlightBackground,
                FrameworkPropertyMetadataOptions.AffectsRender));
        static SolidColorBrush defaultBracketHighlightBorderBrush = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);
        public static readonly DependencyProperty BracketHighlightBorderBrushProperty =
            DependencyProperty.Register(TextCodec.DecodeBase64("xpPw/PJC54/i/eLewfjU/8Dt6szCze6QBzC57aHm8+ryXw=="),
            typeof(Brush), typeof(TextBoxCaretAttachedAdorner),
            new FrameworkPropertyMetadata(defaultBracketHighlightBorderBrush,
                FrameworkPropertyMetadataOptions.AffectsRender));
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
            textView.Caret().OnCaretPositionChanged += new EventHandler(Caret_PositionChanged);
            Opacity = 0.4;
        }
        private void Caret_PositionChanged(object sender, EventArgs args)
        {
            InvalidateVisual();
        }
        private void DrawRangeHighlight(TextRange range, DrawingContext drawingContext, Brush fill, Brush border)
        {
            Navigation.Cursor2 startOffset = new Navigation.Cursor2(range.Offset);
            Navigation.Cursor2 endOffset = new Navigation.Cursor2(range.End);
            rSQusFFXvhHIYC7OVSy.OffsetRange startLocation = textView.ToTextLocation(startOffset);
            rSQusFFXvhHIYC7OVSy.OffsetRange endLocation = textView.ToTextLocation(endOffset);
            rSQusFFXvhHIYC7OVSy.OffsetRange current = startLocation;
            Navigation.Cursor2 currentOffset = startOffset;
            List<Point> topLefts = new List<Point>();
            List<Point> bottomRights = new List<Point>();
            if (startLocation.dScQXFrw8 <= textView.GetViewportEnd() && endLocation.dScQXFrw8 >= textView.GetCaretPosition())
            {
                if (startLocation.dScQXFrw8 < textView.GetCaretPosition())
                {
                    startLocation = new rSQusFFXvhHIYC7OVSy.OffsetRange(textView.GetCaretPosition(), 0);
                    startOffset = textView.ToOffset(startLocation);
                    current = startLocation;
                    currentOffset = startOffset;
                }
                if (endLocation.dScQXFrw8 > textView.GetViewportEnd())
                {
                    endLocation = new rSQusFFXvhHIYC7OVSy.OffsetRange(textView.GetViewportEnd(), textView.Document().mcHH7edW8()[textView.GetViewportEnd().lCbwUujBR].GetEndOffsetOfLine(textView.GetViewportEnd().dScQXFrw8()));
                    endOffset = textView.ToOffset(endLocation);
                }
                while (current.dScQXFrw8 <= endLocation.dScQXFrw8)
                {
                    if (current.dScQXFrw8 >= textView.GetCaretPosition() && current.dScQXFrw8 <= textView.GetViewportEnd())
                    {
                        Document.DocumentLine line = textView.Document().mcHH7edW8()[current.dScQXFrw8.lCbwUujBR];
                        Point topLeft = textView.GetPointFromOffset(currentOffset);
                        Point bottomRight = new Point(topLeft.X, topLeft.Y);
                        if (current.dScQXFrw8 == startLocation.dScQXFrw8)
                        {
                            if (current.dScQXFrw8 == endLocation.dScQXFrw8)
                            {
                                Point endPoint = textView.GetPointFromOffset(endOffset);
                                bottomRight.Offset(endPoint.X - topLeft.X, textView.GetSegmentHeight(current.dScQXFrw8));
                            }
                            else if (line.i8Jk8AGMP()[current.dScQXFrw8.dScQXFrw8()].NewlineLength > 0)
                            {
                                Point lineEndPoint = textView.GetPointFromOffset(new Navigation.Cursor2(line.GetEndOffsetOfLine(current.dScQXFrw8.dScQXFrw8()), c.CaretAffinity.Leading));
                                bottomRight.Offset(lineEndPoint.X - topLeft.X + textView.GetCharWidth(), textView.GetSegmentHeight(current.dScQXFrw8));
                            }
                            else
                            {
                                Point lineEndPoint = textView.GetPointFromOffset(new Navigation.Cursor2(line.GetEndOffsetOfLine(current.dScQXFrw8.dScQXFrw8()), c.CaretAffinity.Trailing));
                                bottomRight.Offset(lineEndPoint.X - topLeft.X, textView.GetSegmentHeight(current.dScQXFrw8));
                            }
                        }
                        else if (current.dScQXFrw8 < endLocation.dScQXFrw8)
                        {
                            if (line.i8Jk8AGMP()[current.dScQXFrw8.dScQXFrw8()].NewlineLength > 0)
                            {
                                bottomRight.Offset(line.i8Jk8AGMP()[current.dScQXFrw8.dScQXFrw8()].WidthIncludingTrailingWhitespace + textView.GetCharWidth(), textView.GetSegmentHeight(current.dScQXFrw8));
                            }
                            else
                            {
                                bottomRight.Offset(line.i8Jk8AGMP()[current.dScQXFrw8.dScQXFrw8()].WidthIncludingTrailingWhitespace, textView.GetSegmentHeight(current.dScQXFrw8));
                            }
                        }
                        else if (current.dScQXFrw8 == endLocation.dScQXFrw8)
                        {
                            Point endPoint = textView.GetPointFromOffset(endOffset);
                            bottomRight.Offset(endPoint.X - topLeft.X, textView.GetSegmentHeight(current.dScQXFrw8));
                        }
                        topLefts.Add(topLeft);
                        bottomRights.Add(bottomRight);
                    }
                    current = textView.GetRangeAfter(new rSQusFFXvhHIYC7OVSy.OffsetRange(current.dScQXFrw8, 0));
                    if (current == null) break;
                    currentOffset = textView.ToOffset(current);
                }
            }
            Point[] starts = new Point[topLefts.Count];
            Point[] ends = new Point[bottomRights.Count];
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
            while (first < starts.Length)
            {
                figure = new PathFigure(); //经过方框左上角的路径  
                figure.IsClosed = true; //闭合路径  
                figure.IsFilled = true; //方框内填充背景  
                figure.StartPoint = starts[first];//第一个拐点为方框左上角的点  
                int last;
                for (last = first; last < starts.Length; last++)
                {
                    if (System.Math.Round(starts[last].X) == System.Math.Round(ends[last].X))
                    {
                        break;
                    }
                    figure.Segments.Add(new LineSegment(starts[last], true));
                    figure.Segments.Add(new LineSegment(new Point(starts[last].X, ends[last].Y), true));
                    if (last < starts.Length - 1 && starts[last].X > ends[last + 1].X)
                    {
                        figure.Segments.Add(new LineSegment(ends[last], true));
                        figure.Segments.Add(new LineSegment(new Point(ends[last].X, starts[last].Y), true));
                        break;
                    }
                }
                for (int back = last - 1; back >= first; back--)
                {
                    figure.Segments.Add(new LineSegment(ends[back], true));
                    figure.Segments.Add(new LineSegment(new Point(ends[back].X, starts[back].Y), true));
                }
                if (figure.Segments.Count > 0)
                {
                    geometry.Figures.Add(figure);
                }
                first = last + 1;
            }
            drawingContext.DrawDrawing(new GeometryDrawing(fill, new Pen(border, 1), geometry));
        }

        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (textView != null)
            {
                if (textView.Selection() != null && textView.Selection().ABMZhkyRK() == 0)
                {
                    if (textView.OwnerTextBox().A8l6Qglwp() != null && textView.Caret() != null)
                    {
                        List<TextRange> ranges = textView.OwnerTextBox().A8l6Qglwp().Hm1FjL4wjd(textView.Caret().Index);
                        Brush background = BracketHighlightBackground;
                        Brush border = BracketHighlightBorderBrush;
                        foreach (TextRange range in ranges)
                        {
                            DrawRangeHighlight(range, drawingContext, background, border);
                        }
                    }
                    if (textView.OwnerTextBox().IsCurrentLineHighlighted && textView.Caret() != null)
                    {
                        rSQusFFXvhHIYC7OVSy.OffsetRange caretLocation = textView.ToTextLocation(textView.Caret().oWhOjgUtI());
                        Point caretPoint = textView.GetPointFromOffset(textView.Caret().oWhOjgUtI());
                        if (caretPoint.X >= 0 && caretLocation.dScQXFrw8 >= textView.GetCaretPosition() && caretLocation.dScQXFrw8 <= textView.GetViewportEnd())
                        {
                            drawingContext.DrawRectangle(
                                    CurrentLineBackground, null,
                                    new Rect(0, caretPoint.Y, textView.RenderSize.Width, textView.GetSegmentHeight(caretLocation.dScQXFrw8)));
                        }
                    }
                }
            }
            base.OnRender(drawingContext);
        }
        public Brush CurrentLineBackground
        {
            get { return (Brush)GetValue(CurrentLineBackgroundProperty); }
            set { SetValue(CurrentLineBackgroundProperty, value); }
        }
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
