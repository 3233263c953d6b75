/*
 * Keeps a bounded undo history and a redo history for a text box, merging consecutive operations
 * of the same type. Edits reach the history through Record. OpenBlock and CloseBlock bracket a
 * group, and every operation recorded in between becomes a child of one block, which is then
 * stored as a single entry. Undo and Redo move entries between the two lists and set a flag that
 * makes Record ignore the edits they cause. BeginUndoBlock and EndUndoBlock must be paired, and
 * Undo, Redo and Clear throw while a block is open.
 */
using System;
using System.Collections.Generic;
using UndoSupport;
using UndoOperations;

namespace UndoSupport
{
    class IUndoManager2 : RenteTix.IUndoManager
    {
        /// <summary>
        /// True while Undo or Redo runs, so Record drops the edits that replaying an operation
        /// produces.
        /// </summary>
        private bool performingUndoRedo;

        private RenteTix.TextBox textBox;

        /// <summary>
        /// Holds the most recent top-level entry as the merge candidate. It is reset when a block
        /// opens or closes or the history is cleared, so the next operation starts a new entry.
        /// </summary>
        private IUndoOperation lastOperation;

        /// <summary>
        /// While set, every recorded operation becomes a child of this block.
        /// </summary>
        private IUndoOperation activeBlock;

        /// <summary>
        /// Remembers the outermost block, so only its CloseBlock call ends the group.
        /// </summary>
        private IUndoOperation openedBlock;

        private LinkedList<IUndoOperation> undoList = new LinkedList<IUndoOperation>();

        private LinkedList<IUndoOperation> redoList = new LinkedList<IUndoOperation>();

        /// <summary>
        /// Records the time of the last operation; a gap of more than ten seconds stops merging.
        /// </summary>
        private DateTime lastOperationTime = DateTime.MinValue;

        /// <summary>
        /// Sets the maximum number of undo entries; zero or less turns recording off.
        /// </summary>
        private int undoLimit = 100;

        internal IUndoManager2(RenteTix.TextBox textBox)
        {
            this.textBox = textBox;
        }

        /// <summary>
        /// The first block opened becomes the target for children and clears lastOperation, so
        /// nothing merges across its boundary. A block opened while another is active is recorded
        /// as a child of the outer one.
        /// </summary>
        internal void OpenBlock(IUndoOperation block)
        {
            if (this.activeBlock == null)
            {
                this.activeBlock = block;
                this.openedBlock = block;
                this.lastOperation = null;
            }
            else
            {
                this.Record(block);
            }
        }

        /// <summary>
        /// Only the outermost block ends the group, and closing a nested block does nothing.
        /// activeBlock is cleared before Record, so the block is stored as a top-level entry and
        /// not added as its own child. An UndoActionBase that collected nothing is discarded.
        /// </summary>
        internal void CloseBlock(IUndoOperation block)
        {
            if (block == this.openedBlock)
            {
                this.activeBlock = null;
                this.lastOperation = null;
                if (!(this.openedBlock is UndoActionBase actions && actions.IsEmpty()))
                {
                    this.Record(this.openedBlock);
                }
                this.openedBlock = null;
            }
        }

        private void EnsureNoActiveBlock()
        {
            if (this.activeBlock != null)
            {
                throw new InvalidOperationException(TextCodec.DecodeBase64("VABoAGkAcwAgAG8AcABlAHIAYQB0AGkAbwBuACAAaQBzACAAbgBvAHQAIAB2AGEAbABpAGQAIAB3AGgAZQBuACAAYQAgAHQAcgBhAG4AcwBhAGMAdABpAG8AbgAgAGkAcwAgAGEAYwB0AGkAdgBlAA=="));
            }
        }

