/*
 * Base for one-way WPF binding converters. The binding's Convert call is forwarded to a
 * single-argument Convert that ignores target type, parameter and culture, and ConvertBack throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace IxleTo
{
    public abstract class OneWayValueConverter : IValueConverter
    {
        protected abstract object Convert(object value);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
