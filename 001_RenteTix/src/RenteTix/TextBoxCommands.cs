/*
 * Supplies six routed commands for the text box: four folding commands and two page-jump commands.
 * Each getter creates its command lazily on first access while holding one shared lock, and every
 * later call returns that same instance, so bindings and invocations refer to one object. Only the
 * page-jump commands carry key gestures (Ctrl+PageUp and Ctrl+PageDown); the folding commands must
 * be bound or invoked explicitly.
 */
using System.Windows.Input;

namespace RenteTix
{
    public static class TextBoxCommands
    {
        /// <summary>
        /// One lock guards every lazy initialisation below. Holding it across the null check means
        /// two threads cannot each create a separate command.
        /// </summary>
        static object syncRoot = new object();
        /// <summary>
        /// 折叠指定级别
        /// </summary>
        static RoutedCommand foldingCollapseAt = null;
        /// <summary>
        /// 全部折叠
        /// </summary>
        static RoutedCommand foldingCollapseAll = null;
        /// <summary>
        /// 全部展开
        /// </summary>
        static RoutedCommand foldingExpandAll = null;
        /// <summary>
        /// 折叠从指定级别开始
        /// </summary>
        static RoutedCommand foldingCollapseFromLevel = null;
        /// <summary>
        /// Backing fields for the page-jump commands; each stays null until its getter first runs.
        /// </summary>
        static RoutedCommand moveToPageStart = null;
        static RoutedCommand moveToPageEnd = null;
        public static RoutedCommand FoldingCollapseAt
        {
            get
            {
                lock (syncRoot)
                {
                    // The first caller builds the command and every later caller reuses it.
                    if (foldingCollapseAt == null)
                    {
                        foldingCollapseAt = new RoutedCommand(TextCodec.DecodeBase64("8fnP9tTU7p7N4/jO37vT5fHt5AWgkNX34Nbi8Oi6kOSY/A=="),
                            typeof(TextBoxCommands));
                    }
                }
                // Returned after the lock is released; once assigned, the field is never
                // reassigned here.
                return foldingCollapseAt;
            }
        }
        public static RoutedCommand FoldingCollapseAll
        {
            get
            {
                lock (syncRoot)
                {
                    if (foldingCollapseAll == null)
                    {
                        // Built with a runtime-decoded name and this class as owner type, and
                        // without input gestures.
                        foldingCollapseAll = new RoutedCommand(TextCodec.DecodeBase64("8fnP9tTU7p7N4/jO34ie7ZCE377ndzCR6A=="),
                            typeof(TextBoxCommands));
                    }
                }
                return foldingCollapseAll;
            }
        }
        public static RoutedCommand FoldingExpandAll
        {
            get
            {
                lock (syncRoot)
                {
                    if (foldingExpandAll == null)
                    {
                        foldingExpandAll = new RoutedCommand(TextCodec.DecodeBase64("8fnP9tTU7p7N4/jO3oiH54+g34/O"),
                            typeof(TextBoxCommands));
                    }
                }
                return foldingExpandAll;
            }
        }
        public static RoutedCommand FoldingCollapseFromLevel
        {
            get
            {
                lock (syncRoot)
                {
                    if (foldingCollapseFromLevel == null)
                    {
                        foldingCollapseFromLevel = new RoutedCommand(TextCodec.DecodeBase64("8fnP9tTU7p7N4/jO35uHhZ196+4K5912kZp95Q=="),
                            typeof(TextBoxCommands));
                    }
                }
                return foldingCollapseFromLevel;
            }
        }
        public static RoutedCommand MoveToPageStart
        {
            get
            {
                lock (syncRoot)
                {
                    if (moveToPageStart == null)
                    {
                        moveToPageStart = new RoutedCommand(TextCodec.DecodeBase64("TQBvAHYAZQBUAG8AUABhAGcAZQBTAHQAYQByAHQA"),
                            typeof(TextBoxCommands));
                        // Gestures are added only at creation, so Ctrl+PageUp is registered once
                        // no matter how often the property is read.
                        moveToPageStart.InputGestures.Add(new KeyGesture(Key.PageUp, ModifierKeys.Control));
                    }
                }
                return moveToPageStart;
            }
        }
        public static RoutedCommand MoveToPageEnd
        {
            get
            {
                lock (syncRoot)
                {
                    if (moveToPageEnd == null)
                    {
                        moveToPageEnd = new RoutedCommand(TextCodec.DecodeBase64("TQBvAHYAZQBUAG8AUABhAGcAZQBFAG4AZAA="),
                            typeof(TextBoxCommands));
                        // Ctrl+PageDown is attached the same way, once, when the end-of-page
                        // command is first created.
                        moveToPageEnd.InputGestures.Add(new KeyGesture(Key.PageDown, ModifierKeys.Control));
                    }
                }
                return moveToPageEnd;
            }
        }

    }
}
