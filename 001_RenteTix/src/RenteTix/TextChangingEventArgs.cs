using System.Windows;

namespace RenteTix
{
    /// <summary>
    /// Provides data for the TextChanging event.
    /// </summary>
    public class TextChangingEventArgs : TextChangeEventArgs
    {
        private bool _Cancel;

        /// <summary>
        /// Initializes a new instance of the TextChangingEventArgs class. 
        /// </summary>
        /// <param name="routedEvent"></param>
        /// <param name="offset"></param>
        /// <param name="insertText"></param>
        /// <param name="removeText"></param>
        internal TextChangingEventArgs(RoutedEvent routedEvent, int offset, string insertText, string removeText)
            : base(routedEvent, offset, insertText, removeText)
        { }

        /// <summary>
        /// Initializes a new instance of the TextChangingEventArgs class. 
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="insertText"></param>
        /// <param name="removeText"></param>
        internal TextChangingEventArgs(int offset, string insertText, string removeText) : base(offset, insertText, removeText)
        { }

        /// <summary>
        /// Gets or sets the value indicating if the operation that raised the text changing event should continue.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return _Cancel;
            }
            set
            {
                _Cancel = value;
            }
        }
    }
}
