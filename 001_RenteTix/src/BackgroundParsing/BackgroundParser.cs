using System.Windows.Threading;

namespace BackgroundParsing
{
    /// <summary>
    /// Runs a parse of the text on the control's dispatcher at background priority.
    /// </summary>
    internal abstract class BackgroundParser
    {
        private DispatcherOperation pendingOperation;

        private bool isRunning;

        /// <summary>
        /// Set when a new parse is asked for while one is running: the running pass stops.
        /// </summary>
        protected bool cancelRequested;

        /// <summary>
        /// Schedules the work on the dispatcher, once.
        /// </summary>
        internal void ScheduleParse(Dispatcher dispatcher)
        {
            if (isRunning)
            {
                cancelRequested = true;
            }
            if (pendingOperation != null && pendingOperation.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }
            pendingOperation = dispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(Run), null);
        }

        /// <summary>
        /// Runs the pending work now; returns whether there was any.
        /// </summary>
        internal bool RunPendingWork()
        {
            if (pendingOperation == null || pendingOperation.Status != DispatcherOperationStatus.Pending)
            {
                return false;
            }
            pendingOperation.Abort();
            Run(null);
            return true;
        }

        private object Run(object state)
        {
            pendingOperation = null;
            isRunning = true;
            cancelRequested = false;
            try
            {
                return DoWork(state);
            }
            finally
            {
                isRunning = false;
            }
        }

        protected abstract object DoWork(object state);

        protected virtual bool IsSuspended()
        {
            return false;
        }
    }
}
