namespace RenteTix
{
    /// <summary>
    /// The folding symbol of a visible line, for a template binding.
    /// </summary>
    public class FoldingSymbol
    {
        private TextBoxLine line;

        public FoldingSymbol(TextBoxLine line)
        {
            this.line = line;
        }

        public TextBoxLine Line
        {
            get { return line; }
        }

        public FoldingLineType FoldingLineType
        {
            get { return line.FoldingLineType; }
        }
    }
}
