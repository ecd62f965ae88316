/*
 * Enables resizing only when the start type is not Seamless and the RDP controller reports client
 * resize support.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IxleTo
{
	[ValueConversion(typeof(UiProgramStartType), typeof(bool))]
	public class UiProgramStartToResizeEnabled : OneWayValueConverter
	{
		protected override object Convert(object mode)
		{
			return mode as UiProgramStartType? != UiProgramStartType.Seamless && RdpController.ClientSupportsResize;
		}
	}
}
