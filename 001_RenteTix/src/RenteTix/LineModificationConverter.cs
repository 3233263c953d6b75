/*
 * Binding converter that picks a marker brush for a TextBoxLine: yellow when edited, green when
 * saved, and otherwise null, as for any value that is not a line; converting back always gives
 * null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;


namespace RenteTix
{
    [ValueConversion(typeof(object), typeof(Brush))]
    public class LineModificationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TextBoxLine textBoxLine = value as TextBoxLine;
            if (textBoxLine == null)
            {
                return null;
            }
            // Edited is tested first, so a line that is both edited and saved shows yellow.
            if (textBoxLine.IsEdited)
            {
                return Brushes.Yellow;
            }
            if (textBoxLine.IsSaved)
            {
                return Brushes.Green;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
