/*
 * An editor control that builds its helpers in the constructor, each given the control itself, and
 * routes standard and editor commands to them through command bindings. Typed text and keys become
 * caret moves or edits on the document. Edits that touch several places are wrapped in one undo
 * block, and IsReadOnly is checked before each change. A change to any property in
 * LayoutProperties clears the cached layout context and refreshes the text area. The text area
 * appears only once the template supplies PART_ScrollViewer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Editing;
using FoldingCore;
using MarkupHighlighting;
using SpellChecking;
using TextEditing;
using TextPositions;
using TextRendering;
using CustomParagraphProperties = Formatting.CustomParagraphProperties;
using DocumentLine = Document.DocumentLine;
using TextPrinter = Printing.TextPrinter;
using TextStyle = Styling.TextStyle;

namespace RenteTix
{
    /// <summary>
    /// A text editor control: syntax highlighting, folding, undo, search, formatting and printing.
    /// </summary>
    [LicenseProvider(typeof(Licensing.TrialLicenseProvider))]
    [TemplatePart(Name = "PART_ScrollViewer", Type = typeof(ScrollViewerHost))]
    public class TextBox : Control
    {
        public static string LicenseKey;

        /// <summary>
        /// A change replaces both the folding manager and the tag highlighter (see
        /// OnLanguageModeChanged).
        /// </summary>
        public static readonly DependencyProperty LanguageModeProperty = DependencyProperty.Register("LanguageMode", typeof(LanguageModes), typeof(TextBox), new FrameworkPropertyMetadata(LanguageModes.None, OnLanguageModeChanged));

        /// <summary>
        /// A change only re-lays out the text area, without rebuilding the layout context.
        /// </summary>
        public static readonly DependencyProperty IsCurrentLineHighlightedProperty = DependencyProperty.Register("IsCurrentLineHighlighted", typeof(bool), typeof(TextBox), new FrameworkPropertyMetadata(false, OnViewPropertyChanged));

        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBox), new FrameworkPropertyMetadata(TextWrapping.NoWrap));

        public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(TextBox), new FrameworkPropertyMetadata(TextAlignment.Left));

        public static readonly DependencyProperty AcceptsReturnProperty = DependencyProperty.Register("AcceptsReturn", typeof(bool), typeof(TextBox), new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty AcceptsTabProperty = DependencyProperty.Register("AcceptsTab", typeof(bool), typeof(TextBox), new FrameworkPropertyMetadata(true));

        public static readonly DependencyProperty ConvertTabToSpacesProperty = DependencyProperty.Register("ConvertTabToSpaces", typeof(bool), typeof(TextBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Sets both the width of a tab in the layout and the number of spaces a tab becomes when
        /// ConvertTabToSpaces is true.
        /// </summary>
        public static readonly DependencyProperty TabSpacesProperty = DependencyProperty.Register("TabSpaces", typeof(int), typeof(TextBox), new FrameworkPropertyMetadata(4));

        /// <summary>
        /// Checked by ReplaceSelection, by the input handlers and by the Cut, Paste, Undo and Redo
        /// can-execute handlers.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextBox), new FrameworkPropertyMetadata(false, OnViewPropertyChanged));

        public static readonly RoutedEvent CaretPositionChangedEvent = EventManager.RegisterRoutedEvent("CaretPositionChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TextBox));

        // The properties whose change needs a new layout context and a new layout of the text.
        private static readonly DependencyProperty[] LayoutProperties = new DependencyProperty[]
        {
            FontFamilyProperty, FontSizeProperty, FontStyleProperty, FontWeightProperty, FontStretchProperty, ForegroundProperty,
            FlowDirectionProperty, PaddingProperty, TextWrappingProperty, TextAlignmentProperty, TabSpacesProperty
        };

        /// <summary>
        /// Comes from LicenseManager.Validate, which throws when no license is granted, so
        /// construction fails in that case.
        /// </summary>
        private License license;
        private TextBuffer documentLines;
        private TextBoxDocument document;
        private UndoSupport.IUndoManager2 undoManager;
        private TextAreaPresenter textArea;
        private FoldingManager folding;
        private TextBoxSpellChecker inputHandler;
        private Highlighting.SyntaxHighlighter tagHighlighter;
        /// <summary>
        /// Cached layout context; null means it must be rebuilt by GetTextLayout.
        /// </summary>
        private CustomParagraphProperties textLayout;
        /// <summary>
        /// Null until OnApplyTemplate finds a ScrollViewerHost named PART_ScrollViewer.
        /// </summary>
        private ScrollViewerHost scrollViewer;
        private TextMetrics textMetrics;
        private TextBoxClipboard clipboard;
        private TextBoxFormatting formatting;
        private TextPrinter printer;
        private TextSearch search;

        static TextBox()
        {
            // With ThemeInfo pointing at the source assembly, the default style is looked up in
            // this assembly's generic theme.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));
            FocusableProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(true));
        }

        public TextBox()
        {
            license = LicenseManager.Validate(typeof(TextBox), this);

            documentLines = new TextBuffer(this);
            undoManager = new UndoSupport.IUndoManager2(this);
            textArea = new TextAreaPresenter(this);
            // The document wraps documentLines, so the buffer must be created first.
            document = new TextBoxDocument(this, documentLines);
            inputHandler = new TextBoxSpellChecker(this);
            folding = FoldingManager.Create(this);
            textMetrics = new TextMetrics(this);
            clipboard = new TextBoxClipboard(this);
            formatting = new TextBoxFormatting(this);
            printer = new TextPrinter(this);
            search = new TextSearch(this);

            // Each handler reads its field when it runs, so replacing folding later
            // (OnLanguageModeChanged) still reaches the new manager.
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, delegate { clipboard.Copy(); }, CanCopy));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, delegate { clipboard.Cut(); }, CanCut));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, delegate { clipboard.Paste(); }, CanEdit));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, delegate { undoManager.Undo(1); }, CanUndo));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, delegate { undoManager.Redo(1); }, CanRedo));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, delegate { Selection.SelectAll(); }));
            // With no parameter the fold at the caret is collapsed; otherwise the parameter is
            // converted with the invariant culture, so "12" means offset 12.
            CommandBindings.Add(new CommandBinding(TextBoxCommands.FoldingCollapseAt, delegate(object sender, ExecutedRoutedEventArgs e) { folding.CollapseAt(e.Parameter == null ? Caret.Index : Convert.ToInt32(e.Parameter, CultureInfo.InvariantCulture)); }));
            CommandBindings.Add(new CommandBinding(TextBoxCommands.FoldingCollapseAll, delegate { folding.CollapseAll(); }));
            CommandBindings.Add(new CommandBinding(TextBoxCommands.FoldingExpandAll, delegate { folding.ExpandAll(); }));
            // A missing parameter means level 0.
            CommandBindings.Add(new CommandBinding(TextBoxCommands.FoldingCollapseFromLevel, delegate(object sender, ExecutedRoutedEventArgs e) { folding.CollapseFromLevel(e.Parameter == null ? 0 : Convert.ToInt32(e.Parameter, CultureInfo.InvariantCulture)); }));
            CommandBindings.Add(new CommandBinding(TextBoxCommands.MoveToPageStart, delegate { textArea.Caret().MoveCaretToPageStart(CaretMoveKind.Reset); }));
            CommandBindings.Add(new CommandBinding(TextBoxCommands.MoveToPageEnd, delegate { textArea.Caret().MoveCaretToPageEnd(CaretMoveKind.Reset); }));
        }

        #region Properties

        public LanguageModes LanguageMode
        {
            get { return (LanguageModes)GetValue(LanguageModeProperty); }
            set { SetValue(LanguageModeProperty, value); }
        }

        public bool IsCurrentLineHighlighted
        {
            get { return (bool)GetValue(IsCurrentLineHighlightedProperty); }
            set { SetValue(IsCurrentLineHighlightedProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public bool AcceptsReturn
        {
            get { return (bool)GetValue(AcceptsReturnProperty); }
            set { SetValue(AcceptsReturnProperty, value); }
        }

        public bool AcceptsTab
        {
            get { return (bool)GetValue(AcceptsTabProperty); }
            set { SetValue(AcceptsTabProperty, value); }
        }

        public bool ConvertTabToSpaces
        {
            get { return (bool)GetValue(ConvertTabToSpacesProperty); }
            set { SetValue(ConvertTabToSpacesProperty, value); }
        }

        public int TabSpaces
        {
            get { return (int)GetValue(TabSpacesProperty); }
            set { SetValue(TabSpacesProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public event RoutedEventHandler CaretPositionChanged
        {
            add { AddHandler(CaretPositionChangedEvent, value); }
            remove { RemoveHandler(CaretPositionChangedEvent, value); }
        }

        public IDocument Document
        {
            get { return document; }
        }

        public ISelection Selection
        {
            get { return textArea.Selection(); }
        }

        public ICaret Caret
        {
            get { return textArea.Caret(); }
        }

        public ITextArea TextArea
        {
            get { return textArea; }
        }

        public IFolding Folding
        {
            get { return folding; }
        }

        public IUndoManager UndoManager
        {
            get { return undoManager; }
        }

        public IClipboard Clipboard
        {
            get { return clipboard; }
        }

        public IFormatting Formatting
        {
            get { return formatting; }
        }

        public IPrinting Printing
        {
            get { return printer; }
        }

        public ITextSearch Search
        {
            get { return search; }
        }

        public TextMetrics TextMetrics
        {
            get { return textMetrics; }
        }

        /// <summary>
        /// Gets the scroll viewer of the template, which hosts the text area.
        /// </summary>
        public ScrollViewerHost ParentScrollViewer
        {
            get { return scrollViewer; }
        }

        /// <summary>
        /// Creates a position in the text that follows the edits.
        /// </summary>
        public TextPosition CreateTextPosition(int offset)
        {
            return new TextPosition(this, offset);
        }

        #endregion

        #region Internal accessors

        internal TextBuffer GetDocumentLines()
        {
            return documentLines;
        }

        internal TextAreaPresenter GetTextArea()
        {
            return textArea;
        }

        internal FoldingManager GetFolding()
        {
            return folding;
        }

        internal TextBoxSpellChecker GetInputHandler()
        {
            return inputHandler;
        }

        internal Highlighting.SyntaxHighlighter GetTagHighlighter()
        {
            return tagHighlighter;
        }

        /// <summary>
        /// Gets the layout context of the text, rebuilt when a font or layout property changes.
        /// </summary>
        internal CustomParagraphProperties GetTextLayout()
        {
            // Built lazily and dropped in OnPropertyChanged. The tab width is the measured width
            // of TabSpaces spaces, so with 4 it is the width of "    " in the current font.
            if (textLayout == null)
            {
                Typeface typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
                FormattedText tab = new FormattedText(new string(' ', TabSpaces), CultureInfo.CurrentCulture, FlowDirection, typeface, FontSize, Foreground);
                TextStyle style = new TextStyle(FontSize, TextAlignment, new TextDecorationCollection(), Foreground, typeface);
                textLayout = new CustomParagraphProperties(style, TextWrapping, FlowDirection, tab.WidthIncludingTrailingWhitespace);
            }
            return textLayout;
        }

        #endregion

        #region Property changes

        private static void OnLanguageModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = (TextBox)d;
            LanguageModes mode = (LanguageModes)e.NewValue;
            // A fresh folding manager is made on every mode change, and the Folding property
            // returns the new instance from then on.
            textBox.folding = FoldingManager.Create(textBox);
            // Only Xml, Html and Aspx get a tag highlighter; every other mode sets it to null.
            textBox.tagHighlighter = mode == LanguageModes.Xml || mode == LanguageModes.Html || mode == LanguageModes.Aspx ? new XmlTagHighlighter(textBox) : null;
            textBox.textArea.RefreshAll();
        }

        private static void OnViewPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBox)d).textArea.InvalidateLayout(false, false);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // textArea is null until the constructor assigns it, and this check keeps earlier
            // property changes from reaching it. Array.IndexOf matches the DependencyProperty
            // objects by reference.
            if (textArea != null && Array.IndexOf(LayoutProperties, e.Property) >= 0)
            {
                textLayout = null;
                textArea.RefreshAll();
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // An element can have only one parent, so the text area is taken out of the old viewer
            // before a new template hosts it.
            if (scrollViewer != null)
            {
                scrollViewer.Content = null;
            }
            scrollViewer = GetTemplateChild("PART_ScrollViewer") as ScrollViewerHost;
            if (scrollViewer != null)
            {
                scrollViewer.Content = textArea;
                // Now in the tree, the presenter finds a language definition in the window's resources.
                textArea.RefreshView(false);
            }
        }

        #endregion

        #region Editing

        /// <summary>
        /// Replaces the selected text, or inserts at the caret, as the user does; refused when read-only.
        /// </summary>
        internal bool ReplaceSelection(string text)
        {
            if (IsReadOnly)
            {
                return false;
            }
            TextBoxSelection selection = textArea.Selection();
            int offset = Caret.Index;
            // Only a non-empty selection opens an undo block, so the removal and the insertion
            // undo as one step.
            bool block = !selection.IsEmpty();
            if (block)
            {
                offset = selection.OffsetStart;
                undoManager.BeginUndoBlock();
            }
            try
            {
                if (block)
                {
                    List<TextRange> ranges = selection.GetSelectedText();
                    // Ranges are removed from last to first so the earlier offsets stay valid.
                    // With ranges at 2–4 and 10–12, removing 10–12 first leaves offset 2
                    // unchanged.
                    for (int i = ranges.Count - 1; i >= 0; i--)
                    {
                        document.RemoveText(ranges[i].Offset, ranges[i].Length);
                    }
                }
                // InsertText returns the count inserted, so the caret lands after the new text:
                // inserting "abc" at 5 with a result of 3 gives 8.
                offset += document.InsertText(offset, text);
            }
            finally
            {
                // The block is closed even when an edit throws, so the undo manager never stays
                // inside an open block.
                if (block)
                {
                    undoManager.EndUndoBlock();
                }
            }
            selection.SelectNone();
            Caret.MoveTo(offset);
            return true;
        }

        private void TypeText(string text)
        {
            TextBoxCaret caret = textArea.Caret();
            int offset = caret.Index;
            // Overwrite happens only with an empty selection, insert mode off and the caret before
            // the line end, so a line break is never overwritten. This path does not check
            // IsReadOnly; both callers check it first.
            if (!textArea.Selection().IsEmpty() || !caret.InsertMode || offset >= documentLines.GetLineAt(offset).GetEndOffset())
            {
                ReplaceSelection(text);
                return;
            }
            // In "abc" with the caret at 1, typing "x" in overwrite mode gives "axc" and moves the
            // caret to 2.
            if (document.ReplaceText(offset, 1, text) > 0)
            {
                caret.MoveTo(offset + text.Length);
            }
        }

        private void DeleteBack()
        {
            int offset = Caret.Index;
            // At offset 0 with no selection, ReplaceSelection inserts an empty string, so nothing
            // changes.
            if (!textArea.Selection().IsEmpty() || offset == 0)
            {
                ReplaceSelection("");
                return;
            }
            int start = offset - 1;
            // A CR LF pair is removed as one. In "a\r\nb" with the caret at 3, start moves from 2
            // to 1 and two characters go.
            if (start > 0 && documentLines.GetCharAt(start) == '\n' && documentLines.GetCharAt(start - 1) == '\r')
            {
                start--;
            }
            if (document.RemoveText(start, offset - start) > 0)
            {
                Caret.MoveTo(start);
            }
        }

        private void DeleteForward()
        {
            int offset = Caret.Index;
            // At the end of the text with no selection, this leaves the text unchanged.
            if (!textArea.Selection().IsEmpty() || offset >= documentLines.GetTextLength())
            {
                ReplaceSelection("");
                return;
            }
            // A "\r" directly followed by "\n" is deleted as one two-character break, and the
            // caret stays where it was.
            int length = offset + 1 < documentLines.GetTextLength() && documentLines.GetCharAt(offset) == '\r' && documentLines.GetCharAt(offset + 1) == '\n' ? 2 : 1;
            if (document.RemoveText(offset, length) > 0)
            {
                Caret.MoveTo(offset);
            }
        }

        /// <summary>
        /// Tab and Shift+Tab: indents or unindents the selected lines, or the caret's line for Shift+Tab;
        /// otherwise a Tab is typed.
        /// </summary>
        private void Indent(bool unindent)
        {
            ISelection selection = Selection;
            int firstLine = documentLines.FindLineIndex(selection.TextLength > 0 ? selection.OffsetStart : Caret.Index);
            int lastLine = documentLines.FindLineIndex(selection.TextLength > 0 ? selection.OffsetEnd : Caret.Index);
            // Tab on a single line types a tab, or TabSpaces spaces when ConvertTabToSpaces is
            // true; Shift+Tab on a single line still unindents it.
            if (firstLine == lastLine && !unindent)
            {
                TypeText(ConvertTabToSpaces ? new string(' ', TabSpaces) : "\t");
                return;
            }
            // All line changes share one undo block, so one Undo restores every line.
            undoManager.BeginUndoBlock();
            try
            {
                for (int i = firstLine; i <= lastLine; i++)
                {
                    // The line is read again on each pass, so its offset reflects the replacements
                    // already made above it.
                    DocumentLine line = documentLines.GetLines()[i];
                    string text;
                    if (unindent)
                    {
                        text = ConvertTabToSpaces ? documentLines.GetIndentSpacesTrimmed(i, TabSpaces) : documentLines.GetIndentTabsTrimmed(i, TabSpaces);
                    }
                    else
                    {
                        text = ConvertTabToSpaces ? documentLines.GetIndentAsSpaces(i, TabSpaces) : documentLines.GetIndentAsTabs(i, TabSpaces);
                    }
                    // Lines whose new text equals the current text are skipped, so they add no
                    // edit to the undo block.
                    if (text == documentLines.GetSubstring(line.GetOffset(), line.GetLength()))
                    {
                        continue;
                    }
                    document.ReplaceText(line.GetOffset(), line.GetLength(), text);
                }
            }
            finally
            {
                undoManager.EndUndoBlock();
            }
            // After a single-line unindent the caret goes to the end of the line's indent.
            // Otherwise the whole changed lines are selected, with the caret at the end of the
            // last line.
            if (firstLine == lastLine)
            {
                Caret.MoveTo(documentLines.GetIndentEnd(firstLine));
                return;
            }
            int end = documentLines.GetLines()[lastLine].GetEndOffset();
            selection.Select(documentLines.GetLines()[firstLine].GetOffset(), end);
            Caret.MoveTo(end);
        }

        private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Selection.TextLength > 0;
        }

        private void CanCut(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsReadOnly && Selection.TextLength > 0;
        }

        private void CanEdit(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsReadOnly;
        }

        private void CanUndo(object sender, CanExecuteRoutedEventArgs e)
        {
            // Undo and Redo are also disabled while the control is read-only.
            e.CanExecute = !IsReadOnly && undoManager.CanUndo;
        }

        private void CanRedo(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsReadOnly && undoManager.CanRedo;
        }

        #endregion

        #region Input

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            base.OnTextInput(e);
            // Input already handled by the base, empty text, or a read-only control leaves the
            // event untouched.
            if (e.Handled || string.IsNullOrEmpty(e.Text) || IsReadOnly)
            {
                return;
            }
            // Text containing any control character, such as "\r" from Enter or "\b" from
            // Backspace, is ignored here because OnKeyDown handles those keys.
            foreach (char c in e.Text)
            {
                if (char.IsControl(c))
                {
                    return;
                }
            }
            TypeText(e.Text);
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled)
            {
                return;
            }
            // While Alt is held the key arrives as Key.System, and the real key is in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            bool alt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
            // Without Shift, a move clears the selection. Shift extends it, and Shift+Alt without
            // wrapping extends a block selection instead.
            CaretMoveKind kind = !shift ? CaretMoveKind.Reset : alt && TextWrapping == TextWrapping.NoWrap ? CaretMoveKind.ExtendBlock : CaretMoveKind.Extend;
            TextBoxCaret caret = textArea.Caret();
            // Handled is set up front and reset in the default branch, so only the keys listed
            // below are consumed.
            e.Handled = true;
            switch (key)
            {
                case Key.Left:
                    if (control)
                        caret.MoveCaretToOffset(documentLines.GetPreviousWordStart(caret.GetCaretPosition()), kind);
                    else
                        caret.MoveCaretLeft(kind);
                    break;
                case Key.Right:
                    if (control)
                        caret.MoveCaretToOffset(documentLines.GetNextWordStart(caret.GetCaretPosition()), kind);
                    else
                        caret.MoveCaretRight(kind);
                    break;
                case Key.Home:
                    // Ctrl+Home and Ctrl+End go to offset 0 and to the text length. Plain Home and
                    // End keep the caret's line and pass 0 or int.MaxValue to the text area, which
                    // maps the pair back to an offset.
                    if (control)
                        caret.MoveCaretToOffset(new Navigation.Cursor2(0), kind);
                    else
                        caret.MoveCaretToOffset(textArea.ToOffset(new OffsetRange(textArea.ToTextLocation(caret.GetCaretPosition()).Position, 0)), kind);
                    break;
                case Key.End:
                    if (control)
                        caret.MoveCaretToOffset(new Navigation.Cursor2(documentLines.GetTextLength()), kind);
                    else
                        caret.MoveCaretToOffset(textArea.ToOffset(new OffsetRange(textArea.ToTextLocation(caret.GetCaretPosition()).Position, int.MaxValue)), kind);
                    break;
                case Key.Up:
                    caret.MoveCaretUp(kind);
                    break;
                case Key.Down:
                    caret.MoveCaretDown(kind);
                    break;
                case Key.PageUp:
                    caret.PageUp(kind);
                    break;
                case Key.PageDown:
                    caret.PageDown(kind);
                    break;
                case Key.Insert:
                    caret.InsertMode = !caret.InsertMode;
                    break;
                case Key.Enter:
                    // Enter is consumed only when AcceptsReturn is true and the replacement
                    // succeeds, so in a read-only control it keeps routing.
                    e.Handled = AcceptsReturn && ReplaceSelection(Environment.NewLine);
                    break;
                case Key.Back:
                    // In a read-only control Backspace and Delete are still consumed but change
                    // nothing.
                    if (!IsReadOnly)
                        DeleteBack();
                    break;
                case Key.Delete:
                    if (!IsReadOnly)
                        DeleteForward();
                    break;
                case Key.Tab:
                    // Ctrl+Tab is left unhandled so it keeps routing, and so is Tab when
                    // AcceptsTab is false or the control is read-only.
                    e.Handled = AcceptsTab && !IsReadOnly && !control;
                    if (e.Handled)
                        Indent(shift);
                    break;
                default:
                    e.Handled = false;
                    break;
            }
        }

        private bool IsOverTextArea(MouseEventArgs e)
        {
            // The upper bounds are exclusive, so a point exactly at the text area's width or
            // height counts as outside.
            Point point = e.GetPosition(textArea);
            return point.X >= 0 && point.Y >= 0 && point.X < textArea.ActualWidth && point.Y < textArea.ActualHeight;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.Handled || !IsOverTextArea(e))
            {
                return;
            }
            // Taking focus first lets the text area receive the following key input.
            Focus();
            // Capturing raises a mouse move at once, taken as a drag: capture before the click selects.
            CaptureMouse();
            textArea.HandleMouseButtonDown(e);
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // A move counts as a drag only while this control holds the capture and the left
            // button is down; any other move is passed on as a hover.
            if (IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            {
                textArea.HandleMouseDrag(e);
            }
            else
            {
                textArea.HandleMouseMove(e);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Releasing the capture ends the drag path in OnMouseMove.
            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus changes are forwarded so the text area can react to gaining and losing
            // keyboard focus.
            textArea.HandleGotFocus(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            textArea.HandleLostFocus(e);
        }

        #endregion
    }
}
