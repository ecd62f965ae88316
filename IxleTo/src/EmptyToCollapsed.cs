/*
 * Binding converter that collapses an element when the bound value is null, not a string, empty or
 * only whitespace, and shows it otherwise.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;

namespace IxleTo
{
    [ValueConversion(typeof(System.String), typeof(System.Windows.Visibility))]
    public class EmptyToCollapsed : OneWayValueConverter
    {
        protected override object Convert(object value)
        {
            return string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
