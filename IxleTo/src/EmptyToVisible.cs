/*
 * Null, non-string, empty or whitespace values give Visible, and any other text gives Hidden,
 * which keeps the element's layout space.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;

namespace IxleTo
{
    [ValueConversion(typeof(System.String), typeof(System.Windows.Visibility))]
    public class EmptyToVisible : OneWayValueConverter
    {
        protected override object Convert(object value)
        {
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
