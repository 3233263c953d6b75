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
                PrimaryBrush = brushConverter.ConvertFromString(value) as Brush;
            }
            if (el.Attributes[TextCodec.DecodeBase64("QgBhAGMAawBnAHIAbwB1AG4AZAA=")] != null) {
                string value = el.Attributes[TextCodec.DecodeBase64("QgBhAGMAawBnAHIAbwB1AG4AZAA=")].InnerText;
                SecondaryBrush = brushConverter.ConvertFromString(value) as Brush;
            }
            if (el.Attributes[TextCodec.DecodeBase64("")] != null) {
                Label = el.Attributes[TextCodec.DecodeBase64("")].InnerText;
            }
        }
        public TextStyle(TextStyle htr) {
            InheritsStyle = htr.InheritsStyle;
            IsActive = htr.IsActive;
            InheritsWeight = htr.InheritsWeight;
            Style = htr.Style;
            Stretch = htr.Stretch;
            Weight = htr.Weight;
            PrimaryBrush = htr.PrimaryBrush;
            SecondaryBrush = htr.SecondaryBrush;
            Label = htr.Label;
        }

        private static FontStyleConverter styleConverter = new FontStyleConverter();
        private static FontWeightConverter weightConverter = new FontWeightConverter();
        private static FontStretchConverter stretchConverter = new FontStretchConverter();
        private static BrushConverter brushConverter = new BrushConverter();
        public readonly Brush SecondaryBrush;
        public readonly Brush PrimaryBrush;
        public readonly string Label;
        public readonly bool InheritsStyle = true;
        public readonly bool InheritsWeight = true;
        public readonly bool IsActive = true;
        public readonly FontStyle Style = FontStyles.Normal;
        public readonly FontWeight Weight = FontWeights.Normal;
        public readonly FontStretch Stretch = FontStretches.Normal;
    }
}
