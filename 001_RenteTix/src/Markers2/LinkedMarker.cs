/*
 * Holds a text offset, a collapsed flag and a tag in a doubly linked chain of markers tied to a
 * FoldingManager. The three-argument constructor links the new marker after prevMarker in both
 * directions, while each setter changes one link only, so code relinking the chain must update
 * both neighbours itself.
 */
namespace Markers2 {
    internal class LinkedMarker {
        #region constructors
        public LinkedMarker(FoldingCore.FoldingManager engine, int offset) :
            this(engine, null, offset) {
        }
        public LinkedMarker(FoldingCore.FoldingManager engine, LinkedMarker prevMarker, int offset) {
            this.offset = offset;
            this.engine = engine;
            if (prevMarker != null) {
                previousMarker = prevMarker;
                // This overwrites any existing next link of prevMarker, and that old successor
                // still points back at prevMarker.
                previousMarker.nextMarker = this;
            }
        }
        #endregion constructors
        internal int GetOffset() {
            return offset;
        }
        private int offset;
        /// <summary>
        /// There is no bounds check: a negative delta moves the marker back and can make the offset
        /// negative.
        /// </summary>
        internal void MoveOffset(int delta) {
            this.offset += delta;
        }
        internal bool IsCollapsed() {
            return collapsed;
        }
        internal void SetCollapsed(bool collapsed) {
            this.collapsed = collapsed;
        }
        protected FoldingCore.FoldingManager engine;
        internal LinkedMarker GetPreviousMarker() {
            return previousMarker;
        }
        internal void SetPreviousMarker(LinkedMarker prevMarker) {
            previousMarker = prevMarker;
        }
        internal LinkedMarker GetNextMarker() {
            return nextMarker;
        }
        internal void SetNextMarker(LinkedMarker nextMarker) {
            this.nextMarker = nextMarker;
        }
        internal string Tag;
        protected bool collapsed;
        private LinkedMarker previousMarker;
        private LinkedMarker nextMarker;
    }
}
