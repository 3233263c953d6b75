namespace RenteTix
{
    /// <summary>
    /// Measures of the text laid out by a TextBox.
    /// </summary>
    public sealed class TextMetrics
    {
        private TextBox textBox;

        internal TextMetrics(TextBox textBox)
        {
            this.textBox = textBox;
        }

        /// <summary>
        /// Gets the height of one line of text.
        /// </summary>
        public double LineHeight
        {
            get { return textBox.GetTextArea().GetLineHeight(); }
        }
    }
}
