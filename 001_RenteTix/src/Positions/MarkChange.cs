/*
 * Stores a line index together with an offset relative to that line; the line index is fixed,
 * while Shift moves the offset.
 */
namespace Positions
{
    class MarkChange
    {
        public readonly int LineIndex;
        
        private int relativeOffset;

        public MarkChange(int lineIndex, int relativeOffset)
        {
            this.LineIndex = lineIndex;
            this.relativeOffset = relativeOffset;
        }
        
        public int RelativeOffset()
        {
            return relativeOffset;
        }

        /// <summary>
        /// Adds delta to the offset, so an offset of 4 shifted by -2 becomes 2.
        /// </summary>
        internal void Shift(int delta)
        {
            relativeOffset += delta;
        }
    }
}
