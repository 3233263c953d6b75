/*
 * Draws and moves the text caret of a custom text box as an adorner over a text area presenter,
 * and keeps a paired selection object in step with each move. The move methods share one pattern:
 * they compute a new Cursor2 through the presenter and store it via SetCaretPosition, which raises
 * notifications only on a real change. They then scroll the caret into view, update the selection
 * according to the CaretMoveKind, show the caret and restart blinking. Vertical and page moves aim
 * at a remembered desired column, which only horizontal, point and offset moves reset, so repeated
 * up or down presses keep their column across shorter lines. A 500 ms dispatcher timer toggles
 * visibility while the owning text box has keyboard focus, and OnRender draws a resource geometry
 * scaled to one character width by the segment height.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Automation.Peers;
using System.Windows.Automation;



using System.Windows.Threading;
using Editing;
using TextPositions;

namespace RenteTix
{
    /// <summary>
    /// The caret showing up when TextBox has focus and is not read-only.
    /// Caret will blink after the TextBox claims the focus.
    /// </summary>
    public sealed class TextBoxCaret : Adorner, ICaret, INotifyPropertyChanged {
        
   /// <summary>
   /// Source of every layout query used here: offset-to-point conversion, hit testing, line
   /// stepping, scrolling, viewport bounds and access to the owning TextBox and document.
   /// </summary>
   private TextRendering.TextAreaPresenter presenter;

   /// <summary>
   /// Selection kept in step with the caret; when extending, its anchor stays fixed and the caret
   /// supplies the active end.
   /// </summary>
   private TextBoxSelection  textSelection;

   /// <summary>
   /// Column targeted by up, down and page moves. These moves read it but never write it, so
   /// passing through a short line does not lose the original column.
   /// </summary>
   private System.Int32 desiredColumn;

   /// <summary>
   /// Picks which of the two resource geometries OnRender draws.
   /// </summary>
   private System.Boolean insertMode;

   /// <summary>
   /// Starts at offset 0 and should be changed only through SetCaretPosition so that change
   /// notifications fire.
   /// </summary>
   private Navigation.Cursor2 position = new Navigation.Cursor2(0);

   /// <summary>
   /// Runs from Show or StartBlink until Hide, ShowWithoutBlink, or a tick that finds keyboard
   /// focus gone.
   /// </summary>
   private System.Windows.Threading.DispatcherTimer blinkTimer = new System.Windows.Threading.DispatcherTimer();

 /// <summary>
 /// Registers the three styling dependency properties, all flagged AffectsRender so changing a
 /// brush or the width repaints the caret. Stroke defaults to the system window text brush, width
 /// defaults to 1.0 and fill defaults to null, which draws an outline only.
 /// </summary>
 static TextBoxCaret() {
          StrokeProperty = DependencyProperty.Register(TextCodec.DecodeBase64("UwB0AHIAbwBrAGUA")
         , typeof(Brush)
         , typeof(TextBoxCaret)
         , new FrameworkPropertyMetadata(SystemColors.WindowTextBrush ,FrameworkPropertyMetadataOptions.AffectsRender)
);
          LineWidthProperty = DependencyProperty.Register(TextCodec.DecodeBase64("TABpAG4AZQBXAGkAZAB0AGgA")
         , typeof(Double)
         , typeof(TextBoxCaret)
         , new FrameworkPropertyMetadata(1.0 ,FrameworkPropertyMetadataOptions.AffectsRender)
);
          FillProperty = DependencyProperty.Register(TextCodec.DecodeBase64("RgBpAGwAbAA=")
         , typeof(Brush)
         , typeof(TextBoxCaret)
         , new FrameworkPropertyMetadata((Brush)null ,FrameworkPropertyMetadataOptions.AffectsRender)
);
          // Points the default style key at this type so themes can style the caret by its own
          // type.
          DefaultStyleKeyProperty.OverrideMetadata(typeof (TextBoxCaret ), new FrameworkPropertyMetadata (typeof(TextBoxCaret)));
    }

   /// <summary>
   /// Adorns the presenter itself, so points returned by the presenter can be drawn directly. The
   /// timer is configured here but does not start until Show or StartBlink.
   /// </summary>
   internal TextBoxCaret(TextRendering.TextAreaPresenter view ,TextBoxSelection selection)  : base(view)
    {
          presenter = view;
          textSelection = selection;
          // Each tick flips visibility, so a 500 ms interval gives one full on/off cycle per
          // second.
          blinkTimer.Interval = TimeSpan.FromMilliseconds(500.0);
          blinkTimer.Tick += new System.EventHandler(OnBlinkTimerTick);
    }

   /// <summary>
   /// Used by keyboard moves: the point is derived from the caret offset and matters only to block
   /// selection.
   /// </summary>
   private void UpdateSelection(CaretMoveKind kind)
    {
          this.UpdateSelection(kind ,presenter.GetPointFromOffset(this.GetCaretPosition ()));
    }

   private void UpdateSelection(CaretMoveKind kind ,Point point)
    {
          // Reset collapses the selection onto the caret, Extend keeps the anchor and moves the
          // other end, and ExtendBlock also passes the point for a rectangular range. Any other
          // kind leaves the selection as it is.
          switch(kind)
         {
                case CaretMoveKind.Reset:
                     textSelection.CollapseTo(this.GetCaretPosition ());
                     break;
                case CaretMoveKind.Extend:
                     textSelection.SetRange(textSelection.GetAnchor() ,this.GetCaretPosition ());
                     break;
                case CaretMoveKind.ExtendBlock:
                     textSelection.SetBlockRange(textSelection.GetAnchor() ,this.GetCaretPosition () ,point);
                     break;
          }
    }

   internal Navigation.Cursor2 GetCaretPosition()
    {
          return position;
    }

   /// <summary>
   /// Equality checks both offset and direction, so the same offset with a different direction
   /// still counts as a move and raises notifications.
   /// </summary>
   private void SetCaretPosition(Navigation.Cursor2 value)
    {
          if(position.Offset ()!= value.Offset ()|| position.Direction ()!= value.Direction ())
         {
                position = value;
                this.RaisePositionChanged ();
          }
    }

   /// <summary>
   /// Notifies in order: plain event subscribers, then a routed CaretPositionChanged event on the
   /// owning TextBox, then PropertyChanged for data bindings.
   /// </summary>
   private void RaisePositionChanged()
    {
          if(caretPositionChanged != null)
         {
                caretPositionChanged(this ,EventArgs.Empty);
          }
          System.Windows.RoutedEventArgs e = new System.Windows.RoutedEventArgs(TextBox.CaretPositionChangedEvent);
          presenter.OwnerTextBox ().RaiseEvent(e);
          // Raises four PropertyChanged notifications so bindings to the caret's index properties
          // re-read them.
          if(propertyChanged != null)
         {
                propertyChanged(this ,new System.ComponentModel.PropertyChangedEventArgs(TextCodec.DecodeBase64 ("SQBuAGQAZQB4AA==")));
                propertyChanged(this ,new System.ComponentModel.PropertyChangedEventArgs(TextCodec.DecodeBase64 ("")));
                propertyChanged(this ,new System.ComponentModel.PropertyChangedEventArgs(TextCodec.DecodeBase64 ("QwBoAGEAcgBhAGMAdABlAHIASQBuAGQAZQB4AA==")));
                propertyChanged(this ,new System.ComponentModel.PropertyChangedEventArgs(TextCodec.DecodeBase64 ("")));
          }
    }

   /// <summary>
   /// Called at the start of OnRender so a caret left on an offset the document rejects is repaired
   /// before drawing. For example, if offset 7 is invalid and 8 is valid, the caret moves to 8; if
   /// 8 is also invalid, it jumps to the document's text length.
   /// </summary>
   private void EnsureValidPosition()
    {
          if(!presenter.Document ().IsValidPosition(this.GetCaretPosition ().Offset ()))
         {
                System.Int32 next = this.GetCaretPosition ().Offset () + 1;
                if(presenter.Document ().IsValidPosition(next))
               {
                       this.SetCaretPosition(new Navigation.Cursor2(next));
                }
                else
               {
                       SetCaretPosition(new Navigation.Cursor2(presenter.Document ().GetTextLength()));
                }
          }
    }

   /// <summary>
   /// Hit-tests the point to an offset. The original point, not the snapped caret point, is passed
   /// to the selection, so block selection follows the mouse.
   /// </summary>
   internal void MoveCaretToPoint(System.Windows.Point point ,CaretMoveKind kind)
    {
          this.SetCaretPosition(presenter.HitTest(point));
          // Point moves reset the column that later vertical moves aim for.
          desiredColumn = presenter.ToTextLocation(this.GetCaretPosition ()).Column;
          presenter.EnsureOffsetVisible(this.GetCaretPosition ());
          UpdateSelection(kind ,point);
          this.Show ();
          this.InvalidateVisual ();
    }

   /// <summary>
   /// Direct placement; MoveTo routes through here with Reset.
   /// </summary>
   internal void MoveCaretToOffset(Navigation.Cursor2 offset ,CaretMoveKind kind)
    {
          SetCaretPosition(offset);
          desiredColumn = presenter.ToTextLocation(this.GetCaretPosition ()).Column;
          presenter.EnsureOffsetVisible(this.GetCaretPosition ());
          UpdateSelection(kind);
          this.Show ();
          this.InvalidateVisual ();
    }

   /// <summary>
   /// The presenter decides what the next caret stop is, so one step may cover more than one
   /// character.
   /// </summary>
   internal void MoveCaretRight(CaretMoveKind kind)
    {
          SetCaretPosition(presenter.GetNextCaretOffset(this.GetCaretPosition ()));
          desiredColumn = presenter.ToTextLocation(this.GetCaretPosition ()).Column;
          presenter.EnsureOffsetVisible(this.GetCaretPosition ());
          UpdateSelection(kind);
          this.Show ();
          this.InvalidateVisual ();
    }

   /// <summary>
   /// Mirror of MoveCaretRight, using the presenter's previous caret stop.
   /// </summary>
   internal void MoveCaretLeft(CaretMoveKind kind)
    {
          SetCaretPosition(presenter.GetPreviousCaretOffset(this.GetCaretPosition ()));
          desiredColumn = presenter.ToTextLocation(this.GetCaretPosition ()).Column;
          presenter.EnsureOffsetVisible(this.GetCaretPosition ());
          UpdateSelection(kind);
          this.Show ();
          this.InvalidateVisual ();
    }

   /// <summary>
   /// Builds a query from the current logical line, visual line and desiredColumn. A null result
   /// means there is no line below, and then caret, selection and blinking are all left untouched.
   /// </summary>
   internal void MoveCaretDown(CaretMoveKind kind)
    {
          OffsetRange current = presenter.ToTextLocation(this.GetCaretPosition ());
          OffsetRange target = presenter.GetRangeAfter(new OffsetRange(current.Position.LogicalIndex ,current.Position.GetVisualIndex() ,desiredColumn));
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// Mirror of MoveCaretDown. A null result at the first line leaves everything unchanged.
   /// </summary>
   internal void MoveCaretUp(CaretMoveKind kind)
    {
          OffsetRange current = presenter.ToTextLocation(this.GetCaretPosition ());
          OffsetRange target = presenter.GetRangeBefore(new OffsetRange(current.Position.LogicalIndex ,current.Position.GetVisualIndex() ,desiredColumn));
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// Moves up by as many whole lines as fit in the viewport. For example, a height of 300 with
   /// 16-pixel lines gives floor(18.75) = 18; the first step happens before the loop and the loop
   /// takes the remaining 17. If fewer than one line fits, nothing happens.
   /// </summary>
   internal void PageUp(CaretMoveKind kind)
    {
          System.Int32 lines = (int)Math.Floor(presenter.ViewportHeight / presenter.GetLineHeight ());
          if(lines == 0)
         {
                return;
          }
          OffsetRange current = presenter.ToTextLocation(this.GetCaretPosition ());
          OffsetRange target = presenter.GetRangeBefore(new OffsetRange(current.Position.LogicalIndex ,current.Position.GetVisualIndex() ,desiredColumn));
          // Counts the step already taken above.
          lines--;
          while(target != null && lines > 0)
         {
                target = presenter.GetRangeBefore(new OffsetRange(target.Position.LogicalIndex ,target.Position.GetVisualIndex() ,desiredColumn));
                lines--;
          }
          if(target == null)
         {
                target = new OffsetRange(0 ,0 ,desiredColumn);
          }
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// Mirror of PageUp using GetRangeAfter, with the same floor-based line count and the same early
   /// return.
   /// </summary>
   internal void PageDown(CaretMoveKind kind)
    {
          System.Int32 lines = (int)Math.Floor(presenter.ViewportHeight / presenter.GetLineHeight ());
          if(lines == 0)
         {
                return;
          }
          OffsetRange current = presenter.ToTextLocation(this.GetCaretPosition ());
          OffsetRange target = presenter.GetRangeAfter(new OffsetRange(current.Position.LogicalIndex ,current.Position.GetVisualIndex() ,desiredColumn));
          lines--;
          while(target != null && lines > 0)
         {
                target = presenter.GetRangeAfter(new OffsetRange(target.Position.LogicalIndex ,target.Position.GetVisualIndex() ,desiredColumn));
                lines--;
          }
          if(target == null)
         {
                // Running past the bottom lands on the last visual line of the last logical line;
                // for example, with 10 lines where the last wraps into 3 visual lines, the target
                // is (9, 2, desiredColumn).
                target = new OffsetRange(presenter.Document ().GetLines ().Count - 1 ,presenter.Document ().GetLines ()[presenter.Document ().GetLines ().Count - 1].GetTextLines().Count - 1 ,desiredColumn);
          }
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// Places the caret at the viewport's first position, at the desired column.
   /// </summary>
   internal void MoveCaretToPageStart(CaretMoveKind kind)
    {
          OffsetRange target = new OffsetRange(presenter.GetViewportStart () ,desiredColumn);
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// Takes the viewport end and steps one line back via GetRangeBefore; if that returns null the
   /// caret stays where it is.
   /// </summary>
   internal void MoveCaretToPageEnd(CaretMoveKind kind)
    {
          OffsetRange target = new OffsetRange(presenter.GetViewportEnd () ,desiredColumn);
          target = presenter.GetRangeBefore(target);
          if(target != null)
         {
                SetCaretPosition(presenter.ToOffset(target));
                presenter.EnsureOffsetVisible(this.GetCaretPosition ());
                UpdateSelection(kind);
                this.Show ();
                this.InvalidateVisual ();
          }
    }

   /// <summary>
   /// On lost focus the caret is hidden and the timer stops, so it stays hidden until Show is
   /// called again. Otherwise visibility toggles, and any state other than Hidden becomes Hidden.
   /// </summary>
   private void OnBlinkTimerTick(System.Object sender ,EventArgs e)
    {
          if(!presenter.OwnerTextBox ().IsKeyboardFocused)
         {
                this.Visibility = Visibility.Hidden;
                blinkTimer.Stop ();
                return;
          }
          this.Visibility = this.Visibility != Visibility.Hidden? Visibility.Hidden : Visibility.Visible;
    }

   /// <summary>
   /// Makes the caret visible at once, so it is on right after a move, and then resumes blinking.
   /// </summary>
   public void Show()
    {
          this.Visibility = Visibility.Visible;
          this.InvalidateVisual ();
          blinkTimer.Start ();
    }

   /// <summary>
   /// Stops the timer first so no pending tick can make the caret visible again.
   /// </summary>
   public void Hide()
    {
          blinkTimer.Stop ();
          this.Visibility = Visibility.Hidden;
    }

   /// <summary>
   /// Shows a steady caret with the timer stopped; StartBlink resumes blinking.
   /// </summary>
   internal void ShowWithoutBlink()
    {
          this.Visibility = Visibility.Visible;
          this.InvalidateVisual ();
          blinkTimer.Stop ();
    }

   internal void StartBlink()
    {
          blinkTimer.Start ();
    }

   /// <summary>
   /// Reports whether the timer runs, not whether the caret is currently drawn.
   /// </summary>
   internal System.Boolean GetIsBlinking()
    {
          return blinkTimer.IsEnabled;
    }

   /// <summary>
   /// Draws nothing when the box is read-only, the offset is out of view, or the point's X is
   /// negative. The geometry is in unit space, so it is scaled by character width and segment
   /// height and then translated to the caret point. The guidelines snap the pen to device pixels
   /// so a thin line stays crisp.
   /// </summary>
   protected override void OnRender(DrawingContext drawingContext)
    {
          this.EnsureValidPosition ();
          if(!presenter.OwnerTextBox ().IsReadOnly && presenter.IsOffsetVisible(this.GetCaretPosition ()))
         {
                OffsetRange location = presenter.ToTextLocation(this.GetCaretPosition ());
                System.Windows.Point point = presenter.GetPointFromOffset(this.GetCaretPosition ());
                if(point.X >= 0)
               {
                       System.Double height = presenter.GetSegmentHeight(location.Position);
                       System.Double lineWidth = LineWidth;
                       System.Windows.Media.Pen pen = new System.Windows.Media.Pen(Stroke ,lineWidth);
                       System.Windows.Media.GuidelineSet guidelines = new System.Windows.Media.GuidelineSet();
                       guidelines.GuidelinesX.Add(point.X - 0.5);
                       guidelines.GuidelinesY.Add(point.Y + 0.5);
                       guidelines.GuidelinesY.Add(point.Y + height - 0.5);
                       drawingContext.PushGuidelineSet(guidelines);
                       // InsertMode true selects the insert-mode geometry; otherwise the normal
                       // caret shape is used.
                       System.Windows.Media.Geometry geometry = !InsertMode? this.GetCaretGeometry (): this.GetInsertCaretGeometry ();
                       System.Windows.Media.TransformGroup transform = new System.Windows.Media.TransformGroup();
                       transform.Children.Add(new System.Windows.Media.ScaleTransform(presenter.GetCharWidth(),height));
                       transform.Children.Add(new System.Windows.Media.TranslateTransform(point.X ,point.Y));
                       // The transform is set on a private copy so the shared resource instance is
                       // not changed.
                       geometry = geometry.Clone ();
                       geometry.Transform = transform;
                       System.Windows.Media.GeometryDrawing drawing = new System.Windows.Media.GeometryDrawing(Fill ,pen ,geometry);
                       drawingContext.DrawDrawing(drawing);
                       drawingContext.Pop();
                }
          }
          base.OnRender(drawingContext);
    }

   /// <summary>
   /// Resolved from the presenter's resource scope; the as cast yields null if the resource is not
   /// a Geometry.
   /// </summary>
   private System.Windows.Media.Geometry GetCaretGeometry()
    {
          return presenter.FindResource(new ComponentResourceKey(typeof (TextBox ), TextBoxElement.Caret)) as Geometry;
    }

   private System.Windows.Media.Geometry GetInsertCaretGeometry()
    {
          return presenter.FindResource(new ComponentResourceKey(typeof (TextBox ), TextBoxElement.CaretInsertMode)) as Geometry;
    }

   /// <summary>
   /// Repaints only when the value actually changes.
   /// </summary>
   public System.Boolean InsertMode
   {
          get
         {
                return this.insertMode ;
          }
          set
         {
                if(this.insertMode != value)
               {
                       this.insertMode = value;
                       this.InvalidateVisual ();
                }
          }
    }

   public System.Windows.Media.Brush Stroke
   {
          get
         {
                return ((System.Windows.Media.Brush)(GetValue(StrokeProperty)));
          }
          set
         {
                SetValue(StrokeProperty ,value);
          }
    }

   public System.Double LineWidth
   {
          get
         {
                return ((System.Double)(GetValue(LineWidthProperty)));
          }
          set
         {
                SetValue(LineWidthProperty ,value);
          }
    }

   public System.Windows.Media.Brush Fill
   {
          get
         {
                return ((System.Windows.Media.Brush)(GetValue(FillProperty)));
          }
          set
         {
                SetValue(FillProperty ,value);
          }
    }

   /// <summary>
   /// Clamps the requested offset to the range from 0 to the text length and resets the selection.
   /// For example, -5 becomes 0, and 120 in a 100-character document becomes 100.
   /// </summary>
   public void MoveTo(System.Int32 offset)
    {
          offset = Math.Max(offset ,0);
          if(presenter != null)
         {
                offset = Math.Min(offset ,presenter.Document ().GetTextLength());
         }
else  {
                offset = 0;
         }
          this.MoveCaretToOffset(new Navigation.Cursor2(offset) ,CaretMoveKind.Reset);
    }

   /// <summary>
   /// Raw document offset of the caret.
   /// </summary>
   public System.Int32 Index
   {
          get
         {
                return this.GetCaretPosition ().Offset ();
          }
    }

   /// <summary>
   /// Zero-based index of the document line that contains the caret offset.
   /// </summary>
   public System.Int32 LineIndex
   {
          get
         {
                return presenter.Document ().FindLineIndex(this.GetCaretPosition ().Offset ());
          }
    }

   /// <summary>
   /// Offset from the start of the containing line; for example, a line starting at 40 with the
   /// caret at 47 gives 7. ColumnIndex instead comes from the presenter's layout.
   /// </summary>
   public System.Int32 CharacterIndex
   {
          get
         {
                Document.DocumentLine line = presenter.Document ().GetLineAt(this.GetCaretPosition ().Offset ());
                return this.GetCaretPosition ().Offset () - line.GetOffset ();
          }
    }

   public System.Int32 ColumnIndex
   {
          get
         {
                return presenter.ToTextLocation(this.GetCaretPosition ()).Column;
          }
    }

   /// <summary>
   /// Backing delegate for OnCaretPositionChanged, invoked first in RaisePositionChanged.
   /// </summary>
   private System.EventHandler caretPositionChanged;

   /// <summary>
   /// The Synchronized accessors lock while subscribers are combined or removed.
   /// </summary>
   public event System.EventHandler OnCaretPositionChanged
   {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add{
                caretPositionChanged += value;
         }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove{
                caretPositionChanged -= value;
         }
   }

   /// <summary>
   /// Assigned in the static constructor; the three property fields must be registered before any
   /// instance reads them.
   /// </summary>
   public static readonly DependencyProperty StrokeProperty;

   public static readonly DependencyProperty LineWidthProperty;

   public static readonly DependencyProperty FillProperty;

   /// <summary>
   /// Backing delegate for PropertyChanged; null when nobody listens, which RaisePositionChanged
   /// checks.
   /// </summary>
   private System.ComponentModel.PropertyChangedEventHandler propertyChanged;

   /// <summary>
   /// Custom accessors keep subscribers in the private field that RaisePositionChanged invokes.
   /// </summary>
   public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
   {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add{
                propertyChanged += value;
         }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove{
                propertyChanged -= value;
         }
   }
    }
}
