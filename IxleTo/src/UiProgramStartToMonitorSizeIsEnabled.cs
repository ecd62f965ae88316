/*
 * Enables monitor size settings for every start type except Seamless, including when the value is
 * null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IxleTo
{
	[ValueConversion(typeof(UiProgramStartType), typeof(bool))]
	public class UiProgramStartToMonitorSizeIsEnabled : OneWayValueConverter
	{
		protected override object Convert(object mode)
		{
			return mode as UiProgramStartType? != UiProgramStartType.Seamless;
		}
	}
}
