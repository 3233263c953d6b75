using System;
using UndoOperations;

namespace UndoSupport
{
    /// <summary>
    /// The operation an undo manager event is about.
    /// </summary>
    internal class UndoEventArgs : EventArgs
    {
        private IUndoOperation operation;

        internal UndoEventArgs(IUndoOperation operation)
        {
            this.operation = operation;
        }

        internal IUndoOperation Operation
        {
            get { return this.operation; }
        }
    }
}
