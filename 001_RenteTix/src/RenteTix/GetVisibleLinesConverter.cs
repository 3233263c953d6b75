/*
 * Binding converter that hands out the VisibleLines collection of an ITextArea; for any other
 * value it returns Binding.DoNothing so the target keeps its current value, and converting back
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;


namespace RenteTix
{
    [ValueConversion(typeof(ITextArea), typeof(TextBoxLineCollection))]
    public class GetVisibleLinesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ITextArea textArea = value as ITextArea;
            if (textArea != null)
            {
                return textArea.VisibleLines;
            }

            return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
