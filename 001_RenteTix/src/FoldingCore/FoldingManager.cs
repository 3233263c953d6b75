/*
 * Tracks the foldable blocks of an editor's text as a doubly linked chain of markers ordered by
 * offset, in which a FoldingSection opens a block and a ClosingMarker ends it, and keeps the
 * collapsed blocks in a list sorted by start offset. A background parse through Parse builds a new
 * chain; DoWork installs it, carries collapsed state over by matching start offsets, clears the
 * per-line marks and re-marks the lines hidden inside each collapsed block. Edits shift marker
 * offsets in OnDocumentChanged, which unlinks markers that fell into removed text and schedules a
 * reparse when the edited text is unknown or holds a folding character. Line queries reuse the
 * last visited marker, so lines asked for in increasing order do not rescan the chain from its
 * head.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows;
using RenteTix;
using BackgroundParsing;
using TextChanges;
using Document;
using Folding;
using Markers;
using Markers2;
using Markers3;
using TextEditing;
using TextRendering;

namespace FoldingCore
{
    /// <summary>
    /// Subclasses supply Parse; everything else, from line marks to collapse commands, works on the
    /// chain that Parse produces and on the sorted list of collapsed blocks.
    /// </summary>
    internal abstract class FoldingManager : BackgroundParser, IFolding
    {
        protected TextBox editor;
        /// <summary>
        /// Characters that can change the block structure; while this is null, OnDocumentChanged
        /// never schedules a reparse.
        /// </summary>
        protected char[] foldingCharacters;
        /// <summary>
        /// Head of the marker chain; null until a parse succeeds and again after Clear.
        /// </summary>
        protected LinkedMarker firstSegment;
        /// <summary>
        /// Set while this class asks the view to refresh, so that a Clear reached during that
        /// refresh returns at once instead of wiping the foldings.
        /// </summary>
        private bool _IsTextChanging;
        /// <summary>
        /// Collapsed blocks keyed by start offset; the keys go stale when edits move offsets, so
        /// OnDocumentChanged rebuilds the list after shifting.
        /// </summary>
        private SortedList<int, FoldingSection> _CollapsedBlocks = new SortedList<int, FoldingSection>();
        /// <summary>
        /// Resume point for FindFoldingLine: the last marker visited, its offset and the block
        /// known to enclose it; a request before this offset restarts from the head.
        /// </summary>
        private int _LastSpanOffset = -1;
        private LinkedMarker _LastSpan;
        private FoldingSection _LastNestedBlock;
        /// <summary>
        /// Brushes are looked up lazily from the view's resources and reset by Clear.
        /// </summary>
        private Brush _CollapsedFolderBackground;
        private Brush _CollapsedFolderForeground;
        private Brush _CollapsedFolderBorderBrush;

        /// <summary>
        /// Builds an instance of a FoldingManager derived class.
        /// </summary>
        /// <param name="textBox"></param>
        /// <returns></returns>
        public static FoldingManager Create(TextBox textBox)
        {
            // C# and Java get the real folding parser; every other language mode gets a manager
            // whose Parse always fails, so no blocks ever appear.
            if (textBox.LanguageMode == LanguageModes.CSharp || textBox.LanguageMode == LanguageModes.Java)
            {
                return new FoldingParser2(textBox);
            }
            return new DummyFoldingManager(textBox);
        }

        /// <summary>
        /// Gets a value indicating if this is a dummy folder class.
        /// </summary>
        internal virtual bool IsDummy
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a new marker chain into firstOpSpan and returns true when it should replace the
        /// current one; on false DoWork keeps the current chain untouched.
        /// </summary>
        protected abstract bool Parse(ref LinkedMarker firstOpSpan);

        public FoldingManager(TextBox textBox)
        {
            editor = textBox;
        }

        /// <summary>
        /// The view can be null, and the refresh paths below check for that before using it.
        /// </summary>
        protected TextAreaPresenter GetTextView()
        {
            return editor.GetTextArea();
        }

        protected TextBuffer GetLineTree()
        {
            return editor.GetDocumentLines();
        }

        /// <summary>
        /// Provides the FoldingLineType corresponding to a line.
        /// </summary>
        /// <param name="offset"></param>
        internal FoldingLineType FindFoldingLine(int offset, int eolOffset, ref LinkedMarker startSpan)
        {
            // startLineSpan is a block opening on the line, closingSpan a block end on the line,
            // and lastBlock the first block found whose range contains the line start.
            FoldingSection startLineSpan = null;
            ClosingMarker closingSpan = null;
            FoldingSection lastBlock = null;
            // Resume from the cached marker when the line starts at or after it; moving backwards
            // restarts from the head with no enclosing block known.
            if (_LastSpan == null || _LastSpanOffset > offset)
            {
                startSpan = firstSegment;
            }
            else
            {
                startSpan = _LastSpan;
                lastBlock = _LastNestedBlock;
            }
            while (startSpan != null)
            {
                // The cursor is saved before each step, so the next call resumes from the last
                // marker checked.
                _LastSpanOffset = startSpan.GetOffset();
                _LastSpan = startSpan;
                _LastNestedBlock = lastBlock;
                FoldingSection curBlock = startSpan as FoldingSection;
                // A block ending before the line is skipped whole by jumping to its closing
                // marker, so its nested markers are not visited. Example: a block at 10 with
                // distance 50 ends at 60, so for a line at 100 the scan jumps straight past it.
                if (curBlock != null && curBlock.GetOffset() + curBlock.DistanceToClosingMarker() < offset)
                {
                    startSpan = curBlock.GetClosingMarker();
                    continue;
                }
                // Only the first block seen that spans the line start is kept; inner blocks found
                // later do not replace it.
                if (lastBlock == null && curBlock != null && offset >= curBlock.GetOffset() && 
                    offset < curBlock.GetOffset() + curBlock.DistanceToClosingMarker())
                {
                    lastBlock = curBlock;
                }
                // A marker in the range from offset up to eolOffset belongs to this line; a
                // closing marker is only noted and the scan goes on, so a later opening marker on
                // the same line still wins.
                if (startSpan.GetOffset() >= offset && startSpan.GetOffset() < eolOffset)
                {
                    startLineSpan = curBlock;
                    closingSpan = startSpan as ClosingMarker;
                }
                else if (startSpan.GetOffset() > eolOffset)
                {
                    // Markers are ordered by offset, so once one lies past the line end nothing
                    // further can be on this line.
                    break;
                }
                if (startLineSpan != null)
                {
                    break;
                }
                startSpan = startSpan.GetNextMarker();
            }

            // An opening marker on the line takes precedence over a closing one; the returned type
            // tells whether that block is collapsed.
            if (startLineSpan != null)
            {
                startSpan = startLineSpan;
                if (startLineSpan.IsCollapsed())
                {
                    return FoldingLineType.StartClosed;
                }
                
                return FoldingLineType.StartOpen;
            }
            if (closingSpan != null)
            {
                startSpan = closingSpan;
                // When the line closes the block remembered as enclosing, the cursor forgets it so
                // the following lines are not reported as included.
                if (closingSpan.OpenMarker == lastBlock)
                {
                    _LastNestedBlock = null;
                }
                return FoldingLineType.End;
            }
            else if (lastBlock != null)
            {
                startSpan = lastBlock;
                return FoldingLineType.Included;
            }

            startSpan = null;
            return FoldingLineType.None;
        }

        /// <summary>
        /// Finds the collapsed folding covering an offset.
        /// </summary>
        public bool TryGetFoldingAt(int offset, out FoldingSection openBlock, out int length)
        {
            openBlock = null;
            length = 0;
            // Scanning stops with false as soon as a marker starts after offset, since every later
            // marker starts later still.
            LinkedMarker span = firstSegment;
            while (span != null)
            {
                if (span.GetOffset() > offset)
                {
                    return false;
                }
                else
                {
                    openBlock = span as FoldingSection;
                    if (openBlock != null)
                    {
                        // A collapsed block whose range contains offset, start included and end
                        // excluded, is the result; length is what remains of it. Example: a block
                        // at 100 with distance 40 and offset 110 gives length 30.
                        if (openBlock.IsCollapsed() && openBlock.GetOffset() <= offset && 
                            openBlock.GetOffset() + openBlock.DistanceToClosingMarker() > offset)
                        {
                            length = openBlock.GetOffset() + openBlock.DistanceToClosingMarker() - offset;
                            return true;
                        }
                        // An expanded block ending before offset is skipped via its closing
                        // marker, while one containing offset is entered, so collapsed blocks
                        // nested inside it are still found.
                        if (offset > openBlock.GetOffset() + openBlock.DistanceToClosingMarker())
                        {
                            span = openBlock.GetClosingMarker();
                            continue;
                        }
                    }
                }
                span = span.GetNextMarker();
            }
            return false;
        }

        /// <summary>
        /// Finds the registered collapsed folding covering an offset.
        /// </summary>
        internal bool TryGetCachedFolding(int offset, out FoldingSection openBlock, out int offsetInBlock)
        {
            openBlock = null;
            offsetInBlock = 0;
            // Blocks are walked in ascending start order; unlike TryGetFoldingAt, the range here
            // excludes the start and includes the end. Example: a block at 100 with distance 40
            // matches offsets 101 to 140, and offset 120 gives offsetInBlock 20.
            foreach (KeyValuePair<int, FoldingSection> kv in _CollapsedBlocks)
            {
                FoldingSection curBlock = kv.Value;
                if (curBlock.GetOffset() < offset && curBlock.GetOffset() + curBlock.DistanceToClosingMarker() >= offset)
                {
                    openBlock = curBlock;
                    offsetInBlock = offset - curBlock.GetOffset();
                    return true;
                }
                else if (curBlock.GetOffset() > offset)
                {
                    return false;
                }
            }// foreach span node in the foldings
            return false;
        }

        private void ClearLineMarkers()
        {
            // Removes folding marks from every document line; callers that keep collapsed blocks
            // follow this with RecollapseBlocks.
            for (DocumentLine curLine = GetLineTree().GetFirstLine(); curLine != null; curLine = curLine.GetNextLine())
            {
                curLine.ClearMarkers();
            }
        }

        private void RecollapseBlocks()
        {
            // Each registered block is re-marked from its key, so keys must equal the blocks'
            // current offsets.
            foreach (KeyValuePair<int, FoldingSection> kv in _CollapsedBlocks)
            {
                CollapseChildren(kv.Key, kv.Value);
            }
        }

        private void CollapseChildren(int startOffset, FoldingSection curNestedBlock)
        {
            // The block's first line carries the folding region itself, and each following line
            // that starts before the block's end is added to the block and marked by it. Example:
            // a block at 100 with distance 40 takes every later line starting before 140.
            DocumentLine startLine = GetLineTree().GetLineAt(startOffset);
            startLine.SetFoldingRegion(curNestedBlock);
            DocumentLine nextLine = startLine.GetNextLine();
            for (; nextLine != null && nextLine.GetOffset() < startOffset + curNestedBlock.DistanceToClosingMarker();
                nextLine = nextLine.GetNextLine())
            {
                curNestedBlock.AddFoldedLine(nextLine);
                nextLine.AddMarker(curNestedBlock);
            }
        }

        private void ReleaseBlock(FoldingSection block)
        {
            block.ReleaseFoldedLines();
        }

        /// <summary>
        /// Clears the foldings and parses the text again.
        /// </summary>
        internal virtual void Clear()
        {
            // Ignored while this class refreshes the view itself, so a refresh cannot drop the
            // foldings mid-update.
            if (_IsTextChanging)
            {
                return;
            }
            // All folding state is dropped, collapsed state included, before a fresh parse is
            // scheduled; the brushes are reset so they are looked up again.
            _CollapsedBlocks.Clear();
            ClearLineMarkers();
            firstSegment = null;
            _LastSpan = null;
            ScheduleParse(editor.Dispatcher);
            ResetFoldingBrushes();
        }

        private void RemoveOpSpan(LinkedMarker span)
        {
            // Unlinks span from its neighbours and moves the head when span was first; this method
            // does not reset span's own links.
            if (span.GetPreviousMarker() != null)
            {
                span.GetPreviousMarker().SetNextMarker(span.GetNextMarker());
            }
            if (span.GetNextMarker() != null)
            {
                span.GetNextMarker().SetPreviousMarker(span.GetPreviousMarker());
            }
            if (ReferenceEquals(span, firstSegment))
            {
                firstSegment = span.GetNextMarker();
            }
        }

        /// <summary>
        /// Updates the foldings after a change of the document.
        /// </summary>
        /// <param name="e"></param>
        internal virtual void OnDocumentChanged(ChangeEventArgs e)
        {
            // Length is added to marker offsets as given, so a zero-length change moves nothing
            // and is skipped, while a negative one moves markers back.
            if (e.Length == 0)
            {
                return;
            }

            FoldingSection collapsedBlock = null;
            int foldedLength = 0;
            // An edit inside a collapsed block expands that block first.
            if (TryGetFoldingAt(e.Offset, out collapsedBlock, out foldedLength))
            {
                collapsedBlock.Expand();
            }
            for (LinkedMarker curSpan = firstSegment; curSpan != null; curSpan = curSpan.GetNextMarker())
            {
                // Only markers after the edit position move; one that then lands below zero or
                // before the edit position lay in removed text and is unlinked together with its
                // partner marker. Example: a Length of -10 at offset 50 moves a marker at 55 to
                // 45, which is removed, and one at 70 to 60, which stays.
                if (curSpan.GetOffset() > e.Offset)
                {
                    curSpan.MoveOffset(e.Length);
                    if (curSpan.GetOffset() < 0 || curSpan.GetOffset() < e.Offset)
                    {
                        FoldingSection removedBlock = null;
                        if (curSpan is FoldingSection)
                        {
                            removedBlock = curSpan as FoldingSection;
                            // The partner is detached first so it no longer points back at the
                            // marker being removed.
                            if (removedBlock.GetClosingMarker() != null)
                            {
                                removedBlock.GetClosingMarker().SetOpenMarker(null);
                                RemoveOpSpan(removedBlock.GetClosingMarker());
                            }
                        }
                        else if (curSpan is ClosingMarker)
                        {
                            ClosingMarker closingSpan = curSpan as ClosingMarker;
                            if (closingSpan.OpenMarker != null)
                            {
                                removedBlock = closingSpan.OpenMarker;
                                removedBlock.SetClosingMarker(null);
                                RemoveOpSpan(removedBlock);
                            }
                        }

                        RemoveOpSpan(curSpan);
                        // A removed collapsed block releases its hidden lines and leaves the
                        // collapsed list; when the block itself was shifted, its key is its offset
                        // before the shift, found by subtracting Length again.
                        if (removedBlock != null && removedBlock.IsCollapsed())
                        {
                            int blockOffset = ReferenceEquals(removedBlock, curSpan) ? curSpan.GetOffset() - e.Length : removedBlock.GetOffset();
                            removedBlock.ReleaseFoldedLines();
                            _CollapsedBlocks.Remove(blockOffset);
                        }
                    }
                }
            }

            // The sorted list is rebuilt so that each key equals its block's shifted offset, which
            // RecollapseBlocks and DoWork rely on.
            LinkedList<FoldingSection> blocks = new LinkedList<FoldingSection>();
            foreach (KeyValuePair<int, FoldingSection> kv in _CollapsedBlocks)
            {
                blocks.AddLast(kv.Value);
            }
            _CollapsedBlocks.Clear();
            for (LinkedListNode<FoldingSection> node = blocks.First; node != null; node = node.Next)
            {
                _CollapsedBlocks.Add(node.Value.GetOffset(), node.Value);
            }

            // update the foldings
            if (foldingCharacters != null)
            {
                // A reparse is needed when the changed text is unknown or contains a character
                // that can alter the block structure.
                if (e.EditText == null || e.EditText.IndexOfAny(foldingCharacters) > -1)
                {
                    ScheduleParse(editor.Dispatcher);
                }
            }
        }

        /// <summary>
        /// Parses the foldings and restores the collapsed state of the known blocks.
        /// </summary>
        protected override object DoWork(object state)
        {
            // On false the current chain and collapsed state stay as they are.
            LinkedMarker firstOpSpan = null;
            if (Parse(ref firstOpSpan))
            {
                // The new chain replaces the old one and the line cursor is reset, since the
                // cached markers belong to the old chain.
                firstSegment = firstOpSpan;
                _LastSpan = null;
                _LastSpanOffset = -1;
                SortedList<int, FoldingSection> newCollapsedBlocks = new SortedList<int, FoldingSection>();
                for (LinkedMarker curSpan = firstSegment; curSpan != null; curSpan = curSpan.GetNextMarker())
                {
                    FoldingSection curBlock = curSpan as FoldingSection;
                    if (curBlock != null)
                    {
                        // A new block starting where a collapsed block used to start is collapsed
                        // again, and a block the parser already marked collapsed is kept as
                        // collapsed too.
                        if (_CollapsedBlocks.ContainsKey(curSpan.GetOffset()))
                        {
                            curBlock.SetCollapsed(true);
                            newCollapsedBlocks.Add(curBlock.GetOffset(), curBlock);
                        }
                        else if (curBlock.IsCollapsed() && !_CollapsedBlocks.ContainsKey(curBlock.GetOffset()))
                        {
                            newCollapsedBlocks.Add(curBlock.GetOffset(), curBlock);
                        }
                    }
                }
                // Old line marks are cleared before the new collapsed blocks mark their lines, so
                // lines of blocks no longer collapsed become visible again.
                ClearLineMarkers();
                _CollapsedBlocks = newCollapsedBlocks;
                RecollapseBlocks();
                if (GetTextView() != null)
                {
                    // The flag keeps a Clear reached during this refresh from undoing the parse
                    // just installed.
                    _IsTextChanging = true;
                    GetTextView().MarkVisibleLines();
                    _IsTextChanging = false;
                }
            }
            return null;
        }

        /// <summary>
        /// Registers a collapsed block.
        /// </summary>
        internal void AddFolding(FoldingSection oToAdd)
        {
            // The block is registered under its current offset and its lines are hidden at once;
            // SortedList.Add throws if another collapsed block already uses that offset.
            _CollapsedBlocks.Add(oToAdd.GetOffset(), oToAdd);
            CollapseChildren(oToAdd.GetOffset(), oToAdd);
            if (GetTextView() != null)
            {
                // Only the block's first line is flagged, and the view refreshes from the block's
                // offset.
                ChangeEventArgs tcea = new ChangeEventArgs(oToAdd.GetOffset());
                DocumentLine cline = GetLineTree().GetLineAt(oToAdd.GetOffset());
                cline.SetNeedsRefresh(true);
                GetTextView().RefreshAtOffset(tcea);
            }
        }

        /// <summary>
        /// Unregisters a collapsed block.
        /// </summary>
        internal void RemoveFolding(FoldingSection oToRemove)
        {
            // Hidden lines are released before unregistering; the key used is the block's current
            // offset, so it must still equal the key it was added under.
            ReleaseBlock(oToRemove);
            _CollapsedBlocks.Remove(oToRemove.GetOffset());
            if (GetTextView() != null)
            {
                ChangeEventArgs tcea = new ChangeEventArgs(oToRemove.GetOffset());
                DocumentLine cline = GetLineTree().GetLineAt(oToRemove.GetOffset());
                cline.SetNeedsRefresh(true);
                GetTextView().RefreshAtOffset(tcea);
            }
        }

        /// <summary>
        /// Gets the number of the collapsed blocks
        /// </summary>
        internal int FoldingCount
        {
            get
            {
                return _CollapsedBlocks.Count;
            }
        }

        /// <summary>
        /// Collapses all blocks.
        /// </summary>
        public void CollapseAll()
        {
            // Every expanded block in the chain, nested ones included, is flagged and registered;
            // blocks already collapsed are skipped.
            for (LinkedMarker span = firstSegment; span != null; span = span.GetNextMarker())
            {
                if (span is FoldingSection && !span.IsCollapsed())
                {
                    span.SetCollapsed(true);
                    _CollapsedBlocks.Add(span.GetOffset(), span as FoldingSection);
                }
            }// foreach span node in the foldings
            // Line marks are rebuilt for all registered blocks, then the caret moves to offset 0
            // and the whole view refreshes under the guard flag.
            RecollapseBlocks();
            if (GetTextView() != null  && firstSegment != null)
            {
                _IsTextChanging = true;
                GetTextView().Caret().MoveTo(0);
                GetTextView().RefreshAll();
                _IsTextChanging = false;
            }
        }

        /// <summary>
        /// Expands all blocks.
        /// </summary>
        public void ExpandAll()
        {
            // Each registered block is flagged as expanded, and then all line marks are cleared in
            // one pass rather than released block by block.
            foreach (KeyValuePair<int, FoldingSection> kv in _CollapsedBlocks)
            {
                FoldingSection curBlock = kv.Value;
                curBlock.SetCollapsed(false);
            }// foreach span node in the foldings
            _CollapsedBlocks.Clear();
            ClearLineMarkers();
            if (GetTextView() != null && firstSegment != null)
            {
                _IsTextChanging = true;
                GetTextView().Caret().MoveTo(0);
                GetTextView().RefreshAll();
                _IsTextChanging = false;
            }
        }

        private FoldingSection GetNestedBlockAtPosition(int offset)
        {
            // Returns the innermost block that starts before offset and whose range reaches
            // offset, end included; blocks without a closing marker are never chosen. Example:
            // with an outer block from 10 to 200 and an inner one from 50 to 80, offset 60 gives
            // the inner block, while offset 100 skips the inner block via its closing marker and
            // gives the outer.
            LinkedMarker curSpan = firstSegment;
            FoldingSection curBlock = null;
            FoldingSection cNearest = null;
            while (curSpan != null && curSpan.GetOffset() < offset)
            {
                curBlock = curSpan as FoldingSection;
                if (curBlock != null && curBlock.GetClosingMarker() != null)
                {
                    if (curBlock.GetOffset() + curBlock.DistanceToClosingMarker() < offset)
                    {
                        curSpan = curBlock.GetClosingMarker();
                        curBlock = null;
                        continue;
                    }
                    else if (curBlock.GetOffset() <= offset && curBlock.GetOffset() + curBlock.DistanceToClosingMarker() >= offset)
                    {
                        // No other marker lies between this block's start and offset, so it is the
                        // innermost match and the scan stops with curBlock still set.
                        if (curBlock.GetNextMarker() != null && curBlock.GetNextMarker().GetOffset() > offset)
                        {
                            break;
                        }
                        else
                        {
                            cNearest = curBlock;
                        }
                    }
                }
                curBlock = null;
                curSpan = curSpan.GetNextMarker();
            }
            // The loop ended without that early stop, so the last enclosing block seen is the
            // answer.
            if (curBlock == null)
            {
                curBlock = cNearest;
            }
            return curBlock;
        }

        /// <summary>
        /// Collapses selected collapsible block
        /// </summary>
        public void CollapseAt(int offset)
        {
            // Collapsing is left to the block itself; nothing happens without a view or when the
            // block is already collapsed.
            FoldingSection selectedCollapsible = GetNestedBlockAtPosition(offset);
            if (selectedCollapsible != null && GetTextView() != null)
            {
                if (!selectedCollapsible.IsCollapsed())
                {
                    selectedCollapsible.Collapse();
                }
            }
        }

        /// <summary>
        /// Expands selected collapsed block
        /// </summary>
        public void ExpandAt(int offset)
        {
            FoldingSection selectedCollapsible = null;
            int foldedLength = 0;
            // The IsCollapsed check below is needed because TryGetFoldingAt can leave an expanded
            // block in its out value when it returns false.
            TryGetFoldingAt(offset, out selectedCollapsible, out foldedLength);
            if (selectedCollapsible != null && GetTextView() != null)
            {
                if (selectedCollapsible.IsCollapsed())
                {
                    selectedCollapsible.Expand();
                }
            }
        }

        /// <summary>
        /// Collapses the blocks nested at or below the given level
        /// </summary>
        public void CollapseFromLevel(int level)
        {
            // Depth is the number of opening markers passed minus the closing markers passed, so
            // top-level blocks are at level 0. Example: with level 1, outer blocks stay open and
            // every block nested one or more deep is collapsed.
            LinkedMarker span = firstSegment;
            int curLevel = 0;
            while (span != null)
            {
                if (span is FoldingSection)
                {
                    if (curLevel >= level && !span.IsCollapsed())
                    {
                        span.SetCollapsed(true);
                        _CollapsedBlocks.Add(span.GetOffset(), span as FoldingSection);
                    }
                    curLevel++;
                }
                else if (span is ClosingMarker)
                {
                    curLevel--;
                }
                span = span.GetNextMarker();
            }
            // All line marks are rebuilt because newly collapsed blocks may nest inside ones
            // already collapsed.
            ClearLineMarkers();
            RecollapseBlocks();
            if (GetTextView() != null && firstSegment != null)
            {
                _IsTextChanging = true;
                GetTextView().Caret().MoveTo(0);
                GetTextView().RefreshAll();
                _IsTextChanging = false;
            }
        }

        /// <summary>
        /// Checks whether a collapsible block exists at the given offset
        /// </summary>
        public bool CanCollapseAt(int offset)
        {
            // Uses the same innermost-block search as CollapseAt, so it is true exactly when
            // CollapseAt has a target block, collapsed or not.
            return GetNestedBlockAtPosition(offset) != null;
        }

        /// <summary>
        /// Toggles the collapsed state of the block starting on the given line.
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool ToggleFolderStatusAtLine(TextBoxLine line)
        {
            LinkedMarker element = null;
            // The line end is StartOffset plus ExpandedLength; only a line on which a block opens
            // can be toggled, while lines that close a block or lie inside one return false.
            FoldingLineType flType = FindFoldingLine(line.StartOffset, line.StartOffset + line.ExpandedLength, ref element);
            FoldingSection colSpan = element as FoldingSection;
            if (colSpan != null)
            {
                if (flType == FoldingLineType.StartClosed || flType == FoldingLineType.StartOpen)
                {
                    // Toggling is left to the block; the block's first line is then flagged and
                    // the view refreshed from its offset.
                    colSpan.Toggle();
                    ChangeEventArgs tcea = new ChangeEventArgs(colSpan.GetOffset());
                    DocumentLine cline = GetLineTree().GetLineAt(colSpan.GetOffset());
                    cline.SetNeedsRefresh(true);
                    GetTextView().RefreshAtOffset(tcea);
                    return true;
                }
            }
            return false;
        }

        internal Brush GetCollapsedFolderBackground()
        {
            // The brush comes from the view's resources under the TextBox component key and is
            // cached until Clear; without a view null is returned and the lookup is tried again on
            // the next call.
            if (_CollapsedFolderBackground == null && GetTextView() != null)
            {
                _CollapsedFolderBackground = GetTextView().FindResource(new ComponentResourceKey(typeof(TextBox), TextBoxElement.CollapsedFolderBackground)) as Brush;

            }
            return _CollapsedFolderBackground;
        }

        internal Brush GetCollapsedFolderForeground()
        {
            if (_CollapsedFolderForeground == null && GetTextView() != null)
            {
                _CollapsedFolderForeground = GetTextView().FindResource(new ComponentResourceKey(typeof(TextBox), TextBoxElement.CollapsedFolderForeground)) as Brush;

            }
            return _CollapsedFolderForeground;
        }

        internal Brush GetCollapsedFolderBorderBrush()
        {
            if (_CollapsedFolderBorderBrush == null && GetTextView() != null)
            {
                _CollapsedFolderBorderBrush = GetTextView().FindResource(new ComponentResourceKey(typeof(TextBox), TextBoxElement.CollapsedFolderBorderBrush)) as Brush;

            }
            return _CollapsedFolderBorderBrush;
        }

        private void ResetFoldingBrushes()
        {
            _CollapsedFolderBackground = null;
            _CollapsedFolderBorderBrush = null;
            _CollapsedFolderForeground = null;
        }

        /// <summary>
        /// Used for language modes without a folding parser; because Parse always returns false,
        /// DoWork never installs a chain.
        /// </summary>
        private class DummyFoldingManager : FoldingManager
        {
            public DummyFoldingManager(TextBox textBox) : base(textBox)
            { }

            protected override bool Parse(ref LinkedMarker startNew)
            {
                return false;
            }

            internal override bool IsDummy
            {
                get
                {
                    return true;
                }
            }
        }

    }
}
