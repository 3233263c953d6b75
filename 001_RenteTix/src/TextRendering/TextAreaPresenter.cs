/*
 * Lays out, draws and scrolls the text of a RenteTix.TextBox document inside a WPF element, and
 * maps between character offsets, line positions and screen points. Document lines are formatted
 * lazily by FormatLine into WPF TextLine rows wrapped to the available width, and
 * measureDocumentSize estimates the total extent from character counts. drawTextEx paints from
 * firstVisiblePosition downward into one DrawingVisual, records lastVisiblePosition and rebuilds
 * the visible line collection, and ResetOffscreenLines then drops the formatting of every line
 * outside that range. The IScrollInfo members and EnsureOffsetVisible move firstVisiblePosition
 * and call UpdateScrollPosition, which recomputes the vertical offset and redraws. Lines whose
 * HasNoMarkers() is false are stepped over as hidden, mostly only when a folding manager is
 * present.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Document;
using Editing;
using Folding3;
using Markers3;
using TextChanges;
using TextPositions;

namespace TextRendering {
  /// <summary>
  /// Carries the text area contract, property change notification and IScrollInfo on one element;
  /// its only visual child is textVisual, while caret, selection and the caret-attached adorner are
  /// placed in the adorner layer above it.
  /// </summary>
  internal class TextAreaPresenter : FrameworkElement, RenteTix.ITextArea,
                                      System.ComponentModel.INotifyPropertyChanged,
                                      System.Windows.Controls.Primitives.IScrollInfo {
    /// <summary>
    /// While true, RefreshView, RefreshAtOffset and ReflowLines return at once; SuspendUpdates
    /// clears it and then runs a full refresh to catch up.
    /// </summary>
    private bool updatesSuspended;
    /// <summary>
    /// Set by InvalidateLayout so the next MeasureOverride recomputes the extent even when the
    /// constraint barely changed; MeasureOverride clears it after a full measure.
    /// </summary>
    private bool forceRemeasure;

    /// <summary>
    /// Cache key for GetCharWidth: the layout object the cached width was measured with, compared
    /// by reference, so a new layout object forces a new measurement.
    /// </summary>
    private Formatting.CustomParagraphProperties cachedLayoutContext;
    private double cachedCharWidth;

    /// <summary>
    /// Created on the first FormatLine call that has rows to format, then reused for every later
    /// line.
    /// </summary>
    private TextFormatter textFormatter;

    /// <summary>
    /// Estimated extent from measureDocumentSize; MeasureOverride returns it and
    /// ExtentHeight/ExtentWidth expose it to the scroll owner.
    /// </summary>
    private Size documentSize = new Size();

    /// <summary>
    /// Last measure constraint, read through ViewportWidth and ViewportHeight.
    /// </summary>
    private Size viewportSize = new Size();
    /// <summary>
    /// X is the horizontal scroll in pixels relative to the alignment base used by
    /// SetHorizontalOffset; Y is the pixel top of firstVisiblePosition as computed by GetPositionY.
    /// </summary>
    private Point scrollOffset = new Point();
    /// <summary>
    /// Size last passed to measureDocumentSize; its width minus 5 and minus the horizontal padding
    /// is the wrap width, and its height is where drawing stops.
    /// </summary>
    private Size availableSize = new Size();

    /// <summary>
    /// Guards UpdateScrollPosition against re-entry, since the redraw it starts calls
    /// ClampFirstVisibleLine, which can call UpdateScrollPosition again.
    /// </summary>
    private bool isUpdatingScroll;
    /// <summary>
    /// Throttle state for MeasureOverride: a deferred measure is queued while measurePending is
    /// set, and lastMeasureTick holds the tick count of the last full measure.
    /// </summary>
    private bool measurePending;
    private int lastMeasureTick = 0;

    /// <summary>
    /// Replaced wholesale by each drawTextEx pass with the lines actually painted;
    /// ResetOffscreenLines reads its first and last line indexes.
    /// </summary>
    private RenteTix.TextBoxLineCollection visibleLines;

    /// <summary>
    /// Holds textVisual as this element's visual child, served through GetVisualChild and
    /// VisualChildrenCount.
    /// </summary>
    private VisualCollection visuals;

    private RenteTix.TextBoxCaret caret;

    private RenteTix.TextBoxSelection selection;

    private RenteTix.TextBoxCaretAttachedAdorner caretAttachedAdorner;

    private RenteTix.TextBox textBox;

    /// <summary>
    /// Both positions pair a logical line index with a visual (wrapped row) index.
    /// firstVisiblePosition drives drawing and scrolling; lastVisiblePosition is written by drawing
    /// and by FindLastVisiblePosition.
    /// </summary>
    private TextPositions.TextPosition2 lastVisiblePosition = new TextPositions.TextPosition2(0, 0);
    private TextPositions.TextPosition2 firstVisiblePosition = new TextPositions.TextPosition2(0, 0);

    private bool canHorizontallyScroll;
    private bool canVerticallyScroll;

    private System.Windows.Controls.ScrollViewer scrollOwner;

    /// <summary>
    /// All text rows and line backgrounds are drawn into this single visual.
    /// </summary>
    private DrawingVisual textVisual = new DrawingVisual();

    private System.ComponentModel.PropertyChangedEventHandler propertyChanged;

    private System.Windows.Threading.DispatcherTimer refreshTimer;

    /// <summary>
    /// Sample text for GetCharWidth, filled once by the static constructor.
    /// </summary>
    private static string sampleCharacters;

    /// <summary>
    /// The sample is decoded once for the type and shared by all instances.
    /// </summary>
    static TextAreaPresenter() { sampleCharacters = TextCodec.DecodeBase64("YQBiAGMAZABlAGYAZwBoAGkAagBrAGwAbQBuAG8AcABxAHIAcwB0AHUAdgB3AHgAeQB6AEEAQgBDAEQARQBGAEcASABJAEoASwBMAE0ATgBPAFAAUQBSAFMAVABVAFYAVwBYAFkAWgAxADIAMwA0ADUANgA3ADgAOQAwAA=="); }

    /// <summary>
    /// The selection is created before the caret because the caret is handed the selection;
    /// textVisual is added to visuals so WPF sees it as a child.
    /// </summary>
    internal TextAreaPresenter(RenteTix.TextBox textBox) {
      visuals = new VisualCollection(this);

      this.textBox = textBox;
      this.selection = new RenteTix.TextBoxSelection(this);
      this.caret = new RenteTix.TextBoxCaret(this, this.selection);
      this.caretAttachedAdorner = new RenteTix.TextBoxCaretAttachedAdorner(this);

      visuals.Add(textVisual);

      visibleLines = new RenteTix.TextBoxLineCollection(this);
    }

    internal void RefreshAll() {
      RefreshView(true);
    }

    /// <summary>
    /// Optionally clears all foldings, has the input handler rebuild its spell check, then reflows
    /// every line, which ends in a full remeasure and redraw.
    /// </summary>
    internal void RefreshView(bool clearFoldings) {
      if (updatesSuspended)
        return;

      if (FoldingManagerAccessor() != null) {
        if (clearFoldings) {
          FoldingManagerAccessor().Clear();
        }
      }

      if (textBox.GetInputHandler() != null) {
        textBox.GetInputHandler().RebuildSpellCheck();
      }

      ReflowLines();
    }

    /// <summary>
    /// Incremental refresh after an edit; a null change falls back to RefreshAll. Lines from the
    /// edited one onward are reset until one reports it needs no reset, then the edited line is
    /// reformatted so its new width and row count can be compared with the old ones.
    /// </summary>
    internal void RefreshAtOffset(ChangeEventArgs e) {
      if (updatesSuspended)
        return;

      if (e == null) {
        RefreshAll();
        return;
      }

      Document().FindLineIndex(e.Offset);
      // The input handler invalidates its own state for the changed range before the lines are
      // reset.
      this.OwnerTextBox().GetInputHandler().InvalidateRange(e);

      if (FoldingManagerAccessor() != null) {
        FoldingManagerAccessor().OnDocumentChanged(e);
      }

      // Wrap width, the same formula as in ReflowLines, FormatLine and ResetOffscreenLines: width
      // 400 with padding 4 left and 4 right gives 400 - 5 - 8 = 387. A width of 5 or less becomes
      // 0 before padding is taken off; only FormatLine clamps a negative result to 0.
      double availableWidth = availableSize.Width > 5 ? availableSize.Width - 5 : 0;
      availableWidth -= this.OwnerTextBox().Padding.Left + this.OwnerTextBox().Padding.Right;

      DocumentLine line = Document().GetLineAt(e.Offset);
      DocumentLine changedLine = line;
      // Row count of the line before the edit, or 0 when the change carries no line, for
      // comparison after reformatting.
      int oldLineCount = e.ChangedLine != null ? e.ChangedLine.GetTextLines().Count : 0;
      int resetCount = 0;
      // Walks forward from the edited line and stops at the first line whose TryReset returns
      // false; resetCount counts the lines that were reset, including the edited one.
      for (; line != null; line = line.GetNextLine()) {
        if (!line.TryReset(availableWidth)) {
          break;
        }
        resetCount++;
      }

      FormatLine(changedLine);
      double newWidth = changedLine.GetTextWidth();
      // The extent is recomputed only when more than one line was reset, the edited line is now
      // wider than the document, or its wrapped row count changed; otherwise the cached extent
      // stays.
      bool sizeChanged = resetCount > 1 || newWidth > documentSize.Width || oldLineCount != changedLine.GetTextLines().Count;

      InvalidateLayout(false, sizeChanged);
    }

    /// <summary>
    /// Marks every document line for refresh, resets it to the current wrap width and drops its
    /// formatted text, so the next FormatLine rebuilds it; the visible lines are then marked and a
    /// full remeasure is forced.
    /// </summary>
    internal void ReflowLines() {
      if (updatesSuspended)
        return;

      double availableWidth = availableSize.Width > 5 ? availableSize.Width - 5 : 0;
      availableWidth -= this.OwnerTextBox().Padding.Left + this.OwnerTextBox().Padding.Right;

      DocumentLine currentLine;
      for (currentLine = Document().GetFirstLine(); currentLine != null; currentLine = currentLine.GetNextLine()) {
        currentLine.SetNeedsRefresh(true);
        currentLine.TryReset(availableWidth);
        currentLine.SetFormattedText(null);
      }

      MarkVisibleLines();
    }

    /// <summary>
    /// Flags every currently visible line, then forces a remeasure and an extent update.
    /// </summary>
    internal void MarkVisibleLines() {
      foreach (RenteTix.TextBoxLine visibleLine in VisibleLines) {
        visibleLine.isMarked = true;
      }

      InvalidateLayout(true, true);
    }

    /// <summary>
    /// Acts only on a change of state; resuming runs RefreshAll because refreshes requested while
    /// suspended were dropped.
    /// </summary>
    internal void SuspendUpdates(bool suspend) {
      if (updatesSuspended != suspend) {
        updatesSuspended = suspend;
        if (!updatesSuspended)
          RefreshAll();
      }
    }

    /// <summary>
    /// The remeasure flag is overwritten rather than combined with an earlier request. The extent
    /// is recomputed only when both available dimensions are positive, the scroll owner and
    /// adorners are invalidated, text is redrawn at once, and a WPF measure pass is scheduled
    /// afterwards.
    /// </summary>
    internal void InvalidateLayout(bool remeasure, bool updateSize) {
      forceRemeasure = remeasure;

      if (updateSize && (availableSize.Width > 0 && availableSize.Height > 0))
        documentSize = measureDocumentSize(availableSize);

      if (ScrollOwner != null)
        ScrollOwner.InvalidateScrollInfo();

      if (caret != null)
        caret.InvalidateVisual();

      if (selection != null)
        selection.InvalidateVisual();

      if (caretAttachedAdorner != null)
        caretAttachedAdorner.InvalidateVisual();

      drawText();
      InvalidateMeasure();
    }

    internal void RefreshLayout() {
      InvalidateLayout(false, true);
    }

    /// <summary>
    /// Height of the first row of the first document line, used as the uniform line height in
    /// scrolling and extent estimates; it relies on the document having a first line that formats
    /// to at least one row.
    /// </summary>
    internal double GetLineHeight() {
      FormatLine(Document().GetFirstLine());
      return Document().GetFirstLine().GetTextLines()[0].Height;
    }

    /// <summary>
    /// Returns the cached width while the layout object is the same reference; otherwise measures
    /// the sample with the default run properties and divides by its length, so 400 px over 50
    /// characters gives an average of 8 px.
    /// </summary>
    internal double GetCharWidth() {
      if (cachedLayoutContext == OwnerTextBox().GetTextLayout()) {
        return cachedCharWidth;
      }

      FormattedText formattedText = new FormattedText(
      sampleCharacters,
      System.Globalization.CultureInfo.CurrentCulture,
      this.OwnerTextBox().GetTextLayout().FlowDirection,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.Typeface,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.FontRenderingEmSize,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.ForegroundBrush
      );
      cachedLayoutContext = OwnerTextBox().GetTextLayout();
      cachedCharWidth = formattedText.WidthIncludingTrailingWhitespace / sampleCharacters.Length;
      return cachedCharWidth;
    }

    /// <summary>
    /// Width of count spaces in the default font; WidthIncludingTrailingWhitespace is used because
    /// the text is all whitespace, which FormattedText.Width leaves out.
    /// </summary>
    internal double GetSpaceWidth(int count) {
      FormattedText formattedText = new FormattedText(
     new string(' ', count),
      System.Globalization.CultureInfo.CurrentCulture,
      this.OwnerTextBox().GetTextLayout().FlowDirection,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.Typeface,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.FontRenderingEmSize,
      this.OwnerTextBox().GetTextLayout().DefaultTextRunProperties.ForegroundBrush
      );

      return formattedText.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Estimates the document extent without formatting every line, and stores inputSize as
    /// availableSize as a side effect. Each line counts as (length + 3) character widths; a line
    /// whose EndsWithNewLine() is already true uses its real text width and height instead, and in
    /// wrap mode the others get floor(width x 1.25 / available) extra rows. A 100-character line at
    /// 8 px is 824 px; at 400 px available that is floor(1030 / 400) = 2 extra rows plus 1, so 48
    /// px with 16 px lines.
    /// </summary>
    private Size measureDocumentSize(Size inputSize) {
      Size size = new Size();
      availableSize = inputSize;
      double widthOfChar = GetCharWidth();

      // At least one character wide, so the wrap division below never divides by a smaller width.
      double width = Math.Max(inputSize.Width, widthOfChar);
      double maxLineWidth = 0;
      double currentLineWidth = 0;

      TextWrapping textWrapping = textBox.TextWrapping;

      double lineHeight = GetLineHeight();

      DocumentLine line = Document().GetFirstLine();
      while (line != null) {
        currentLineWidth = (line.GetLength() + 3) * widthOfChar;
        if (currentLineWidth > maxLineWidth)
          maxLineWidth = currentLineWidth;

        if (line.EndsWithNewLine()) {
          line.SetRenderSize(line.GetTextWidth(), line.GetTextHeight());
        } else if (textWrapping != TextWrapping.NoWrap && !Double.IsInfinity(width)) {
          double wrappedHeight = Math.Floor(currentLineWidth * 1.25 / width) * lineHeight;
          line.SetRenderSize(width, wrappedHeight + lineHeight);
        } else {
          line.SetRenderSize(currentLineWidth, lineHeight);
        }
        size.Height += line.GetRenderHeight();
        line = line.GetNextLine();

        // Lines with markers after each counted line are skipped and contribute no height, whether
        // or not a folding manager exists.
        while (line != null && !line.HasNoMarkers()) {
          line = line.GetNextLine();
        }
      }

      // Without wrapping the extent is the widest estimated line plus left padding; with wrapping
      // it is the available width plus left padding minus one character.
      if (textWrapping == TextWrapping.NoWrap)
        size.Width = maxLineWidth + OwnerTextBox().Padding.Left;
      else
        size.Width = width + OwnerTextBox().Padding.Left - widthOfChar;

      return size;
    }

    /// <summary>
    /// Makes sure a document line has its TextLine rows for the current wrap width, appending rows
    /// until the line's EndsWithNewLine() reports true; each row starts where the previous row
    /// ended. A null line throws ArgumentNullException. Returns true only when rows had to be
    /// formatted on this call.
    /// </summary>
    internal bool FormatLine(DocumentLine documentLine) {
      if (documentLine == null) {
        throw new System.ArgumentNullException(TextCodec.DecodeBase64(""));
      }

      Rendering.EditorTextSource bufferProvider = null;

      // Infinite or negative widths, as from an unbounded measure or wide padding, are clamped to
      // 0.
      double viewportWidth = availableSize.Width > 5 ? availableSize.Width - 5 : 0;
      viewportWidth -= this.OwnerTextBox().Padding.Left + this.OwnerTextBox().Padding.Right;

      if (Double.IsInfinity(viewportWidth) || viewportWidth < 0)
        viewportWidth = 0;

      // A line formatted for another width, or whose total and visual lengths differ, is reset so
      // its rows are rebuilt below.
      if (documentLine.GetAvailableWidth() != viewportWidth ||
        documentLine.GetTotalLength() != documentLine.GetVisualLength()) {
        documentLine.SetNeedsRefresh(true);
        documentLine.TryReset(viewportWidth);
      }

      int textSourceCharacterIndex = 0;
      bool needsFormatting = !documentLine.EndsWithNewLine();

      while (!documentLine.EndsWithNewLine()) {
        if (bufferProvider == null) {
          bufferProvider = new Rendering.EditorTextSource(OwnerTextBox(), documentLine);
        }

        if (textFormatter == null) {
          textFormatter = TextFormatter.Create();
        }

        // Formats one row from the line's text source at the running character index with the
        // shared paragraph properties and the line's own run cache; no previous line break is
        // passed.
        TextLine line = textFormatter.FormatLine(
            bufferProvider,
            textSourceCharacterIndex,
            viewportWidth,
            GetTextLayoutContext(),
            null,
            documentLine.GetRunCache()
            );
        documentLine.AddTextLine(line);
        textSourceCharacterIndex += line.Length;
      }
      return needsFormatting;
    }

    /// <summary>
    /// Height of one visual row, formatting its logical line first; the row index must exist in
    /// that line.
    /// </summary>
    internal double GetSegmentHeight(TextPositions.TextPosition2 position) {
      DocumentLine line = Document().GetLines()[position.LogicalIndex];
      FormatLine(line);
      return line.GetTextLines()[position.GetVisualIndex()].Height;
    }

    /// <summary>
    /// Width of one visual row including trailing whitespace, formatting its logical line first.
    /// </summary>
    internal double GetSegmentWidth(TextPositions.TextPosition2 position) {
      DocumentLine line = Document().GetLines()[position.LogicalIndex];
      FormatLine(line);
      return line.GetTextLines()[position.GetVisualIndex()].WidthIncludingTrailingWhitespace;
    }

    internal double GetPositionY(TextPositions.TextPosition2 position) {
      DocumentLine docLine = Document().GetFirstLine();

      if (OwnerTextBox().TextWrapping == TextWrapping.NoWrap) {
        double result = 0;

        if (FoldingManagerAccessor() != null && FoldingManagerAccessor().FoldingCount > 0) {
          DocumentLine line = Document().GetFirstLine();
          double lineHeight = GetLineHeight();
          int j = 0;
          // Counter j includes skipped hidden lines so it stays comparable with the logical index.
          while (line != null && j < position.LogicalIndex) {
            j++;
            result += lineHeight;
            line = line.GetNextLine();

            while (line != null && !line.HasNoMarkers()) {
              j++;
              line = line.GetNextLine();
            }
          }
        } else {
          result = position.LogicalIndex * GetLineHeight();
        }

        return result;
      }
      double y = 0;

      int currentLineIndex = 0;
      while (docLine != null) {
        if (currentLineIndex == position.LogicalIndex) {
          break;
        }

        currentLineIndex++;
        // Render heights come from measureDocumentSize and may be estimates rather than formatted
        // row heights.
        y += docLine.GetRenderHeight();
        docLine = docLine.GetNextLine();

        while (docLine != null && !docLine.HasNoMarkers()) {
          currentLineIndex++;
          docLine = docLine.GetNextLine();
        }
      }

      if (currentLineIndex == position.LogicalIndex) {
        FormatLine(docLine);
        for (int i = 0; i < position.GetVisualIndex(); i++) {
          y += docLine.GetTextLines()[i].Height;
        }
      }
      return y;
    }

    /// <summary>
    /// Location one visual row down with the column clamped to the target row's length without its
    /// newline; a 12-character row turns column 20 into 12. Returns null at the document end.
    /// Without a folding manager it steps within the line or onto the next logical line; with one
    /// it skips hidden lines and round-trips through offsets.
    /// </summary>
    internal OffsetRange GetRangeAfter(OffsetRange location) {
      DocumentLine line = Document().GetLines()[location.Position.LogicalIndex];

      if (FoldingManagerAccessor() == null) {
        if (location.Position.GetVisualIndex() < line.GetTextLines().Count - 1) {
          int lineLength = line.GetTextLines()[location.Position.GetVisualIndex() + 1].Length - line.GetTextLines()[location.Position.GetVisualIndex() + 1].NewlineLength;
          int column = location.Column > lineLength ? lineLength : location.Column;
          return new OffsetRange(location.Position.LogicalIndex, location.Position.GetVisualIndex() + 1, column);
        } else if (location.Position.LogicalIndex < Document().GetLines().Count - 1) {
          DocumentLine nextLine = Document().GetLines()[location.Position.LogicalIndex + 1];
          FormatLine(nextLine);
          // Moving onto the next logical line keeps the column as it is in this branch.
          return new OffsetRange(location.Position.LogicalIndex + 1, 0, location.Column);
        } else {
          return null;
        }
      }

      if (location.Position.GetVisualIndex() < line.GetTextLines().Count - 1) {
        int lineLength = line.GetTextLines()[location.Position.GetVisualIndex() + 1].Length - line.GetTextLines()[location.Position.GetVisualIndex() + 1].NewlineLength;
        int charNumber = location.Column > lineLength ? lineLength : location.Column;

        Navigation.Cursor2 newPosition = ToOffset(new OffsetRange(location.Position.LogicalIndex, location.Position.GetVisualIndex() + 1, charNumber));
        // If the new offset lands between a carriage return and its line feed, it is moved back
        // one so the pair is not split.
        if (newPosition.Offset() < Document().GetTextLength() && Document().GetCharAt(newPosition.Offset()) == '\n' && newPosition.Offset() > 0 && Document().GetCharAt(newPosition.Offset() - 1) == '\r') {
          newPosition = new Navigation.Cursor2(newPosition.Offset() - 1);
        }

        return ToTextLocation(newPosition);
      } else if (location.Position.LogicalIndex < Document().GetLines().Count - 1) {
        // Hidden lines are skipped while newLineIndex keeps counting them, so the returned index
        // stays a real logical index.
        DocumentLine nextLine = line.GetNextLine();
        int newLineIndex = location.Position.LogicalIndex + 1;
        while (nextLine != null && !nextLine.HasNoMarkers()) {
          newLineIndex++;
          nextLine = nextLine.GetNextLine();
        }

        if (nextLine != null) {
          FormatLine(nextLine);
          int lineLength = nextLine.GetTextLines()[0].Length - nextLine.GetTextLines()[0].NewlineLength;

          if (location.Column > lineLength) {
            return new OffsetRange(newLineIndex, 0, lineLength);
          } else {
            return new OffsetRange(newLineIndex, 0, location.Column);
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Next line, skipping lines with markers only when a folding manager exists; null past the
    /// last line.
    /// </summary>
    internal DocumentLine GetNextVisibleLine(DocumentLine line) {
      if (FoldingManagerAccessor() == null) {
        return line.GetNextLine();
      }

      DocumentLine nextLine = line.GetNextLine();
      while (nextLine != null && !nextLine.HasNoMarkers()) {
        nextLine = nextLine.GetNextLine();
      }
      return nextLine;
    }

    internal DocumentLine GetNextLine(DocumentLine line, ref int lineIndex) {
      if (FoldingManagerAccessor() == null) {
        lineIndex++;
        return line.GetNextLine();
      }

      DocumentLine nextLine = line.GetNextLine();
      lineIndex++;
      while (nextLine != null && !nextLine.HasNoMarkers()) {
        lineIndex++;
        nextLine = nextLine.GetNextLine();
      }
      return nextLine;
    }

    /// <summary>
    /// Previous line, skipping lines with markers only when a folding manager exists; null before
    /// the first line.
    /// </summary>
    internal DocumentLine GetPreviousVisibleLine(DocumentLine line) {
      if (FoldingManagerAccessor() == null) {
        return line.GetPrevLine();
      }

      DocumentLine prevLine = line.GetPrevLine();
      while (prevLine != null && !prevLine.HasNoMarkers()) {
        prevLine = prevLine.GetPrevLine();
      }
      return prevLine;
    }

    /// <summary>
    /// Location one visual row up, mirroring GetRangeAfter; returns null at the first row of the
    /// document. With a folding manager the column within the same line is clamped against the full
    /// row length, newline included.
    /// </summary>
    internal OffsetRange GetRangeBefore(OffsetRange location) {
      DocumentLine line = Document().GetLines()[location.Position.LogicalIndex];

      if (FoldingManagerAccessor() == null) {
        if (location.Position.GetVisualIndex() > 0) {
          int lineLength = line.GetTextLines()[location.Position.GetVisualIndex() - 1].Length - line.GetTextLines()[location.Position.GetVisualIndex() - 1].NewlineLength;
          int column = location.Column > lineLength ? lineLength : location.Column;
          return new OffsetRange(location.Position.LogicalIndex, location.Position.GetVisualIndex() - 1, column);
        } else if (location.Position.LogicalIndex > 0) {
          // The previous logical line is formatted first because its last row is read directly
          // after.
          FormatLine(line.GetPrevLine());
          int lineLength = line.GetPrevLine().GetTextLines()[line.GetPrevLine().GetTextLines().Count - 1].Length - line.GetPrevLine().GetTextLines()[line.GetPrevLine().GetTextLines().Count - 1].NewlineLength;
          int column = location.Column > lineLength ? lineLength : location.Column;
          return new OffsetRange(location.Position.LogicalIndex - 1, line.GetPrevLine().GetTextLines().Count - 1, column);
        }

        return null;
      }

      if (location.Position.GetVisualIndex() > 0) {
        int charNumber = location.Column > line.GetTextLines()[location.Position.GetVisualIndex() - 1].Length ? line.GetTextLines()[location.Position.GetVisualIndex() - 1].Length : location.Column;

        return new OffsetRange(location.Position.LogicalIndex, location.Position.GetVisualIndex() - 1, charNumber);
      } else if (location.Position.LogicalIndex > 0) {
        DocumentLine prevLine = line.GetPrevLine();
        int newLineIndex = location.Position.LogicalIndex - 1;
        Navigation.Cursor2 position = ToOffset(location);
        int visualIndex;

        // Walks back over hidden lines; if the line found does not contain the current offset its
        // last row is used, otherwise the row above the one holding the offset, and when that
        // offset is in row 0 the walk continues one line further up.
        while (true) {
          while (prevLine != null && !prevLine.HasNoMarkers()) {
            newLineIndex--;
            prevLine = prevLine.GetPrevLine();
          }

          if (prevLine == null)
            return null;

          FormatLine(prevLine);

          visualIndex = prevLine.GetTextLines().Count - 1;
          if (!prevLine.IsInsideLine(position.Offset())) {
            break;
          }

          visualIndex = prevLine.FindLineIndexAt(position);
          if (visualIndex != 0) {
            visualIndex--;
            break;
          }

          prevLine = prevLine.GetPrevLine();
          newLineIndex--;
        }

        int lineLength = prevLine.GetTextLines()[visualIndex].Length - prevLine.GetTextLines()[visualIndex].NewlineLength;
        if (location.Column > lineLength) {
          return new OffsetRange(newLineIndex, visualIndex, lineLength);
        } else {
          return new OffsetRange(newLineIndex, visualIndex, location.Column);
        }
      } else {
        return null;
      }
    }

    /// <summary>
    /// Recomputes the vertical offset from firstVisiblePosition, redraws, and invalidates the
    /// scroll owner and adorners; a re-entrant call returns at once.
    /// </summary>
    private void UpdateScrollPosition() {
      if (isUpdatingScroll)
        return;
      isUpdatingScroll = true;

      scrollOffset.Y = GetPositionY(firstVisiblePosition);
      drawText();

      if (ScrollOwner != null) {
        ScrollOwner.InvalidateScrollInfo();
      }

      if (Caret() != null) {
        Caret().InvalidateVisual();
      }
      if (Selection() != null) {
        Selection().InvalidateVisual();
      }

      if (caretAttachedAdorner != null) {
        caretAttachedAdorner.InvalidateVisual();
      }

      isUpdatingScroll = false;
    }

    private void ClampFirstVisibleLine() {
      bool changed = false;

      if (firstVisiblePosition.LogicalIndex > Document().GetLines().Count - 1) {
        firstVisiblePosition = new TextPositions.TextPosition2(Document().GetLines().Count - 1, 0);
        changed = true;
      }

      DocumentLine line = Document().GetLines()[firstVisiblePosition.LogicalIndex];

      FormatLine(line);

      if (firstVisiblePosition.GetVisualIndex() >= line.GetTextLines().Count) {
        firstVisiblePosition = new TextPositions.TextPosition2(firstVisiblePosition.LogicalIndex, line.GetTextLines().Count - 1);
        changed = true;
      }

      if (FoldingManagerAccessor() != null) {
        FoldingSection folding = null;
        int distanceToEnd = 0;

        if (FoldingManagerAccessor().TryGetFoldingAt(line.GetOffset(), out folding, out distanceToEnd)) {
          int lineIndex = Document().FindLineIndex(folding.GetOffset());

          FormatLine(Document().GetLines()[lineIndex]);
          TextPositions.TextPosition2 newPosition = new TextPositions.TextPosition2(lineIndex, Document().GetLines()[lineIndex].GetTextLines().Count - 1);
          if (newPosition.LogicalIndex != firstVisiblePosition.LogicalIndex || newPosition.GetVisualIndex() != firstVisiblePosition.GetVisualIndex()) {
            firstVisiblePosition = newPosition;
            changed = true;
          }
        }
      }

      if (changed) {
        UpdateScrollPosition();
      }
    }

    internal TextPositions.TextPosition2 GetViewportStart() {
      return
        firstVisiblePosition;
    }

    /// <summary>
    /// Set by drawing or FindLastVisiblePosition; SetVerticalOffset and ScrollToLine set it equal
    /// to the first visible position until the next draw.
    /// </summary>
    internal TextPositions.TextPosition2 GetViewportEnd() {
      return
        lastVisiblePosition;
    }

    private void ClampLastVisibleLine() {
      if (lastVisiblePosition.LogicalIndex > Document().GetLines().Count - 1) {
        lastVisiblePosition = new TextPositions.TextPosition2(Document().GetLines().Count - 1, 0);
      }

      DocumentLine line = Document().GetLines()[lastVisiblePosition.LogicalIndex];

      FormatLine(line);

      if (lastVisiblePosition.GetVisualIndex() >= line.GetTextLines().Count) {
        lastVisiblePosition = new TextPositions.TextPosition2(lastVisiblePosition.LogicalIndex, line.GetTextLines().Count - 1);
      }
    }

    /// <summary>
    /// Runs at Background priority from the dispatcher; it schedules a new measure pass and clears
    /// the pending flag so that pass is not short-circuited.
    /// </summary>
    private object DeferredMeasure(object arg) {
      InvalidateMeasure();
      measurePending = false;

      return null;
    }

    /// <summary>
    /// Throttles and caches measuring. While a deferred measure is pending, or within 200 ms of the
    /// last full measure, the cached extent is returned and one deferred measure is queued. A
    /// constraint within one character width and one line height of the previous one also returns
    /// the cached extent unless forced, so 400 to 405 px wide at 8 px characters is skipped.
    /// </summary>
    protected override Size MeasureOverride(Size constraint) {
      if (measurePending)
        return documentSize;

      int tick = Environment.TickCount;
      if (tick < lastMeasureTick + 200) {
        measurePending = true;
        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new System.Windows.Threading.DispatcherOperationCallback(DeferredMeasure), null);
        return documentSize;
      }

      measurePending = false;

      if (Math.Abs(constraint.Width - availableSize.Width) < GetCharWidth() && Math.Abs(constraint.Height - availableSize.Height) < GetLineHeight() && !forceRemeasure)
        return documentSize;

      // More than 2 px change in either dimension forces a redraw even if the estimated extent
      // comes out the same.
      bool bigSizeChange = Math.Abs(constraint.Height - availableSize.Height) > 2 || Math.Abs(constraint.Width - availableSize.Width) > 2;
      // The first measure seeds the viewport so viewport values are set before the extent is
      // computed.
      if (viewportSize.Width == 0 && viewportSize.Height == 0) {
        viewportSize = constraint;
      }

      Size size = measureDocumentSize(constraint);

      bool sizeChanged = forceRemeasure || !documentSize.Equals(size);

      documentSize = size;
      viewportSize = constraint;

      if (ScrollOwner != null)
        ScrollOwner.InvalidateScrollInfo();

      forceRemeasure = false;

      if (sizeChanged || bigSizeChange)
        drawText();

      // The tick is recorded only after a full measure, so skipped and deferred calls do not
      // extend the 200 ms window.
      lastMeasureTick = tick;

      return documentSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
      return base.ArrangeOverride(finalSize);
    }

    /// <summary>
    /// Redraws all text into textVisual, then drops formatting for lines outside the new visible
    /// range.
    /// </summary>
    private void drawText() {
      using (DrawingContext dc = textVisual.RenderOpen()) {
        drawTextEx(dc);
        dc.Close();
      }

      ResetOffscreenLines();
    }

    /// <summary>
    /// Walks rows from firstVisiblePosition summing heights from 0 and returns the first row whose
    /// bottom passes the available height; if the document ends first, the last row of the last
    /// line is returned. Lines are found by offset, advancing by each line's visual length.
    /// </summary>
    private TextPositions.TextPosition2 FindLastVisiblePosition() {
      Point location = new Point(-scrollOffset.X, 0);
      int firstVisualIndex = 0;

      ClampFirstVisibleLine();

      int offset = Document().GetLines()[firstVisiblePosition.LogicalIndex].GetOffset();

      int lineIndex = 0;
      while (offset <= Document().GetTextLength()) {
        lineIndex = Document().FindLineIndex(offset);
        DocumentLine line = Document().GetLines()[lineIndex];

        FormatLine(line);

        offset += line.GetVisualLength();

        if (line.GetTextLines().Count > 0) {
          firstVisualIndex = lineIndex == firstVisiblePosition.LogicalIndex ? firstVisiblePosition.GetVisualIndex() : 0;

          for (int j = firstVisualIndex; j < line.GetTextLines().Count; j++) {
            location.Y += line.GetTextLines()[j].Height;
            if (location.Y > availableSize.Height) {
              return new TextPositions.TextPosition2(lineIndex, j);
            }
          }
        }
      }

      FormatLine(Document().GetLines()[Document().GetLines().Count - 1]);
      return new TextPositions.TextPosition2(Document().GetLines().Count - 1, Document().GetLines()[Document().GetLines().Count - 1].GetTextLines().Count - 1);
    }

    /// <summary>
    /// Only index 0 exists, holding textVisual; any other index throws IndexOutOfRangeException.
    /// </summary>
    protected override Visual GetVisualChild(int index) {
      if (index < 0 || index >= visuals.Count) {
        throw new System.IndexOutOfRangeException(TextCodec.DecodeBase64("aQBuAGQAZQB4AA=="));
      }
      return visuals[index];
    }

    protected override int VisualChildrenCount {
      get {
        return visuals.Count;
      }
    }

    /// <summary>
    /// Paints rows from firstVisiblePosition downward, starting at the padding and shifted left by
    /// the horizontal scroll. Each row gets the line's background brush across the full width when
    /// one is set, then its TextLine; once a row's bottom passes the available height that row
    /// becomes lastVisiblePosition and the loop stops after finishing bookkeeping for that line. A
    /// new visible line collection records each painted line's index, height and top.
    /// </summary>
    private void drawTextEx(DrawingContext dc) {
      Point location = new Point(-scrollOffset.X + OwnerTextBox().Padding.Left, OwnerTextBox().Padding.Top);
      int firstVisualIndex = 0;
      bool needBreak = false;

      ClampFirstVisibleLine();

      int offset = Document().GetLines()[firstVisiblePosition.LogicalIndex].GetOffset();

      int lineIndex = 0;

      RenteTix.TextBoxLineCollection lines = new RenteTix.TextBoxLineCollection(this);
      RenteTix.TextBoxLine lastLine = null;

      try {
        // Lines are visited by offset: each line's visual length moves the offset to the next
        // line, and FindLineIndex maps it back to a line index.
        while (offset <= Document().GetTextLength()) {
          lineIndex = Document().FindLineIndex(offset);
          DocumentLine documentLine = Document().GetLines()[lineIndex];

          FormatLine(documentLine);

          offset += documentLine.GetVisualLength();

          double startY = location.Y;
          double lineHeight = 0;

          if (documentLine.GetTextLines().Count > 0) {
            Brush background = OwnerTextBox().GetInputHandler().GetBackgroundBrush(documentLine);

            firstVisualIndex = lineIndex == firstVisiblePosition.LogicalIndex ? firstVisiblePosition.GetVisualIndex() : 0;
            for (int j = firstVisualIndex; j < documentLine.GetTextLines().Count; j++) {
              if (background != null) {
                dc.DrawRectangle(background, null, new Rect(location, new Point(location.X + ActualWidth, location.Y + documentLine.GetTextLines()[j].Height)));
              }

              documentLine.GetTextLines()[j].Draw(dc, location,
                  GetTextLayoutContext().FlowDirection == FlowDirection.LeftToRight ? InvertAxes.None : InvertAxes.Horizontal);
              lineHeight += documentLine.GetTextLines()[j].Height;
              location.Y += documentLine.GetTextLines()[j].Height;
              if (location.Y > availableSize.Height) {
                lastVisiblePosition = new TextPositions.TextPosition2(lineIndex, j);
                needBreak = true;
                break;
              }
            }
          }

          // Only rows from firstVisualIndex onward count toward the line's recorded height, so a
          // partly scrolled first line is shorter.
          RenteTix.TextBoxLine line = new RenteTix.TextBoxLine(lineIndex, documentLine, lineHeight);
          lines.AddLine(line);
          line.Top = startY;

          if (FoldingManagerAccessor() != null) {
            Markers2.LinkedMarker folding = null;

            RenteTix.FoldingLineType lineType = this.FoldingManagerAccessor().FindFoldingLine(documentLine.GetOffset(), documentLine.GetOffset() + documentLine.GetVisualLength(), ref folding);

            // A folding start right after a line that already has a folding type becomes nested:
            // two consecutive StartOpen lines give StartOpen then NestedStartOpen.
            if (lineType == RenteTix.FoldingLineType.StartOpen) {
              if (lastLine != null && lastLine.FoldingLineType != RenteTix.FoldingLineType.None) {
                lineType = RenteTix.FoldingLineType.NestedStartOpen;
              }
            }

            if (lineType == RenteTix.FoldingLineType.StartClosed) {
              if (lastLine != null && lastLine.FoldingLineType != RenteTix.FoldingLineType.None) {
                lineType = RenteTix.FoldingLineType.NestedStartClosed;
              }
            }

            // An End line followed directly by any folding line is relabelled NestedEnd.
            if (lineType != RenteTix.FoldingLineType.None && lastLine != null && lastLine.FoldingLineType == RenteTix.FoldingLineType.End) {
              lastLine.FoldingLineType = RenteTix.FoldingLineType.NestedEnd;
            }

            line.FoldingLineType = lineType;
            lastLine = line;
          }

          if (needBreak)
            break;
        }
      } finally {
        if (!needBreak) {
          FormatLine(Document().GetLines()[Document().GetLines().Count - 1]);
          lastVisiblePosition = new TextPositions.TextPosition2(Document().GetLines().Count - 1, Document().GetLines()[Document().GetLines().Count - 1].GetTextLines().Count - 1);
        }
        visibleLines = lines;
        CallPropertyChanged(TextCodec.DecodeBase64(""));
      }
    }

    private void ResetOffscreenLines() {
      if (visibleLines.Count == 0) {
        return;
      }

      double viewportWidth = availableSize.Width > 5 ? availableSize.Width - 5 : 0;
      viewportWidth -= this.OwnerTextBox().Padding.Left + this.OwnerTextBox().Padding.Right;

      int i = 0;
      DocumentLine line = Document().GetFirstLine();
      while (i < visibleLines[0].LineIndex) {
        line.SetNeedsRefresh(true);
        line.TryReset(viewportWidth);
        line.SetFormattedText(null);

        i++;
        line = line.GetNextLine();
      }

      // Steps past the visible range, leaving line pointing at the first line after the last
      // visible one.
      for (; i <= visibleLines[visibleLines.Count - 1].LineIndex; i++) {
        line = line.GetNextLine();
      }

      for (; line != null; line = line.GetNextLine()) {
        line.SetNeedsRefresh(true);
        line.TryReset(viewportWidth);
        line.SetFormattedText(null);
      }
    }

    /// <summary>
    /// Checks the logical line first, then, on the boundary lines, the row holding the offset
    /// against the first and last visible rows.
    /// </summary>
    internal bool IsOffsetVisible(Navigation.Cursor2 position) {
      int lineIndex = Document().FindLineIndex(position.Offset());
      DocumentLine line = Document().GetLines()[lineIndex];

      if (lineIndex < firstVisiblePosition.LogicalIndex || lineIndex > lastVisiblePosition.LogicalIndex) {
        return false;
      }

      if (lineIndex == firstVisiblePosition.LogicalIndex && line.FindLineIndexAt(position) < firstVisiblePosition.GetVisualIndex()) {
        return false;
      }

      if (lineIndex == lastVisiblePosition.LogicalIndex && line.FindLineIndexAt(position) > lastVisiblePosition.GetVisualIndex()) {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Converts an offset to logical line, row and column. Inside a cached folding, the line
    /// holding the folding start is used. At a row boundary the affinity picks the row: with rows
    /// "abcd" and "efg", offset 4 with None or Trailing gives row 0 column 4, and with Leading
    /// gives row 1 column 0. If no row matches, row 0 column 0 is returned.
    /// </summary>
    internal OffsetRange ToTextLocation(Navigation.Cursor2 position) {
      int lineIndex = 0;
      int visualIndex = 0;
      int column = 0;

      lineIndex = Document().FindLineIndex(position.Offset());
      DocumentLine line = Document().GetLines()[lineIndex];

      if (FoldingManagerAccessor() != null) {
        FoldingSection foldingConfig = null;
        int distanceFromStart = 0;

        if (FoldingManagerAccessor().TryGetCachedFolding(position.Offset(), out foldingConfig, out distanceFromStart)) {
          lineIndex = Document().FindLineIndex(position.Offset() - distanceFromStart);
          line = Document().GetLines()[lineIndex];
        }
      }

      if (line == null) {
        throw new System.ArgumentOutOfRangeException(TextCodec.DecodeBase64("dABlAHgAdABQAG8AaQBuAHQAZQByAA=="));
      }

      int visualLineOffset = line.GetOffset();

      FormatLine(line);

      // Row starts advance by each row's full length, newline included, while the match tests use
      // the visible length without the newline.
      for (int i = 0; i < line.GetTextLines().Count; visualLineOffset += line.GetTextLines()[i].Length, i++) {
        if (position.Offset() == visualLineOffset) {
          if (position.Direction() != CaretAffinity.Leading && position.Direction() != CaretAffinity.None) {
            continue;
          }

          visualIndex = i;
          column = 0;
          break;
        } else {
          if (position.Offset() > visualLineOffset && position.Offset() < visualLineOffset + line.GetVisibleLineLength(i)) {
            visualIndex = i;
            column = position.Offset() - visualLineOffset;
            break;
          }
          if (position.Offset() == visualLineOffset + line.GetVisibleLineLength(i)) {
            if (position.Direction() == CaretAffinity.Trailing || position.Direction() == CaretAffinity.None) {
              visualIndex = i;
              column = line.GetVisibleLineLength(i);
              break;
            }
          }
        }
      }

      return new OffsetRange(lineIndex, visualIndex, column);
    }

    /// <summary>
    /// Converts a location back to an offset, clamping the column to the row's visible length. An
    /// offset at the start of a non-first row gets Leading, and one at the end of a non-last row
    /// gets Trailing, so with rows "abcd" and "efg", (row 1, col 0) gives 4 Leading and (row 0, col
    /// 9) gives 4 Trailing.
    /// </summary>
    internal Navigation.Cursor2 ToOffset(OffsetRange position) {
      DocumentLine line = Document().GetLines()[position.Position.LogicalIndex];
      FormatLine(line);

      int result = line.GetOffsetOfLine(position.Position.GetVisualIndex());
      result += Math.Min(position.Column, line.GetVisibleLineLength(position.Position.GetVisualIndex()));

      if (result == line.GetOffsetOfLine(position.Position.GetVisualIndex()) && position.Position.GetVisualIndex() > 0) {
        return new Navigation.Cursor2(result, CaretAffinity.Leading);
      } else if (result == line.GetEndOffsetOfLine(position.Position.GetVisualIndex()) && position.Position.GetVisualIndex() < line.GetTextLines().Count - 1) {
        return new Navigation.Cursor2(result, CaretAffinity.Trailing);
      }

      return new Navigation.Cursor2(result);
    }

    /// <summary>
    /// Returns the point of an offset relative to the top of the first visible row, so offsets
    /// above the viewport get negative Y. The offset is clamped to the text, then the walk goes up
    /// or down from the first visible line by whole line heights and finally row by row inside the
    /// target line, with X from the TextLine. The result is shifted by the horizontal scroll and
    /// the padding.
    /// </summary>
    internal Point GetPointFromOffset(Navigation.Cursor2 position) {
      DocumentLine line = null;
      Point result = new Point();

      if (position.Offset() < 0)
        position = new Navigation.Cursor2(0);

      if (position.Offset() > Document().GetTextLength())
        position = new Navigation.Cursor2(Document().GetTextLength());

      ClampFirstVisibleLine();

      int lineIndex = firstVisiblePosition.LogicalIndex;
      line = Document().GetLines()[lineIndex];
      FormatLine(line);

      // Offsets before the first visible row walk upward; Y first moves to the top of the first
      // visible line's row 0.
      if (position.Offset() < Document().GetLines()[firstVisiblePosition.LogicalIndex].GetOffsetOfLine(firstVisiblePosition.GetVisualIndex())) {
        for (int i = firstVisiblePosition.GetVisualIndex() - 1; i >= 0; i--) {
          result.Y -= line.GetTextLines()[i].Height;
        }

        while (line != null) {
          FormatLine(line);

          if (position.Offset() >= line.GetOffset() &&
              position.Offset() <= line.GetOffset() + line.GetVisualLength()) {
            break;
          }

          line = GetPreviousVisibleLine(line);
          if (line != null) {
            FormatLine(line);
            result.Y -= line.GetTextHeight();
          }

          // An offset beyond the end of the previous visible line lies in text that is not drawn,
          // and gets X 0 on that line.
          if (line != null && position.Offset() > line.GetOffset() + line.GetVisualLength()) {
            result.X = 0;
            result.Offset(-scrollOffset.X, 0);
            result.Offset(OwnerTextBox().Padding.Left, OwnerTextBox().Padding.Top);
            return result;
          }
        }
      } else {
        // Y starts at the top of row 0 of the first visible line, above the viewport when that
        // line is scrolled partway.
        for (int j = 0; j < firstVisiblePosition.GetVisualIndex(); j++) {
          result.Y -= line.GetTextLines()[j].Height;
        }

        while (line != null) {
          FormatLine(line);

          if (position.Offset() >= line.GetOffset() &&
              position.Offset() < line.GetOffset() + line.GetVisualLength()) {
            break;
          }

          result.Y += line.GetTextHeight();
          DocumentLine prevLine = line;
          line = GetNextVisibleLine(line);

          // An offset before the next visible line's start lies between visible lines, and is
          // placed at the end of the previous line's last row.
          if (line != null && position.Offset() < line.GetOffset()) {
            result.X = prevLine.GetTextLines()[prevLine.GetTextLines().Count - 1].WidthIncludingTrailingWhitespace;
            result.Offset(-scrollOffset.X, 0);
            result.Offset(OwnerTextBox().Padding.Left, OwnerTextBox().Padding.Top);
            return result;
          }
        }
      }

      if (line == null) {
        throw new System.ArgumentOutOfRangeException(TextCodec.DecodeBase64("dABlAHgAdABQAG8AaQBuAHQAZQByAA=="));
      } else {
        int offset = line.GetOffset();

        int visualIndex = 0;
        // Row boundaries follow the same affinity rules as ToTextLocation; if no row matches, X
        // stays 0 and Y ends below the line's last row.
        while (visualIndex < line.GetTextLines().Count) {
          if (position.Offset() == offset) {
            if (position.Direction() == CaretAffinity.Leading || position.Direction() == CaretAffinity.None) {
              result.X = line.GetTextLines()[visualIndex].GetDistanceFromCharacterHit(new CharacterHit(position.Offset() - line.GetOffset(), 0));
              break;
            }
          } else if (position.Offset() > offset && position.Offset() < offset + line.GetTextLines()[visualIndex].Length - line.GetTextLines()[visualIndex].NewlineLength) {
            result.X = line.GetTextLines()[visualIndex].GetDistanceFromCharacterHit(new CharacterHit(position.Offset() - line.GetOffset(), 0));
            break;
          } else if (position.Offset() == offset + line.GetTextLines()[visualIndex].Length - line.GetTextLines()[visualIndex].NewlineLength) {
            if (position.Direction() == CaretAffinity.Trailing || position.Direction() == CaretAffinity.None) {
              result.X = line.GetTextLines()[visualIndex].GetDistanceFromCharacterHit(new CharacterHit(position.Offset() - line.GetOffset(), 0));
              break;
            }
          }

          result.Y += line.GetTextLines()[visualIndex].Height;
          offset += line.GetTextLines()[visualIndex].Length;
          visualIndex++;
        }

        result.Offset(-scrollOffset.X, 0);
        result.Offset(OwnerTextBox().Padding.Left, OwnerTextBox().Padding.Top);
        return result;
      }
    }

    internal Rect GetCaretBounds(Navigation.Cursor2 position) {
      return new Rect();
    }

    /// <summary>
    /// On one screen row the bounds run from the start point to the end point plus the row height.
    /// Across rows, each row from the start row to the end row adds a rectangle from X 0 to that
    /// row's width, and a last rectangle reaches the end point's X on the end row.
    /// </summary>
    internal Rect GetSelectionBounds(Navigation.Cursor2 start, Navigation.Cursor2 end) {
      Point startPoint = GetPointFromOffset(start);
      Point endPoint = GetPointFromOffset(end);

      Rect result = new Rect();

      OffsetRange startPosition = ToTextLocation(start);
      OffsetRange endPosition = ToTextLocation(end);
      TextPositions.TextPosition2 curLoc = startPosition.Position;

      if (startPoint.Y != endPoint.Y) {
        double y = startPoint.Y;
        while (curLoc.LogicalIndex < endPosition.Position.LogicalIndex || curLoc.GetVisualIndex() < endPosition.Position.GetVisualIndex()) {
          Rect rowRect = new Rect(new Point(0, y), new Point(GetSegmentWidth(curLoc), y + GetSegmentHeight(curLoc)));

          if (result.IsEmpty) {
            result = rowRect;
          } else {
            result.Union(rowRect);
          }

          y += GetSegmentHeight(curLoc);

          if (curLoc.GetVisualIndex() == Document().GetLines()[curLoc.LogicalIndex].GetTextLines().Count - 1) {
            curLoc = new TextPositions.TextPosition2(curLoc.LogicalIndex + 1, 0);
          } else {
            curLoc = new TextPositions.TextPosition2(curLoc.LogicalIndex, curLoc.GetVisualIndex() + 1);
          }
        }

        result.Union(new Rect(new Point(0, y), new Point(endPoint.X, endPoint.Y + GetSegmentHeight(curLoc))));
      } else {
        result = new System.Windows.Rect(startPoint, new Point(endPoint.X, endPoint.Y + GetSegmentHeight(curLoc)));
      }

      return result;
    }

    /// <summary>
    /// Converts an element point to an offset. The point is moved into text coordinates, then rows
    /// are scanned from the first visible line, down for points at or below the top and up through
    /// previous visible lines for points above it. The last row of the last line matches any Y
    /// below the text, and a point above the first row falls through to the edge case at the end.
    /// </summary>
    internal Navigation.Cursor2 HitTest(Point point) {
      double lineTop = 0;
      DocumentLine line;

      CharacterHit result;
      int visualIndex;
      CharacterHit edgeLineHit;

      point.Offset(scrollOffset.X, 0);
      point.Offset(-OwnerTextBox().Padding.Left, -OwnerTextBox().Padding.Top);

      line = Document().GetLines()[firstVisiblePosition.LogicalIndex];
      FormatLine(line);

      bool isPrevLine = point.Y < 0;
      bool shouldContinue = true;
      if (line == Document().GetFirstLine()) {
        if (isPrevLine) {
          shouldContinue = firstVisiblePosition.GetVisualIndex() > 0;
        }
      }

      if (shouldContinue) {
        int i = 0;
        // lineTop starts at minus the height of the rows above the first visible row, so row tops
        // line up with the viewport.
        while (i < firstVisiblePosition.GetVisualIndex()) {
          lineTop -= line.GetTextLines()[i].Height;
          i++;
        }

        while (line != null) {
          FormatLine(line);

          for (int j = 0; j < line.GetTextLines().Count; j++) {
            if ((point.Y >= lineTop && point.Y < lineTop + line.GetTextLines()[j].Height) || (line == Document().GetLastLine() && j == line.GetTextLines().Count - 1)) {
              result = line.GetTextLines()[j].GetCharacterHitFromDistance(point.X);

              // A hit at the line's end on a row with no newline gets Trailing; a hit at the start
              // of a row following a row without a newline, a wrap point, gets Leading.
              if (result.FirstCharacterIndex + result.TrailingLength == line.GetLength()) {
                if (line.GetTextLines()[j].NewlineLength == 0)
                  return new Navigation.Cursor2(line.GetOffset() + result.FirstCharacterIndex + result.TrailingLength, CaretAffinity.Trailing);
                else if (line.GetLength() == 0 && j > 0 && line.GetTextLines()[j - 1].NewlineLength == 0) {
                  return new Navigation.Cursor2(line.GetOffset() + result.FirstCharacterIndex, CaretAffinity.Leading);
                }
              } else if (result.FirstCharacterIndex + result.TrailingLength == line.GetOffsetOfLine(j) - line.GetOffset() && j > 0 && line.GetTextLines()[j - 1].NewlineLength == 0) {
                return new Navigation.Cursor2(line.GetOffset() + result.FirstCharacterIndex + result.TrailingLength, CaretAffinity.Leading);
              }

              return new Navigation.Cursor2(result.FirstCharacterIndex + result.TrailingLength + line.GetOffset());
            }

            lineTop += line.GetTextLines()[j].Height;
          }

          if (isPrevLine) {
            // lineTop has already moved past this line's rows, so its height is taken off and then
            // the previous line's height, putting lineTop at the previous line's top.
            lineTop -= line.GetTextHeight();
            line = GetPreviousVisibleLine(line);
            if (line != null) {
              FormatLine(line);
              lineTop -= line.GetTextHeight();
            }
          } else {
            line = GetNextVisibleLine(line);
          }
        }
      }

      // Fallback: the first row of the first line for points above the text, otherwise the last
      // row of the last line, using the same affinity rules.
      line = isPrevLine ? Document().GetFirstLine() : Document().GetLastLine();
      FormatLine(line);

      visualIndex = isPrevLine ? 0 : line.GetTextLines().Count - 1;
      edgeLineHit = line.GetTextLines()[visualIndex].GetCharacterHitFromDistance(point.X);
      if (edgeLineHit.FirstCharacterIndex + edgeLineHit.TrailingLength == line.GetLength()) {
        if (line.GetTextLines()[visualIndex].NewlineLength == 0) {
          return new Navigation.Cursor2(line.GetOffset() + edgeLineHit.FirstCharacterIndex + edgeLineHit.TrailingLength, CaretAffinity.Trailing);
        } else if (line.GetLength() == 0 && visualIndex > 0 && line.GetTextLines()[visualIndex - 1].NewlineLength == 0) {
          return new Navigation.Cursor2(line.GetOffset() + edgeLineHit.FirstCharacterIndex, CaretAffinity.Leading);
        }
      } else if (edgeLineHit.FirstCharacterIndex + edgeLineHit.TrailingLength == line.GetOffsetOfLine(visualIndex) - line.GetOffset() && visualIndex > 0 && line.GetTextLines()[visualIndex - 1].NewlineLength == 0) {
        return new Navigation.Cursor2(line.GetOffset() + edgeLineHit.FirstCharacterIndex + edgeLineHit.TrailingLength, CaretAffinity.Leading);
      }

      return new Navigation.Cursor2(edgeLineHit.FirstCharacterIndex + edgeLineHit.TrailingLength + line.GetOffset());
    }

    /// <summary>
    /// Next caret stop. At a row end the caret moves to the same offset with Leading on the next
    /// row, or to the next visible line's start, or to the text end when none follows, and at the
    /// last row of the last line it stays. Inside a folding it jumps to the folding's end. With
    /// rows "abcd" and "efg", offset 3 gives 4 Trailing, and the next call gives 4 Leading, so the
    /// wrap point is visited once per row.
    /// </summary>
    internal Navigation.Cursor2 GetNextCaretOffset(Navigation.Cursor2 lastPosition) {
      OffsetRange lineInfo = ToTextLocation(lastPosition);
      DocumentLine currentLine = Document().GetLines()[lineInfo.Position.LogicalIndex];

      FormatLine(currentLine);

      if (lastPosition.Offset() == currentLine.GetEndOffsetOfLine(lineInfo.Position.GetVisualIndex())) {
        if (lineInfo.Position.GetVisualIndex() < currentLine.GetTextLines().Count - 1) {
          return new Navigation.Cursor2(currentLine.GetOffsetOfLine(lineInfo.Position.GetVisualIndex() + 1), CaretAffinity.Leading);
        } else if (lineInfo.Position.LogicalIndex < Document().GetLines().Count - 1) {
          DocumentLine nextLine = GetNextVisibleLine(Document().GetLines()[lineInfo.Position.LogicalIndex]);

          if (nextLine == null) {
            return new Navigation.Cursor2(Document().GetTextLength());
          } else {
            return new Navigation.Cursor2(nextLine.GetOffset());
          }
        }

        return lastPosition;
      }

      FoldingSection folding = null;
      int distanceToEnd = 0;
      if (FoldingManagerAccessor() != null) {
        if (FoldingManagerAccessor().TryGetFoldingAt(lastPosition.Offset(), out folding, out distanceToEnd)) {
          return new Navigation.Cursor2(lastPosition.Offset() + distanceToEnd);
        }
      }

      // The TextLine supplies the next caret stop, with character indexes relative to the document
      // line.
      CharacterHit nearestCharHit = currentLine.GetTextLines()[lineInfo.Position.GetVisualIndex()].GetNextCaretCharacterHit(new CharacterHit(lastPosition.Offset() - currentLine.GetOffset(), 0));

      if (nearestCharHit.FirstCharacterIndex + nearestCharHit.TrailingLength == currentLine.GetEndOffsetOfLine(lineInfo.Position.GetVisualIndex()) - currentLine.GetOffset()) {
        // A stop at the row end is Trailing except on the last row, where there is no next row to
        // confuse it with.
        return new Navigation.Cursor2(currentLine.GetEndOffsetOfLine(lineInfo.Position.GetVisualIndex()), lineInfo.Position.GetVisualIndex() < currentLine.GetTextLines().Count - 1 ? CaretAffinity.Trailing : CaretAffinity.None);
      }

      return new Navigation.Cursor2(currentLine.GetOffset() + nearestCharHit.FirstCharacterIndex + nearestCharHit.TrailingLength);
    }

    /// <summary>
    /// Previous caret stop, mirroring GetNextCaretOffset. At column 0 of a non-first row the same
    /// offset is returned with Trailing, so the caret moves to the end of the row above; at row 0
    /// it goes to the end of the previous visible line, and at the very first row it stays. Inside
    /// a cached folding it jumps to the folding's start.
    /// </summary>
    internal Navigation.Cursor2 GetPreviousCaretOffset(Navigation.Cursor2 lastPosition) {
      OffsetRange lineInfo = ToTextLocation(lastPosition);
      DocumentLine currentLine = Document().GetLines()[lineInfo.Position.LogicalIndex];
      FormatLine(currentLine);

      if (lineInfo.Column == 0) {
        if (lineInfo.Position.GetVisualIndex() > 0) {
          return new Navigation.Cursor2(currentLine.GetOffsetOfLine(lineInfo.Position.GetVisualIndex()), CaretAffinity.Trailing);
        } else if (lineInfo.Position.LogicalIndex > 0) {
          DocumentLine prevLine = GetPreviousVisibleLine(Document().GetLines()[lineInfo.Position.LogicalIndex]);
          FormatLine(prevLine);

          return new Navigation.Cursor2(prevLine.GetEndOffsetOfLine(prevLine.GetTextLines().Count - 1));
        }

        return lastPosition;
      }

      FoldingSection folding = null;
      int distanceFromStart = 0;
      if (FoldingManagerAccessor() != null) {
        if (FoldingManagerAccessor().TryGetCachedFolding(lastPosition.Offset(), out folding, out distanceFromStart)) {
          return new Navigation.Cursor2(lastPosition.Offset() - distanceFromStart);
        }
      }

      CharacterHit nearestCharHit = currentLine.GetTextLines()[lineInfo.Position.GetVisualIndex()].GetPreviousCaretCharacterHit(new CharacterHit(lastPosition.Offset() - currentLine.GetOffset(), 0));

      // A stop at a row start is Leading except on row 0.
      if (nearestCharHit.FirstCharacterIndex + nearestCharHit.TrailingLength == currentLine.GetOffsetOfLine(lineInfo.Position.GetVisualIndex()) - currentLine.GetOffset()) {
        return new Navigation.Cursor2(currentLine.GetOffsetOfLine(lineInfo.Position.GetVisualIndex()), lineInfo.Position.GetVisualIndex() > 0 ? CaretAffinity.Leading : CaretAffinity.None);
      }

      return new Navigation.Cursor2(currentLine.GetOffset() + nearestCharHit.FirstCharacterIndex + nearestCharHit.TrailingLength);
    }

    /// <summary>
    /// Scrolls until the caret's row is inside the viewport, then adjusts horizontally. Above the
    /// viewport the row becomes the first visible row. On the last visible line, rows scroll down
    /// one at a time until the row's bottom fits. Below, count is the line distance plus 1: more
    /// than 5 jumps by count lines, otherwise it scrolls floor(count / 2) rows, so count 2 scrolls
    /// one row and count 1 scrolls none and stops.
    /// </summary>
    internal void EnsureOffsetVisible(Navigation.Cursor2 caretPosition) {
      OffsetRange position = ToTextLocation(caretPosition);
      int count = 0;
      bool checkBottom = false;

      while (true) {
        if (position.Position < GetViewportStart()) {
          firstVisiblePosition = position.Position;
          UpdateScrollPosition();
          break;
        } else if (position.Position.LogicalIndex == GetViewportEnd().LogicalIndex && GetViewportStart() < GetViewportEnd()) {
          if (!(GetPositionY(position.Position) + GetSegmentHeight(position.Position) - GetPositionY(GetViewportStart()) > ViewportHeight)) {
            break;
          }

          if (!ScrollDown(1))
            break;
          UpdateScrollPosition();
        } else if (position.Position.LogicalIndex > GetViewportEnd().LogicalIndex) {
          count = position.Position.LogicalIndex - GetViewportEnd().LogicalIndex + 1;
          if (count > 5) {
            int lineNumber = firstVisiblePosition.LogicalIndex + count;

            lineNumber = System.Math.Max(0, lineNumber);
            lineNumber = System.Math.Min(Document().GetLines().Count - 1, lineNumber);

            ScrollToLine(lineNumber);
          } else {
            bool shouldNext = ScrollDown((int)System.Math.Floor(count / 2.0));
            if (!shouldNext)
              break;
          }

          // The last visible row is recomputed without drawing so the loop can tell whether the
          // target is now inside; once it is, the bottom check below finishes the job.
          lastVisiblePosition = FindLastVisiblePosition();
          if (position.Position.LogicalIndex <= GetViewportEnd().LogicalIndex) {
            checkBottom = true;
            break;
          }
        } else {
          break;
        }
      }

      double x;
      double charWidth;

      if (checkBottom) {
        Point bottomPoint = GetPointFromOffset(caretPosition);
        if (bottomPoint.Y + GetSegmentHeight(position.Position) > ViewportHeight - OwnerTextBox().Padding.Bottom) {
          ScrollDown(1);
        }

        UpdateScrollPosition();
      }

      x = GetPointFromOffset(caretPosition).X;
      charWidth = GetCharWidth();

      // Within one character of either edge, the offset becomes H + x - viewport + 4 characters:
      // viewport 400, characters 8 px, H 0 and x 396 give 28.
      if (x >= ViewportWidth - charWidth || (x <= charWidth)) {
        SetHorizontalOffset(HorizontalOffset + x - ViewportWidth + GetCharWidth() * 4);
      }
    }

    internal RenteTix.TextBoxCaret Caret() {
      return
        caret;
    }

    internal RenteTix.TextBoxSelection Selection() {
      return
        selection;
    }

    /// <summary>
    /// Finds the adorner layer above textVisual and moves the caret, caret-attached adorner and
    /// selection out of any other layer into it; adorners already in it stay. Nothing happens when
    /// there is no adorner layer.
    /// </summary>
    internal void AttachAdorners() {
      System.Windows.Documents.AdornerLayer adornerLayer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(textVisual);

      if (adornerLayer != null) {
        if (this.caret.Parent != null && this.caret.Parent != adornerLayer) {
          var oldLayer = this.caret.Parent as System.Windows.Documents.AdornerLayer;
          if (oldLayer != null) {
            oldLayer.Remove(this.caret);
          }
        }

        if (this.caret.Parent == null) {
          adornerLayer.Add(this.caret);
        }

        if (this.caretAttachedAdorner.Parent != null && this.caretAttachedAdorner.Parent != adornerLayer) {
          var oldLayer = this.caretAttachedAdorner.Parent as System.Windows.Documents.AdornerLayer;
          if (oldLayer != null) {
            oldLayer.Remove(this.caretAttachedAdorner);
          }
        }

        if (this.caretAttachedAdorner.Parent == null) {
          adornerLayer.Add(this.caretAttachedAdorner);
        }

        if (this.selection.Parent != null && this.selection.Parent != adornerLayer) {
          var oldLayer = this.selection.Parent as System.Windows.Documents.AdornerLayer;
          if (oldLayer != null) {
            oldLayer.Remove(this.selection);
          }
        }

        if (this.selection.Parent == null) {
          adornerLayer.Add(this.selection);
        }
      }
    }

    /// <summary>
    /// The adorners are re-attached before the caret is shown so it appears in the current layer.
    /// </summary>
    internal void HandleGotFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) {
      AttachAdorners();

      if (this.caret != null) {
        this.caret.Show();
      }

      if (this.selection != null) {
        this.selection.InvalidateVisual();
      }

      if (this.caretAttachedAdorner != null) {
        this.caretAttachedAdorner.InvalidateVisual();
      }
    }

    /// <summary>
    /// The caret is hidden and the selection repainted, so it can draw for the unfocused state.
    /// </summary>
    internal void HandleLostFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e) {
      AttachAdorners();

      if (this.caret != null) {
        this.caret.Hide();
      }

      if (this.selection != null) {
        this.selection.InvalidateVisual();
      }

      if (this.caretAttachedAdorner != null) {
        this.caretAttachedAdorner.InvalidateVisual();
      }
    }

    /// <summary>
    /// A null result means no folding; many methods take a simpler path in that case.
    /// </summary>
    internal FoldingCore.FoldingManager FoldingManagerAccessor() {
      return
        textBox.GetFolding();
    }

    internal RenteTix.TextBox OwnerTextBox() {
      return
        textBox;
    }

    internal TextEditing.TextBuffer Document() {
      return
        textBox.GetDocumentLines();
    }

    internal bool GetAcceptsReturn() {
      return
        textBox.AcceptsReturn;
    }

    internal bool GetAcceptsTab() {
      return
        textBox.AcceptsTab;
    }

    internal bool GetConvertTabToSpaces() {
      return
        textBox.ConvertTabToSpaces;
    }

    internal int GetTabSpaces() {
      return
        textBox.TabSpaces;
    }

    /// <summary>
    /// Paragraph properties used for every FormatLine call and as the cache key in GetCharWidth.
    /// </summary>
    internal Formatting.CustomParagraphProperties GetTextLayoutContext() {
      return
        this.textBox.GetTextLayout();
    }

    //IScrollInfo implementation
    public bool CanHorizontallyScroll {
      get { return this.canHorizontallyScroll; }
      set { this.canHorizontallyScroll = value; }
    }

    public bool CanVerticallyScroll {
      get { return this.canVerticallyScroll; }
      set { this.canVerticallyScroll = value; }
    }

    public double ExtentHeight {
      // Vertical extent from the last measureDocumentSize result.
      get { return this.documentSize.Height; }
    }

    public double ExtentWidth {
      // The estimated document width plus both horizontal paddings.
      get { return this.documentSize.Width + this.OwnerTextBox().Padding.Left + this.OwnerTextBox().Padding.Right; }
    }

    public double HorizontalOffset {
      // Reports the scroll relative to alignment. Content narrower than the viewport reports 0.
      // Left or Justify reports the raw X, Center adds half the overflow, and Right adds all of
      // it: extent 600, viewport 400, Center and X 0 give 100.
      get {
        if (ExtentWidth < ViewportWidth) {
          return 0;
        } else {
          if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Justify || OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Left) {
            return scrollOffset.X;
          } else if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Center) {
            return (ExtentWidth - ViewportWidth) * 0.5 + scrollOffset.X;
          } else if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Right) {
            return ExtentWidth - ViewportWidth + scrollOffset.X;
          }
        }

        return scrollOffset.X;
      }
    }

    public double VerticalOffset {
      get { return this.scrollOffset.Y; }
    }

    public double ViewportHeight {
      get {
        // Never negative.
        return System.Math.Max(this.viewportSize.Height, 0);
      }
    }

    public double ViewportWidth {
      get {
        return System.Math.Max(this.viewportSize.Width, 0);
      }
    }

    /// <summary>
    /// Inverse of HorizontalOffset: subtracts the alignment base, then clamps X between minus the
    /// base and the overflow minus the base, or sets 0 when nothing overflows. With Center, extent
    /// 600 and viewport 400 the base is 100, so offset 150 stores 50 and X stays within -100 to
    /// 100.
    /// </summary>
    public void SetHorizontalOffset(double offset) {
      double baseOffset = 0;
      if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Justify || OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Left) {
        baseOffset = 0;
      } else if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Center) {
        baseOffset = (ExtentWidth - ViewportWidth) * 0.5;
      } else if (OwnerTextBox().TextAlignment == System.Windows.TextAlignment.Right) {
        baseOffset = ExtentWidth - ViewportWidth;
      }

      double max = -baseOffset + (ExtentWidth - ViewportWidth);

      this.scrollOffset.X = offset - baseOffset;
      if (ExtentWidth - ViewportWidth > 0) {
        if (this.scrollOffset.X < -baseOffset) {
          this.scrollOffset.X = -baseOffset;
        }

        if (this.scrollOffset.X > max) {
          this.scrollOffset.X = max;
        }
      } else {
        this.scrollOffset.X = 0;
      }

      drawText();

      if (ScrollOwner != null)
        ScrollOwner.InvalidateScrollInfo();

      if (Caret() != null) {
        Caret().InvalidateVisual();
      }

      if (Selection() != null) {
        Selection().InvalidateVisual();
      }
      if (caretAttachedAdorner != null) {
        caretAttachedAdorner.InvalidateVisual();
      }
    }

    public void SetVerticalOffset(double offset) {
      int lineIndex = 0;
      int subLineIndex = 0;
      double height = 0;

      if (OwnerTextBox().TextWrapping == System.Windows.TextWrapping.NoWrap) {
        if (FoldingManagerAccessor() != null && FoldingManagerAccessor().FoldingCount > 0) {
          DocumentLine line = Document().GetFirstLine();
          double lineHeight = GetLineHeight();
          height = GetLineHeight();

          while (line != null && height < offset) {
            lineIndex += 1;
            height += lineHeight;
            line = line.GetNextLine();

            while (line != null && !line.HasNoMarkers()) {
              lineIndex += 1;
              line = line.GetNextLine();
            }
          }
        } else {
          lineIndex = (int)Math.Round(offset / this.GetLineHeight());
        }

        height = offset;
      } else {
        DocumentLine line = Document().GetFirstLine();
        DocumentLine prevLine = line;

        double iHeightPrevious = 0;
        while (line != null) {
          if (offset >= height && offset < height + line.GetRenderHeight()) {
            FormatLine(line);
            for (; subLineIndex < line.GetTextLines().Count && offset >= height + GetLineHeight(); height += GetLineHeight(), subLineIndex++) {
            }

            // Running past the line's last row steps back to that row.
            if (subLineIndex != line.GetTextLines().Count) {
              break;
            }

            height -= GetLineHeight();
            subLineIndex--;
            break;
          }

          prevLine = line;
          iHeightPrevious = height;
          height += line.GetRenderHeight();

          lineIndex++;
          line = line.GetNextLine();

          while (line != null && !line.HasNoMarkers()) {
            lineIndex++;
            line = line.GetNextLine();
          }
        }

        // An offset past the document lands on the last row of the last line visited, with the
        // height at that row's top.
        if (line == null) {
          line = prevLine;
          FormatLine(line);
          lineIndex = Document().GetLines().IndexOf(prevLine);
          subLineIndex = line.GetTextLines().Count - 1;

          double offsetOfFirstChunk = 0;
          for (int i = 0; i < subLineIndex; i++) {
            offsetOfFirstChunk += GetLineHeight();
          }

          height = iHeightPrevious + offsetOfFirstChunk;
        }
      }

      // The last visible position equals the first until the next draw; UpdateScrollPosition then
      // recomputes Y from the new position unless already inside an update.
      firstVisiblePosition = new TextPositions.TextPosition2(lineIndex, subLineIndex);
      lastVisiblePosition = firstVisiblePosition;

      this.scrollOffset.Y = height;
      UpdateScrollPosition();
    }

    /// <summary>
    /// A target line with markers is moved to the next visible line, or the last line when none
    /// follows, then clamped; only the positions change, with no redraw.
    /// </summary>
    private void ScrollToLine(int lineIndex) {
      if (FoldingManagerAccessor() != null) {
        if (lineIndex >= 0 && lineIndex < Document().GetLines().Count) {
          DocumentLine line = Document().GetLines()[lineIndex];

          if (!line.HasNoMarkers()) {
            line = GetNextVisibleLine(line);

            if (line != null) {
              lineIndex = Document().GetLines().IndexOf(line);
            } else {
              lineIndex = Document().GetLines().Count - 1;
            }
          }
        }
      }

      lineIndex = System.Math.Max(0, lineIndex);
      lineIndex = System.Math.Min(Document().GetLines().Count - 1, lineIndex);

      firstVisiblePosition = new TextPositions.TextPosition2(lineIndex, 0);
      lastVisiblePosition = firstVisiblePosition;
    }

    public System.Windows.Controls.ScrollViewer ScrollOwner {
      get { return scrollOwner; }
      set { scrollOwner = value; }
    }

    /// <summary>
    /// Moves firstVisiblePosition down up to count rows through GetRangeAfter and returns true if
    /// at least one step moved; a document that fits the viewport never scrolls.
    /// </summary>
    private bool ScrollDown(int count) {
      bool result = false;
      if (ExtentHeight <= ViewportHeight) {
        return false;
      }

      for (int i = 0; i < count; i++) {
        OffsetRange forward = GetRangeAfter(new OffsetRange(firstVisiblePosition.LogicalIndex, firstVisiblePosition.GetVisualIndex(), 0));
        if (forward != null) {
          result = true;
          firstVisiblePosition = new TextPositions.TextPosition2(forward.Position.LogicalIndex, forward.Position.GetVisualIndex());
        }
      }

      if (result) {
        return true;
      }
      return false;
    }

    public void LineDown() {
      if (ScrollDown(1))
        UpdateScrollPosition();
    }

    // Line 	1 left.
    public void LineLeft() {
      // Scrolls by one average character width.
      SetHorizontalOffset(HorizontalOffset - GetCharWidth());
    }

    // Line 	1 right.
    public void LineRight() {
      SetHorizontalOffset(HorizontalOffset + GetCharWidth());
    }

    /// <summary>
    /// Moves up to count rows through GetRangeBefore; unlike ScrollDown it has no extent check.
    /// </summary>
    private bool ScrollUp(int count) {
      bool result = false;

      for (int i = 0; i < count; i++) {
        OffsetRange backward = GetRangeBefore(new OffsetRange(firstVisiblePosition.LogicalIndex, firstVisiblePosition.GetVisualIndex(), 0));
        if (backward != null) {
          result = true;
          firstVisiblePosition = new TextPositions.TextPosition2(backward.Position.LogicalIndex, backward.Position.GetVisualIndex());
        }
      }

      if (result) {
        return true;
      }
      return false;
    }

    public void LineUp() {
      if (ScrollUp(1))
        UpdateScrollPosition();
    }

    public Rect MakeVisible(System.Windows.Media.Visual visual, Rect rect) {
      throw new System.Exception(TextCodec.DecodeBase64("VABoAGUAIABtAGUAdABoAG8AZAAgAG8AcgAgAG8AcABlAHIAYQB0AGkAbwBuACAAaQBzACAAbgBvAHQAIABpAG0AcABsAGUAbQBlAG4AdABlAGQALgA="));
    }

    // Mouse 	wheel down.
    public void MouseWheelDown() {
      if (ScrollDown(3))
        UpdateScrollPosition();
    }

    // Mouse 	wheel 	left.
    public void MouseWheelLeft() {
      SetHorizontalOffset(HorizontalOffset - 3 * GetCharWidth());
    }

    // Mouse 	wheel 	right.
    public void MouseWheelRight() {
      SetHorizontalOffset(HorizontalOffset + 3 * GetCharWidth());
    }

    // Mouse 	wheel up.
    public void MouseWheelUp() {
      if (ScrollUp(3))
        UpdateScrollPosition();
    }

    // Page down.
    public void PageDown() {
      // Scrolls floor(viewport height / line height) rows: 300 px at 16 px is 18 rows.
      int lineCount = (int)Math.Floor(ViewportHeight / GetLineHeight());

      if (ScrollDown(lineCount))
        UpdateScrollPosition();
    }

    // Page 	left.
    public void PageLeft() {
      // Scrolls by a whole number of average character widths: 400 px at 7 px rounds to 57
      // characters, 399 px.
      double charCount = Math.Round(ViewportWidth / GetCharWidth());
      SetHorizontalOffset(HorizontalOffset - charCount * GetCharWidth());
    }

    // Page 	right.
    public void PageRight() {
      double charCount = Math.Round(ViewportWidth / GetCharWidth());
      SetHorizontalOffset(HorizontalOffset + charCount * GetCharWidth());
    }

    // Page up.
    public void PageUp() {
      int lineCount = (int)Math.Floor(ViewportHeight / GetLineHeight());
      if (ScrollUp(lineCount))
        UpdateScrollPosition();
    }

    /// <summary>
    /// A single click moves the caret: Shift extends the selection, and Alt extends it as a block
    /// only when a box selection already exists and wrapping is off. A left double click places the
    /// caret and selects the word range at it. Other click counts are ignored.
    /// </summary>
    internal void HandleMouseButtonDown(System.Windows.Input.MouseButtonEventArgs e) {
      AttachAdorners();

      System.Windows.Point point = e.GetPosition(this);
      bool leftButtonPressed = (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed);

      if (e.ClickCount == 1) {
        CaretMoveKind moveKind = ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) ? CaretMoveKind.Extend : CaretMoveKind.Reset;

        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0 && !selection.IsEmpty() && selection.IsBoxSelecting() && (textBox.TextWrapping == System.Windows.TextWrapping.NoWrap)) {
          moveKind = CaretMoveKind.ExtendBlock;
        }

        Caret().MoveCaretToPoint(point, moveKind);

        return;
      } else if (e.ClickCount == 2) {
        if (leftButtonPressed) {
          Caret().MoveCaretToPoint(point, CaretMoveKind.Reset);

          RenteTix.TextRange wordRange = Document().GetWordRange(Caret().GetCaretPosition());

          if (wordRange != null) {
            Selection().Select(wordRange.Offset, wordRange.End);
          }
        }
        return;
      }
    }

    internal void HandleMouseMove(System.Windows.Input.MouseEventArgs e) {
    }

    internal void HandleMouseDrag(System.Windows.Input.MouseEventArgs e) {
      System.Windows.Point point = e.GetPosition(this);
      // Alt drags extend a block selection only with wrapping off; otherwise the selection extends
      // normally.
      if (textBox.TextWrapping == System.Windows.TextWrapping.NoWrap && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0) {
        Caret().MoveCaretToPoint(point, CaretMoveKind.ExtendBlock);
      } else {
        Caret().MoveCaretToPoint(point, CaretMoveKind.Extend);
      }
    }

    internal void HandleMousePressed(System.Windows.Input.MouseButtonEventArgs e) {
      System.Windows.Point point = e.GetPosition(this);

      if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) {
        Caret().MoveCaretToPoint(point, CaretMoveKind.Extend);
      }
    }

    public int GetOffsetFromAreaPosition(Point point) {
      // The caret affinity from HitTest is dropped and only the offset returned.
      return HitTest(point).Offset();
    }

    public System.Windows.Point GetAreaPositionFromOffset(int offset) {
      // The offset is placed with no affinity, so at a wrap point it resolves to the end of the
      // upper row.
      return GetPointFromOffset(new Navigation.Cursor2(offset));
    }

    public RenteTix.TextBoxLineCollection VisibleLines {
      get {
        return visibleLines;
      }
    }

    // Make the given RenteTix.TextRange visible.
    public void MakeVisible(RenteTix.TextRange textRange) {
      if (textRange == null) {
        throw new System.ArgumentNullException(TextCodec.DecodeBase64(""));
      }

      if (ExtentHeight <= ViewportHeight) {
        return;
      }

      OffsetRange startPosition = ToTextLocation(new Navigation.Cursor2(textRange.Offset));
      OffsetRange endPosition = ToTextLocation(new Navigation.Cursor2(textRange.End));

      int showingLines = endPosition.Position.LogicalIndex - startPosition.Position.LogicalIndex;

      if (showingLines > VisibleLines.Count) {
        firstVisiblePosition = startPosition.Position;
      } else {
        firstVisiblePosition = new TextPositions.TextPosition2(System.Math.Max(startPosition.Position.LogicalIndex - ((VisibleLines.Count - showingLines) / 2), 0), 0);
      }

      UpdateScrollPosition();
    }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged {
      // Synchronized accessors lock the instance while handlers are added or removed.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add {
        propertyChanged += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove {
        propertyChanged -= value;
      }
    }

    private void OnPropertyChanged(string propertyName) {
      CallPropertyChanged(propertyName);
    }

    private void OnRefreshTimerTick(object sender, System.EventArgs e) {
      refreshTimer.Stop();
      CallPropertyChanged(TextCodec.DecodeBase64(""));
    }

    /// <summary>
    /// Raises PropertyChanged only when a handler is attached.
    /// </summary>
    private void CallPropertyChanged(string propertyName) {
      if (this.propertyChanged != null) {
        propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
