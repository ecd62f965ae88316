using AxMSTSCLib;
using IxleTo.Properties;
using Lorsalia.Utilities.Generic;
using System;
using System.ServiceModel;
using System.Windows.Forms.Integration;
using System.Windows;
using RdpVersion = System.Version;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Windows.Interop;

namespace IxleTo
{
}
