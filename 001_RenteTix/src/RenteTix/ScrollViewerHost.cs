using System.Windows.Controls;

namespace RenteTix
{
    /// <summary>
    /// The scroll viewer of the TextBox template, styled by TextBoxStyles.ScrollViewerHostStyleKey.
    /// </summary>
    public class ScrollViewerHost : ScrollViewer
    {
        /// <summary>
        /// Gets a value indicating whether this scroll viewer hosts no text area (in a designer, for example).
        /// </summary>
        public bool IsDummy
        {
            get { return !(Content is ITextArea); }
        }
    }
}
