namespace TextPositions {
    /// <summary>
    /// A visual position: the logical line and its visual sub-line, and the column on that sub-line.
    /// </summary>
    internal class OffsetRange {
        public OffsetRange(int logicalLine, int visualLine, int column)
            : this(new TextPosition2(logicalLine, visualLine), column) {
        }

        public OffsetRange(TextPosition2 position, int column) {
            Position = position;
            Column = column;
        }

        public readonly TextPosition2 Position;

        public readonly int Column;
    }
}
