/*
 * Collapses the program fields only when the start type is None; any other start type, null, or a
 * value of another type shows them.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IxleTo
{
	[ValueConversion(typeof(UiProgramStartType), typeof(Visibility))]
	public class UiProgramStartToAppVisibility : OneWayValueConverter
	{
		protected override object Convert(object mode)
		{
			return mode as UiProgramStartType? == UiProgramStartType.None ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
