/*
 * Describes a text style read from attributes of an XML element or copied from another style. The
 * XML constructor converts each attribute it finds with shared static WPF converters: font weight,
 * style and stretch from invariant strings, and foreground and background through BrushConverter.
 * Attributes that are absent leave the field initialisers in place: Normal values, true inherit
 * flags, and null brushes and family.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Xml;
namespace Styling2 {
    internal class TextStyle {
        public TextStyle(XmlElement el) {
            if (el.Attributes[TextCodec.DecodeBase64("")] != null) {
                // An unrecognised value makes the converter throw, so construction of the style
                // fails.
                Weight = (FontWeight) weightConverter.ConvertFromInvariantString(el.Attributes[TextCodec.DecodeBase64("")].Value);
                InheritsWeight = false;
            }
            if (el.Attributes[TextCodec.DecodeBase64("RgBvAG4AdABTAHQAeQBsAGUA")] != null) {
                Style = (FontStyle) styleConverter.ConvertFromInvariantString(el.Attributes[TextCodec.DecodeBase64("RgBvAG4AdABTAHQAeQBsAGUA")].Value);
                InheritsStyle = false;
            }
            if (el.Attributes[TextCodec.DecodeBase64("RgBvAG4AdABTAHQAcgBlAHQAYwBoAA==")] != null) {
                Stretch = (FontStretch) stretchConverter.ConvertFromInvariantString(el.Attributes[TextCodec.DecodeBase64("RgBvAG4AdABTAHQAcgBlAHQAYwBoAA==")].Value);
                InheritsStyle = false;
            }
            if (el.Attributes[TextCodec.DecodeBase64("RgBvAHIAZQBnAHIAbwB1AG4AZAA=")] != null) {
                string value = el.Attributes[TextCodec.DecodeBase64("RgBvAHIAZQBnAHIAbwB1AG4AZAA=")].InnerText;
                // The cast with as yields null when the converted object is not a Brush, leaving
                // the foreground unset.
                Foreground = brushConverter.ConvertFromString(value) as Brush;
            }
            if (el.Attributes[TextCodec.DecodeBase64("QgBhAGMAawBnAHIAbwB1AG4AZAA=")] != null) {
                string value = el.Attributes[TextCodec.DecodeBase64("QgBhAGMAawBnAHIAbwB1AG4AZAA=")].InnerText;
                Background = brushConverter.ConvertFromString(value) as Brush;
            }
            if (el.Attributes[TextCodec.DecodeBase64("")] != null) {
                FontFamily = el.Attributes[TextCodec.DecodeBase64("")].InnerText;
            }
        }
        public TextStyle(TextStyle other) {
            // Brushes are copied by reference, so both styles share the same Brush objects.
            InheritsStyle = other.InheritsStyle;
            InheritsStretch = other.InheritsStretch;
            InheritsWeight = other.InheritsWeight;
            Style = other.Style;
            Stretch = other.Stretch;
            Weight = other.Weight;
            Foreground = other.Foreground;
            Background = other.Background;
            FontFamily = other.FontFamily;
        }

        /// <summary>
        /// Static converters are shared by every instance and created once per type.
        /// </summary>
        private static FontStyleConverter styleConverter = new FontStyleConverter();
        private static FontWeightConverter weightConverter = new FontWeightConverter();
        private static FontStretchConverter stretchConverter = new FontStretchConverter();
        private static BrushConverter brushConverter = new BrushConverter();
        public readonly Brush Background;
        public readonly Brush Foreground;
        public readonly string FontFamily;
        /// <summary>
        /// These flags stay true until a parsed attribute in the XML constructor clears them, and
        /// being readonly they change only in constructors.
        /// </summary>
        public readonly bool InheritsStyle = true;
        public readonly bool InheritsWeight = true;
        public readonly bool InheritsStretch = true;
        public readonly FontStyle Style = FontStyles.Normal;
        public readonly FontWeight Weight = FontWeights.Normal;
        public readonly FontStretch Stretch = FontStretches.Normal;
    }
}
