/*
 * Implements the UI Automation text-range provider contract over a RenteTix TextRange, but every
 * member of the interface throws NotSupportedException, so an automation client gets that
 * exception on each call. Instances come either from the internal constructor, which stores the
 * given range, or from the shared Empty instance built once by the static constructor through the
 * private parameterless constructor. Both kinds of instance answer every call the same way.
 */
using RenteTix;
using System;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Text;


namespace Automation
{
    internal class TextRangeProvider : ITextRangeProvider
    {
        /// <summary>
        /// Shared instance assigned by the static constructor before any member of the class is
        /// first used, so it is not null when read.
        /// </summary>
        internal static TextRangeProvider Empty;

        /// <summary>
        /// Defaults to TextRange.Empty so the private constructor leaves a defined range; the
        /// internal constructor overwrites it with whatever it is given.
        /// </summary>
        private TextRange range = TextRange.Empty;

        internal TextRangeProvider(TextRange textRange)
        {
            range = textRange;
        }
        private TextRangeProvider()
        {
        }

        /// <summary>
        /// Runs once, before Empty or any constructor is first used.
        /// </summary>
        static TextRangeProvider()
        {
            Empty = new TextRangeProvider();
        }

        /// <summary>
        /// Selection, comparison, navigation, text and layout queries all throw
        /// NotSupportedException, so callers cannot rely on any of them returning.
        /// </summary>
        public void AddToSelection()
        {
            throw new NotSupportedException();
        }

        public ITextRangeProvider Clone()
        {
            throw new NotSupportedException();
        }

        public bool Compare(ITextRangeProvider range)
        {
            throw new NotSupportedException();
        }

        public int CompareEndpoints(TextPatternRangeEndpoint endpoint, ITextRangeProvider targetRange, TextPatternRangeEndpoint targetEndpoint)
        {
            throw new NotSupportedException();
        }

        public void ExpandToEnclosingUnit(TextUnit unit)
        {
            throw new NotSupportedException();
        }

        public ITextRangeProvider FindAttribute(int attribute, object value, bool backward)
        {
            throw new NotSupportedException();
        }

        public ITextRangeProvider FindText(string text, bool backward, bool ignoreCase)
        {
            throw new NotSupportedException();
        }

        public object GetAttributeValue(int attribute)
        {
            throw new NotSupportedException();
        }

        public double[] GetBoundingRectangles()
        {
            throw new NotSupportedException();
        }

        public IRawElementProviderSimple[] GetChildren()
        {
            throw new NotSupportedException();
        }

        public IRawElementProviderSimple GetEnclosingElement()
        {
            throw new NotSupportedException();
        }

        public string GetText(int maxLength)
        {
            throw new NotSupportedException();
        }

        public int Move(TextUnit unit, int count)
        {
            throw new NotSupportedException();
        }

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, ITextRangeProvider targetRange, TextPatternRangeEndpoint targetEndpoint)
        {
            throw new NotSupportedException();
        }

        public int MoveEndpointByUnit(TextPatternRangeEndpoint endpoint, TextUnit unit, int count)
        {
            throw new NotSupportedException();
        }

        public void RemoveFromSelection()
        {
            throw new NotSupportedException();
        }

        public void ScrollIntoView(bool alignToTop)
        {
            throw new NotSupportedException();
        }

        public void Select()
        {
            throw new NotSupportedException();
        }
    }
}
