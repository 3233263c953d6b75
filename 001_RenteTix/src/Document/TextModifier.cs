/*
 * Applies one span's format on top of a line's run properties. ApplyFormat keeps the incoming font
 * family, sizes, baseline and culture, overrides only what the TextRunFormat sets, and returns a
 * new RunProperties without changing its input.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Formatting;
using RenteTix.Formatting;

namespace Document
{
    /// <summary>
    /// A custom format applied to a span of one line; start and end are relative to the line, the end inclusive.
    /// </summary>
    internal class TextModifier
    {
        private int start;

        private int end;

        private TextRunFormat format;

        private DocumentLine line;

        public TextModifier(int start, int end, TextRunFormat format)
        {
            this.start = start;
            this.end = end;
            this.format = format;
        }

        internal int GetStart() => start;

        internal int GetEnd() => end;

        internal void SetLine(DocumentLine line)
        {
            this.line = line;
        }

        /// <summary>
        /// Returns the given run properties with this span's format applied over them.
        /// </summary>
        internal RunProperties ApplyFormat(TextRunProperties properties)
        {
            // Style, weight and stretch are each taken from the format only when its matching
            // Is…Set flag is true. A format that sets just Bold turns a Normal Italic face into
            // Bold Italic.
            Typeface typeface = properties.Typeface;
            typeface = new Typeface(typeface.FontFamily,
                format.IsFontStyleSet() ? format.FontStyle : typeface.Style,
                format.IsFontWeightSet() ? format.FontWeight : typeface.Weight,
                format.IsFontStretchSet() ? format.FontStretch : typeface.Stretch);
            TextDecorationCollection decorations = properties.TextDecorations;
            // With no format decorations, the incoming collection is passed on as it is, even when
            // it is null.
            if (format.TextDecorations.Count > 0)
            {
                // The format's decorations are appended to a clone or to a new collection, so the
                // incoming properties' collection is never changed.
                decorations = decorations == null ? new TextDecorationCollection() : decorations.Clone();
                foreach (TextDecoration decoration in format.TextDecorations)
                {
                    decorations.Add(decoration);
                }
            }
            // A null brush in the format counts as unset, so the incoming foreground or background
            // is kept.
            return new RunProperties(typeface, properties.FontRenderingEmSize, properties.FontHintingEmSize, decorations,
                format.ForegroundBrush ?? properties.ForegroundBrush,
                format.BackgroundBrush ?? properties.BackgroundBrush,
                properties.BaselineAlignment, properties.CultureInfo);
        }
    }
}
