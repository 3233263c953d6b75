using System.Windows;

namespace RenteTix
{
    /// <summary>
    /// Provides data for the text changing and text changed events.
    /// </summary>
    public class TextChangeEventArgs : RoutedEventArgs
    {
        private int _Offset;
        private string _InsertText;
        private string _RemoveText;

        /// <summary>
        /// Initializes a new instance of the TextChangeEventArgs class. 
        /// </summary>
        /// <param name="routedEvent"></param>
        /// <param name="offset"></param>
        /// <param name="insertText"></param>
        /// <param name="removeText"></param>
        internal TextChangeEventArgs(RoutedEvent routedEvent, int offset, string insertText, string removeText)
            : base (routedEvent)
        {
            _Offset = offset;
            _InsertText = insertText;
            _RemoveText = removeText;
        }

        /// <summary>
        /// Initializes a new instance of the TextChangeEventArgs class. 
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="insertText"></param>
        /// <param name="removeText"></param>
        internal TextChangeEventArgs(int offset, string insertText, string removeText)
        {
            _Offset = offset;
            _InsertText = insertText;
            _RemoveText = removeText;
        }

        /// <summary>
        /// Gets the offset of the position where the changes occurred.
        /// </summary>
        public int Offset
        {
            get
            {
                return _Offset;
            }
        }

        /// <summary>
        /// Gets the text inserted as the result of the current text change.
        /// </summary>
        public string InsertText
        {
            get
            {
                return _InsertText;
            }
        }

        /// <summary>
        /// Gets the text removed during the current text change.
        /// </summary>
        public string RemoveText
        {
            get
            {
                return _RemoveText;
            }
        }

    }
}
