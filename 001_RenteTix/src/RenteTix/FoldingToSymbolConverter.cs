/*
 * Binding converter that wraps a TextBoxLine in a new FoldingSymbol on each conversion and returns
 * null for any other value, null included; converting back always gives null.
 */
using System;
using System.Globalization;
using System.Windows.Data;


namespace RenteTix
{
    [ValueConversion(typeof(object), typeof(FoldingSymbol))]
    public class FoldingToSymbolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TextBoxLine textBoxLine = value as TextBoxLine;
            if (textBoxLine == null)
            {
                return null;
            }
            return new FoldingSymbol(textBoxLine);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
