namespace RenteTix
{
    /// <summary>
    /// Provides access to underlying ScrollViewerHost control style, that can provide all of the functionality of a TextBox.
    /// </summary>
    public sealed class TextBoxStyles
    {
        private static string _ScrollViewerHostStyleKey;

        /// <summary>
        /// Static constructor
        /// </summary>
        static TextBoxStyles()
        {
            _ScrollViewerHostStyleKey = TextCodec.DecodeBase64("UwBUAEIAXwBTAGMAcgBvAGwAbABWAGkAZQB3AGUAcgBIAG8AcwB0AFMAdAB5AGwAZQBLAGUAeQA=");
        }

        /// <summary>
        /// Gets the resource key for the ScrollViewerHost style.
        /// </summary>
        public static string ScrollViewerHostStyleKey
        {
            get
            {
                return _ScrollViewerHostStyleKey;
            }
        }
    }

}
