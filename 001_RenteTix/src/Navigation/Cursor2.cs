using System;
namespace Navigation {
    internal class Cursor2 : ICloneable {
        private int offset;
        private Folding3.CaretAffinity direction;

        // Constructors
        /// <summary>
        /// Initializes instance of this class
        /// </summary>
        /// <param name="offset"></param>
        public Cursor2(int offset) {
            this.offset = offset;
        }
        public Cursor2(int offset, Folding3.CaretAffinity direction) {
            this.offset = offset;
            this.direction = direction;
        }
        /// <summary>
        /// Property Offset
        ///     Gets the offset
        /// </summary>
        internal int Offset() { return offset; }

        /// <summary>
        /// Property Direction
        ///     Returns the direction
        /// </summary>
        internal Folding3.CaretAffinity Direction() { return direction; }

        internal void Advance(int delta) {
            this.offset += delta;
        }

        #region ICloneable Members

        /// <summary>
        /// Clone()
        /// </summary>
        public object Clone() {
            return (new Cursor2(offset, direction));
        }
        #endregion
    }
}
