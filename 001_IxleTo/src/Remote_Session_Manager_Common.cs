using AxMSTSCLib;
using IxleTo.Properties;
using Lorsalia.Utilities.Generic;
using Solutions.Utilities.Generic;
using GenericUtilities2;
using System;
using System.ServiceModel;
using System.Windows.Forms.Integration;
using System.Windows;
using RdpVersion = System.Version;
using Microsoft.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Interop;

namespace IxleTo
{
}
