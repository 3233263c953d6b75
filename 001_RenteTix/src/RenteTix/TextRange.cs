using System.Windows.Documents;

namespace RenteTix
{
    /// <summary>
    /// Represents a secltion of text within a TextBoxDocument.
    /// </summary>
    public class TextRange
    {
        private int _Offset;
        private int _Length;
        internal static TextRange Empty;

        /// <summary>
        /// Initializes an instance of the TextRange class.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        public TextRange(int offset, int length)
        {
            _Offset = offset;
            _Length = length;
        }

        /// <summary>
        /// Static constructor.
        /// </summary>
        static TextRange()
        {
            Empty = new TextRange(-1, 0);
        }

        /// <summary>
        /// Gets the offset of the beginning of this text range.
        /// </summary>
        public int Offset
        {
            get
            {
                return _Offset;
            }
        }

        /// <summary>
        /// Gets the length of this TextRange.  
        /// </summary>
        public int Length
        {
            get
            {
                return _Length;
            }
        }

        /// <summary>
        /// Gets the offset of the end of this text range.
        /// </summary>
        public int End
        {
            get
            {
                return _Offset + _Length;
            }
        }

        /// <summary>
        /// Returns true if this TextRange's Length is equal to 0.  
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _Length == 0;
            }
        }

        /// <summary>
        /// Checks if a position fails within this text range.
        /// </summary>
        /// <param name="offset"></param>
        public bool Contains(int offset)
        {
            return offset >= Offset && offset <= End;
        }

        /// <summary>
        /// Checks if a position fails within this text range, excluding its end.
        /// </summary>
        /// <param name="offset"></param>
        internal bool ContainsExclusiveEnd(int offset)
        {
            return offset >= Offset && offset < End;
        }

        /// <summary>
        /// Shifts the Offset property by the given amount, internal use only.
        /// </summary>
        /// <param name="delta"></param>
        internal void ShiftOffset(int delta)
        {
            _Offset += delta;
        }

        /// <summary>
        /// Extends the Length property by the given amount, internal use only.
        /// </summary>
        /// <param name="delta"></param>
        internal void ExtendLength(int delta)
        {
            _Length += delta;
        }

        /// <summary>
        /// Builds a new TextRange with the specified start index and end index.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="end"></param>
        public static TextRange Build(int offset, int end)
        {
            return new TextRange(offset, end - offset);
        }
    }
}
