namespace SpellChecking
{
    /// <summary>
    /// The lines whose highlighting an edit changed: the first line and how many follow it.
    /// </summary>
    internal class InvalidatedSpan
    {
        public readonly int LineIndex;

        public readonly int Count;

        internal InvalidatedSpan(int lineIndex, int count)
        {
            this.LineIndex = lineIndex;
            this.Count = count;
        }
    }
}
