/*
 * Turns an element into a margin beside its nearest enclosing TextBox, where it redraws when that
 * text box's text area reports a watched property change and turns left-button drags into
 * line-based selections. OnInitialized finds the parent text box, subscribes to its text area,
 * then forces a first measure and redraw. A left press records the line under the pointer in
 * _selectionStart, selects that whole line and captures the mouse. Moves with the button held
 * extend the selection from that anchor line, and the release applies the final range, clears
 * _selectionStart and releases capture. A non-null _selectionStart is the shared state that marks
 * a drag in progress.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Windows.Input;

namespace RenteTix
{
    /// <summary>
    /// Represents a margin in which code is displayed.
    /// </summary>
    public abstract class TextBoxMarginBase : FrameworkElement
    {
        /// <summary>
        /// Enclosing TextBox found by FindParentTextBox, or null when there is none; the
        /// PropertyChanged subscription is always tied to the text area of this reference.
        /// </summary>
        private TextBox _parentTextBox;
        /// <summary>
        /// Anchor line of the current drag; it is set on a left press and is non-null only until
        /// the release or until a move is seen with the button already up.
        /// </summary>
        private TextBoxLine _selectionStart;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextBoxMarginBase"/> class.
        /// </summary>
        public TextBoxMarginBase()
        {
        }

        /// <summary>
        /// Sets the default cursor for every instance: outside browser hosting it loads a cursor
        /// from a stream in this assembly's resources, and when browser-hosted it uses the standard
        /// arrow.
        /// </summary>
        static TextBoxMarginBase()
        {
            if (!System.Windows.Interop.BrowserInteropHelper.IsBrowserHosted)
            {
                Cursor cursor = new Cursor(ResourceHelper.AssemblyResources.GetStream(System.Reflection.Assembly.GetExecutingAssembly(), TextCodec.DecodeBase64("UgBlAHMAbwB1AHIAYwBlAHMALwBNAGEAcgBnAGkAbgAuAGMAdQByAA==")));
                FrameworkElement.CursorProperty.OverrideMetadata(typeof(TextBoxMarginBase), new FrameworkPropertyMetadata(cursor));
            }
            else
            {
                FrameworkElement.CursorProperty.OverrideMetadata(typeof(TextBoxMarginBase), new FrameworkPropertyMetadata(Cursors.Arrow));
            }
        }
        /// <summary>
        /// Unsubscribes first, so calling this again cannot leave a handler on an old text area or
        /// subscribe twice to the same one.
        /// </summary>
        private void FindParentTextBox()
        {
            this.UnregisterParentEvents();

            DependencyObject parent = VisualTreeHelper.GetParent(this);

            // Climbs the visual tree to the first TextBox ancestor; if the root is reached without
            // one, the reference stays null, nothing is subscribed and the mouse handlers below do
            // nothing.
            while (parent != null && !(parent is TextBox))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            this._parentTextBox = parent as TextBox;

            if (this._parentTextBox != null)
            {
                this._parentTextBox.GetTextArea().PropertyChanged += TextArea_PropertyChanged;
            }
        }
        /// <summary>
        /// Detaches the handler before dropping the reference; clearing it first would leave the
        /// old text area holding a handler into this margin.
        /// </summary>
        private void UnregisterParentEvents()
        {
            if (this._parentTextBox != null)
            {
                this._parentTextBox.GetTextArea().PropertyChanged -= TextArea_PropertyChanged;
            }

            this._parentTextBox = null;
        }

        /// <summary>
        /// Only one specific property name is forwarded to OnVisibleLinesChanged; every other
        /// change notification is ignored.
        /// </summary>
        private void TextArea_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this._parentTextBox != null && e.PropertyName == TextCodec.DecodeBase64(""))
            {
                this.OnVisibleLinesChanged();
            }
        }

        /// <summary>
        /// Called when the list of <see cref="VisibleLines"/> has changed.
        /// </summary>
        protected virtual void OnVisibleLinesChanged()
        {
            // Requests both a new layout pass and a redraw, so derived margins can change their
            // size as well as their content.
            this.InvalidateMeasure();
            this.InvalidateVisual();
        }

        /// <summary>
        /// Gets the parent <see cref="TextBox"/>.
        /// </summary>
        public TextBox ParentTextBox
        {
            get
            {
                return this._parentTextBox;
            }
        }

        /// <summary>
        /// Executes when the control is initialized.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // The parent must be found before OnVisibleLinesChanged runs, so overrides already see
            // ParentTextBox during the first refresh.
            this.FindParentTextBox();
            this.OnVisibleLinesChanged();
        }

        /// <summary>
        /// Called when a mouse button is pressed while the mouse pointer is over this margin.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (!e.Handled && this.ParentTextBox != null)
            {
                // Focus moves to the text box so keyboard input after a margin click goes to the
                // text.
                Keyboard.Focus(this.ParentTextBox);

                ITextArea textArea = this.ParentTextBox.TextArea;
                IDocument document = this.ParentTextBox.Document;

                if (textArea != null && document != null)
                {
                    // The pointer position is mapped to a document offset and then to the line
                    // containing it, which becomes the drag anchor.
                    this._selectionStart = document.GetLineAt(textArea.GetOffsetFromAreaPosition(e.GetPosition(textArea as IInputElement)));
                    // The line end is clamped to the document length; for a line starting at 90
                    // with ExpandedLength 15 in a 100-character document, the end is 100, not 105.
                    int endOfLineIndex = Math.Min(document.TextLength, this._selectionStart.StartOffset + this._selectionStart.ExpandedLength);
                    this.ParentTextBox.Selection.Select(this._selectionStart.StartOffset, endOfLineIndex);
                    this.ParentTextBox.Caret.MoveTo(endOfLineIndex);
                    // Capture keeps move and release events coming to this margin while the
                    // pointer is over the text or outside the element.
                    this.CaptureMouse();
                    e.Handled = true;
                }
            }
            base.OnMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Called when the mouse position is over this margin and the mouse moves.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!e.Handled && this.ParentTextBox != null)
            {
                // A move with the button already up means the release never reached this margin,
                // so the anchor is dropped and plain hovering does not extend the selection.
                if (e.LeftButton == MouseButtonState.Released && this._selectionStart != null)
                    this._selectionStart = null;

                if (this._selectionStart != null)
                {
                    // Capture is taken again if it was lost while the drag is still active.
                    if (!this.IsMouseCaptured) this.CaptureMouse();

                    ITextArea textArea = this.ParentTextBox.TextArea;
                    IDocument document = this.ParentTextBox.Document;

                    if (this.ParentTextBox != null && textArea != null && document != null)
                    {
                        int currentPosition = textArea.GetOffsetFromAreaPosition(e.GetPosition(textArea as IInputElement));

                        TextBoxLine currentLine = document.GetLineAt(currentPosition);

                        // Pointer on a line above the anchor: the selection runs from the pointer
                        // offset to the end of the anchor line, with the caret at the pointer; for
                        // an anchor at 40 with length 15 and the pointer at 12, it selects 12 to
                        // 55.
                        if (currentLine.StartOffset < this._selectionStart.StartOffset)
                        {
                            int endOfLineIndex = Math.Min(document.TextLength, this._selectionStart.StartOffset + this._selectionStart.ExpandedLength);
                            this.ParentTextBox.Selection.Select(currentPosition, endOfLineIndex);
                            this.ParentTextBox.Caret.MoveTo(currentPosition);
                        }
                        else
                        {
                            int currentLineEndOfLineIndex = 0;

                            // Pointer on or below the anchor line: while still inside the anchor
                            // line the end stays at that line's end, so the whole line remains
                            // selected; past it, the end follows the pointer, so with the anchor
                            // at 40 and length 15, pointer 48 gives 55 and pointer 70 gives 70.
                            if (currentPosition < this._selectionStart.StartOffset + this._selectionStart.ExpandedLength)
                            {
                                currentLineEndOfLineIndex = Math.Min(document.TextLength, this._selectionStart.StartOffset + this._selectionStart.ExpandedLength);
                            }
                            else
                            {
                                currentLineEndOfLineIndex = Math.Min(document.TextLength, currentPosition);
                            }
                            this.ParentTextBox.Selection.Select(this._selectionStart.StartOffset, currentLineEndOfLineIndex);
                            this.ParentTextBox.Caret.MoveTo(currentLineEndOfLineIndex);
                        }
                        e.Handled = true;
                    }
                }
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Called when the left mouse button is released.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // Finishes only a drag that began with a press in this margin; other releases go
            // straight to the base handler.
            if (!e.Handled && this._selectionStart != null && this.ParentTextBox != null)
            {
                ITextArea textArea = this.ParentTextBox.TextArea;
                IDocument document = this.ParentTextBox.Document;

                if (textArea != null && document != null)
                {
                    int currentPosition = textArea.GetOffsetFromAreaPosition(e.GetPosition(textArea as IInputElement));

                    TextBoxLine currentLine = document.GetLineAt(currentPosition);

                    // Uses the same range rules as OnMouseMove, so the final selection matches
                    // what the drag last showed.
                    if (currentLine.StartOffset < this._selectionStart.StartOffset)
                    {
                        int endOfLineIndex = Math.Min(document.TextLength, this._selectionStart.StartOffset + this._selectionStart.ExpandedLength);
                        this.ParentTextBox.Selection.Select(currentPosition, endOfLineIndex);
                        this.ParentTextBox.Caret.MoveTo(currentPosition);
                    }
                    else
                    {
                        int currentLineEndOfLineIndex = 0;

                        if (currentPosition < this._selectionStart.StartOffset + this._selectionStart.ExpandedLength)
                        {
                            currentLineEndOfLineIndex = Math.Min(document.TextLength, this._selectionStart.StartOffset + this._selectionStart.ExpandedLength);
                        }
                        else
                        {
                            currentLineEndOfLineIndex = Math.Min(document.TextLength, currentPosition);
                        }
                        this.ParentTextBox.Selection.Select(this._selectionStart.StartOffset, currentLineEndOfLineIndex);
                        this.ParentTextBox.Caret.MoveTo(currentLineEndOfLineIndex);
                    }
                    // Clearing the anchor and releasing capture ends the drag, so later moves no
                    // longer change the selection.
                    this._selectionStart = null;
                    this.ReleaseMouseCapture();
                    e.Handled = true;
                }
            }
            base.OnMouseLeftButtonUp(e);
        }
    }
}
