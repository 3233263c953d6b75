/*
 * Binding converter that works the opposite way to the boolean one: a value that Convert.ToBoolean
 * reads as false gives Visible, and a true value gives Hidden or Collapsed according to the
 * parameter; converting back always yields null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenteTix
{
    [ValueConversion(typeof(object), typeof(Visibility))]
    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (System.Convert.ToBoolean(value))
            {
                // The parameter is cast to string with no null check; a null parameter compares
                // unequal and gives Collapsed.
                if ((string)parameter == "")
                {
                    return Visibility.Hidden;
                }
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
