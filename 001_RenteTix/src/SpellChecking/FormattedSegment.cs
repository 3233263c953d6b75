namespace SpellChecking
{
    /// <summary>
    /// A run of a line's text with its properties.
    /// </summary>
    internal class FormattedSegment
    {
        public readonly int Length;

        public readonly Formatting.RunProperties Properties;

        internal FormattedSegment(int length, Formatting.RunProperties properties)
        {
            this.Length = length;
            this.Properties = properties;
        }
    }
}
