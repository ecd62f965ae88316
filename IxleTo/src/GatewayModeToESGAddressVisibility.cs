/*
 * Collapses the gateway address fields only when the bound mode is None; any other mode, null, or
 * a non-mode value shows them.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IxleTo
{
	[ValueConversion(typeof(UiGatewayMode), typeof(Visibility))]
	public class GatewayModeToESGAddressVisibility : OneWayValueConverter
	{
		protected override object Convert(object mode)
		{
			return mode as UiGatewayMode? == UiGatewayMode.None ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
