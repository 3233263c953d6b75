using System;

namespace SpellChecking
{
    /// <summary>
    /// Thrown when a language definition cannot be found or read.
    /// </summary>
    internal class SpellCheckException : Exception
    {
        internal SpellCheckException(string message)
            : base(message)
        {
        }
    }
}
