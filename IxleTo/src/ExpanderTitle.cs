/*
 * Appends a fixed suffix to the bound string. A null value yields just the suffix, and a
 * non-string value throws InvalidCastException.
 */
using System;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows;

namespace IxleTo
{
    [ValueConversion(typeof(System.String), typeof(System.String))]
    public class ExpanderTitle : OneWayValueConverter
    {
        protected override object Convert(object value)
        {
            return (string)value + "xxx";
        }
    }
}
