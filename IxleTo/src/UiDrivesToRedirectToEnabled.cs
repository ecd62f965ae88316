/*
 * Enables the control when the drive list is null, empty, exactly "*", or not a string; any other
 * list disables it.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace IxleTo
{
	[ValueConversion(typeof(string), typeof(bool))]
	public class UiDrivesToRedirectToEnabled : OneWayValueConverter
	{
		protected override object Convert(object value)
		{
		    string driveList = value as string;

		    return (string.IsNullOrEmpty(driveList) || driveList == "*");
		}
	}
}
