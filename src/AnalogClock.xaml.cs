using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LandaLia
{
public partial class AnalogClock : System.Windows.Controls.UserControl
{
}
}