        /// <summary>
        /// Inside a block, the operation only becomes a child. Otherwise a new entry is pushed and
        /// the redo list cleared if redo entries exist, there is no previous entry, the type
        /// differs, more than ten seconds have passed, or CanMergeWith refuses. In all other cases
        /// the operation is not stored as a separate entry.
        /// </summary>
        internal void Record(IUndoOperation operation)
        {
            if (!this.performingUndoRedo && this.undoLimit > 0)
            {
                if (this.activeBlock != null)
                {
                    this.activeBlock.AddChild(operation);
                    return;
                }

                if (this.redoList.Count > 0 || this.lastOperation == null || (object)this.lastOperation.GetType() != (object)operation.GetType() || (DateTime.Now - this.lastOperationTime).TotalSeconds > 10.0 || !this.lastOperation.CanMergeWith(operation))
                {
                    this.lastOperation = operation;
                    // At the limit the oldest entry goes first, so with a limit of 100 and 100
                    // entries, one is removed and the count stays at 100.
                    if (this.undoLimit > 0 && this.undoList.Count == this.undoLimit)
                    {
                        this.undoList.RemoveFirst();
                    }

                    this.undoList.AddLast(operation);
                    this.redoList.Clear();
                    if (this.operationAdded != null)
                    {
                        this.operationAdded(this, new UndoEventArgs(operation));
                    }
                }

                // The time is updated for merged operations too, so a steady run of edits keeps
                // merging.
                this.lastOperationTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Pops up to the given number of entries from the end of the undo list, undoes each one,
        /// pushes it onto the redo list and raises Undone. It stops early when the list runs out.
        /// </summary>
        public void Undo(int operations)
        {
            this.EnsureNoActiveBlock();
            this.performingUndoRedo = true;

            while (operations > 0 && this.undoList.Count > 0)
            {
                var operation = this.undoList.Last.Value;
                this.undoList.RemoveLast();
                // isUndoing is true only during the operation's own Undo call, and IsUndoing
                // exposes it.
                this.isUndoing = true;
                operation.Undo(this.textBox);
                this.isUndoing = false;
                this.redoList.AddLast(operation);
                operations--;
                if (this.undone != null)
                {
                    this.undone(this, new UndoEventArgs(operation));
                }
            }

            this.performingUndoRedo = false;
        }

        /// <summary>
        /// Mirrors Undo, moving entries from the end of the redo list back onto the undo list after
        /// redoing them.
        /// </summary>
        public void Redo(int operations)
        {
            this.EnsureNoActiveBlock();
            this.performingUndoRedo = true;

            while (operations > 0 && this.redoList.Count > 0)
            {
                var operation = this.redoList.Last.Value;
                this.redoList.RemoveLast();
                operation.Redo(this.textBox);
                this.undoList.AddLast(operation);
                operations--;
                if (this.redone != null)
                {
                    this.redone(this, new UndoEventArgs(operation));
                }
            }

            this.performingUndoRedo = false;
        }

        /// <summary>
        /// Both report false while a block is open, matching the exception that Undo and Redo would
        /// throw.
        /// </summary>
        public bool CanUndo
        {
            get { return this.undoList.Count > 0 && this.activeBlock == null; }
        }

        public bool CanRedo
        {
            get { return this.redoList.Count > 0 && this.activeBlock == null; }
        }

        /// <summary>
        /// Empties both lists and forgets the merge candidate before raising Cleared.
        /// </summary>
        public void Clear()
        {
            this.EnsureNoActiveBlock();
            this.undoList.Clear();
            this.redoList.Clear();
            this.lastOperation = null;
            if (this.cleared != null)
            {
                this.cleared(this, EventArgs.Empty);
            }
        }

        internal bool IsUndoing()
        {
            return this.isUndoing;
        }

        private EventHandler<UndoEventArgs> operationAdded;

        private EventHandler<UndoEventArgs> undone;

        private EventHandler<UndoEventArgs> redone;

        private EventHandler cleared;

        private bool isUndoing;

        /// <summary>
        /// Events use private delegate fields and are raised only when a handler is attached.
        /// </summary>
        public event EventHandler<UndoEventArgs> OperationAdded
        {
            add
            {
                operationAdded += value;
            }

            remove
            {
                operationAdded -= value;
            }
        }

        public event EventHandler<UndoEventArgs> Undone
        {
            add
            {
                undone += value;
            }

            remove
            {
                undone -= value;
            }
        }

        public event EventHandler<UndoEventArgs> Redone
        {
            add
            {
                redone += value;
            }

            remove
            {
                redone -= value;
            }
        }

        public event EventHandler Cleared
        {
            add
            {
                cleared += value;
            }

            remove
            {
                cleared -= value;
            }
        }

        public int UndoLimit
        {
            get
            {
                return this.undoLimit;
            }

            // Trims the history when the two lists together exceed the new limit, dropping the
            // oldest undo entries first and then the oldest redo entries. For example, a limit of
            // 5 with 4 undo and 3 redo entries gives remaining -2, so the two oldest undo entries
            // go.
            set
            {
                if (this.undoLimit != value)
                {
                    this.undoLimit = value;
                    var remaining = this.undoLimit - this.undoList.Count - this.redoList.Count;

                    while (remaining < 0 && this.undoList.Count > 0)
                    {
                        this.undoList.RemoveFirst();
                        remaining++;
                    }

                    while (remaining < 0 && this.redoList.Count > 0)
                    {
                        this.redoList.RemoveFirst();
                        remaining++;
                    }
                }
            }
        }

        private UndoActionBase activeUndoBlock;

        /// <summary>
        /// Throws if a block has already begun, so public blocks do not nest, then opens a new
        /// empty UndoActionBase through OpenBlock.
        /// </summary>
        public void BeginUndoBlock()
        {
            if (this.activeUndoBlock != null)
            {
                throw new InvalidOperationException(TextCodec.DecodeBase64("UAByAGUAdgBpAG8AdQBzACAAdQBuAGQAbwAvAHIAZQBkAG8AIABjAGgAYQBuAGcAaQBuAGcAIABiAGwAbwBjAGsAIABtAHUAcwB0ACAAYgBlACAAYwBsAG8AcwBlAGQAIQA="));
            }

            this.activeUndoBlock = new UndoActionBase();
            this.OpenBlock(this.activeUndoBlock);
        }

        /// <summary>
        /// Throws when no block has begun; a block that collected nothing leaves no entry.
        /// </summary>
        public void EndUndoBlock()
        {
            if (this.activeUndoBlock == null)
            {
                throw new InvalidOperationException(TextCodec.DecodeBase64(""));
            }

            this.CloseBlock(this.activeUndoBlock);
            this.activeUndoBlock = null;
        }
    }
}
