using AxMSTSCLib;
using Lorsalia.Utilities.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using WinFormsControl = System.Windows.Forms.Control;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace IxleTo
{
}
