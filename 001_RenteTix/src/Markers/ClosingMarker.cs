using FoldingCore;
using Markers2;
using Markers3;

namespace Markers
{
    /// <summary>
    /// The marker that closes a folding section: its offset is the end of the folded text.
    /// </summary>
    internal class ClosingMarker : LinkedMarker
    {
        private FoldingSection openMarker;

        public ClosingMarker(FoldingManager engine, LinkedMarker previous, int offset, FoldingSection open)
            : base(engine, previous, offset)
        {
            openMarker = open;
            open.SetClosingMarker(this);
        }

        /// <summary>
        /// Gets the section this marker closes.
        /// </summary>
        internal FoldingSection OpenMarker
        {
            get
            {
                return openMarker;
            }
        }

        internal void SetOpenMarker(FoldingSection section)
        {
            openMarker = section;
        }
    }
}
