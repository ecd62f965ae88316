/*
 * Shows the gateway credential fields only for UseGatewayCredentials; every other mode, null, or a
 * value of another type collapses them.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IxleTo
{
	[ValueConversion(typeof(UiGatewayMode), typeof(Visibility))]
	public class GatewayModeToESGCredentialsVisibility : OneWayValueConverter
	{
		protected override object Convert(object mode)
		{
			return mode as UiGatewayMode? == UiGatewayMode.UseGatewayCredentials ? Visibility.Visible : Visibility.Collapsed;
		}
	}
}
