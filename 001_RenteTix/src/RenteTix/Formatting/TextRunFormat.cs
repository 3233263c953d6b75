/*
 * Holds the formatting for a run of text: background and foreground brushes, font style, weight
 * and stretch, and text decorations. Each font property records in a flag whether it was assigned,
 * so code reading IsFontStyleSet and the like can tell an explicit Normal apart from the default
 * Normal. The copy constructor carries over values and flags, then freezes the brushes and
 * decoration copies it ends up with.
 */
using System.Windows;
using System.Windows.Media;


namespace RenteTix.Formatting
{
    public class TextRunFormat
    {
        private TextDecorationCollection textDecorations;

        /// <summary>
        /// Set to true by the matching property setter and never reset to false, so assigning
        /// Normal still counts as set.
        /// </summary>
        private bool fontStyleSet;

        private bool fontWeightSet;

        private bool fontStretchSet;

        private Brush backgroundBrush;

        private Brush foregroundBrush;

        private FontStyle fontStyle = FontStyles.Normal;

        private FontWeight fontWeight = FontWeights.Normal;

        private FontStretch fontStretch = FontStretches.Normal;

        internal bool IsFontStyleSet() => fontStyleSet;

        private void SetFontStyleSet(bool value)
        {
            fontStyleSet = value;
        }

        internal bool IsFontWeightSet() => fontWeightSet;

        private void SetFontWeightSet(bool value)
        {
            fontWeightSet = value;
        }

        internal bool IsFontStretchSet() => fontStretchSet;

        private void SetFontStretchSet(bool value)
        {
            fontStretchSet = value;
        }

        public Brush BackgroundBrush
        {
            get
            {
                return backgroundBrush;
            }
            set
            {
                backgroundBrush = value;
            }
        }

        public Brush ForegroundBrush
        {
            get
            {
                return foregroundBrush;
            }
            set
            {
                foregroundBrush = value;
            }
        }

        public FontStyle FontStyle
        {
            get
            {
                return fontStyle;
            }
            set
            {
                fontStyle = value;
                SetFontStyleSet(true);
            }
        }

        public FontWeight FontWeight
        {
            get
            {
                return fontWeight;
            }
            set
            {
                fontWeight = value;
                SetFontWeightSet(true);
            }
        }

        public FontStretch FontStretch
        {
            get
            {
                return fontStretch;
            }
            set
            {
                fontStretch = value;
                SetFontStretchSet(true);
            }
        }

        /// <summary>
        /// Created on first read, so the property always returns a collection, while copying a
        /// format whose collection was never read leaves the copy's collection null.
        /// </summary>
        public TextDecorationCollection TextDecorations
        {
            get
            {
                if (textDecorations == null)
                {
                    textDecorations = new TextDecorationCollection();
                }
                return textDecorations;
            }
        }

        public TextRunFormat()
        {
        }

        /// <summary>
        /// Brushes are copied by reference, so freezing them here also freezes the source format's
        /// brushes; a frozen brush can no longer be changed through either object, but it can be
        /// shared across threads.
        /// </summary>
        public TextRunFormat(TextRunFormat other)
        {
            fontStretch = other.fontStretch;
            SetFontStretchSet(other.IsFontStretchSet());
            fontStyle = other.fontStyle;
            SetFontStyleSet(other.IsFontStyleSet());
            fontWeight = other.fontWeight;
            SetFontWeightSet(other.IsFontWeightSet());
            BackgroundBrush = other.BackgroundBrush;
            ForegroundBrush = other.ForegroundBrush;
            if (BackgroundBrush != null && BackgroundBrush.CanFreeze)
            {
                BackgroundBrush.Freeze();
            }
            if (ForegroundBrush != null && ForegroundBrush.CanFreeze)
            {
                ForegroundBrush.Freeze();
            }
            // Each decoration is cloned with CloneCurrentValue before freezing, so the source
            // format's own decorations stay unfrozen and editable.
            if (other.textDecorations != null)
            {
                textDecorations = new TextDecorationCollection();
                foreach (TextDecoration item in other.textDecorations)
                {
                    textDecorations.Add(item.CloneCurrentValue());
                }
                foreach (TextDecoration decorationCopy in textDecorations)
                {
                    if (decorationCopy.CanFreeze)
                    {
                        decorationCopy.Freeze();
                    }
                }
            }
        }
    }
}
