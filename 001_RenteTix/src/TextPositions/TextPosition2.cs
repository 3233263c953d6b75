/*
 * Pairs a logical and a visual index and orders positions by logical index first, with the visual
 * index breaking ties. The == operator treats two nulls as equal and a single null as unequal. The
 * ordering operators dereference both arguments, so comparing with null through <, >, <= or >=
 * throws.
 */
namespace TextPositions {
    internal class TextPosition2 {
        #region constructors
        public TextPosition2(int indexLogical, int indexVisual) {
            LogicalIndex = indexLogical;
            SetVisualIndex(indexVisual);
        }
        #endregion constructors
        public int LogicalIndex = -1;

        private int visualIndex = -1;
        public int GetVisualIndex() {
            return visualIndex;
        }

        public void SetVisualIndex(int val) {
            visualIndex = val;
        }

        #region operators
        public static bool operator !=(TextPosition2 item1, TextPosition2 item2) {
            return (item1 == item2) ? false : true;
        }

        public static bool operator ==(TextPosition2 item1, TextPosition2 item2) {
            if (object.Equals(item1, null) && object.Equals(item2, null)) return true;
            if (object.Equals(item1, null)) return false;
            if (object.Equals(item2, null)) return false;
            return (item1.LogicalIndex == item2.LogicalIndex) &&
                (item1.GetVisualIndex() == item2.GetVisualIndex());
        }

        /// <summary>
        /// For example, (2,5) &gt; (2,3): it is neither less nor equal, so the result is true.
        /// </summary>
        public static bool operator >(TextPosition2 item1, TextPosition2 item2) {
            return (item1 < item2) || (item1 == item2) ? false : true;
        }

        public static bool operator <(TextPosition2 item1, TextPosition2 item2) {
            if (item1.LogicalIndex < item2.LogicalIndex) return true;
            if (item1.LogicalIndex > item2.LogicalIndex) return false;
            return (item1.GetVisualIndex() < item2.GetVisualIndex()) ? true : false;
        }

        public static bool operator <=(TextPosition2 item1, TextPosition2 item2) {
            return (item1 < item2) || (item1 == item2);
        }

        /// <summary>
        /// Defined as not-less. For example, (3,0) &gt;= (2,9) is true because logical index 3
        /// exceeds 2 before the visual index is looked at.
        /// </summary>
        public static bool operator >=(TextPosition2 item1, TextPosition2 item2) {
            return (item1 < item2) ? false : true;
        }
        #endregion operators
    }
}
