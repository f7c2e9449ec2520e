using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Line = System.Windows.Shapes.Line;
using RotateTransform = System.Windows.Media.RotateTransform;

namespace LandaLia
{
public partial class AnalogClock : System.Windows.Controls.UserControl
{
    // The XAML draws on a fixed 100 x 100 face; every hand turns about its centre.
    private const double Centre = 50;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public AnalogClock()
    {
        InitializeComponent();
        DrawHourMarks();
        _timer.Tick += (_, _) => UpdateHands();
        // The timer runs only while the clock is shown, so a replaced clock stops ticking.
        Loaded += (_, _) => { UpdateHands(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void DrawHourMarks()
    {
        for (var hour = 0; hour < 12; hour++)
        {
            // Quarter hours get a longer, thicker mark.
            var quarter = hour % 3 == 0;
            var angle = hour * Math.PI / 6;
            var inner = quarter ? 38 : 42;
            HourMarks.Children.Add(new Line
            {
                X1 = Centre + inner * Math.Sin(angle),
                Y1 = Centre - inner * Math.Cos(angle),
                X2 = Centre + 46 * Math.Sin(angle),
                Y2 = Centre - 46 * Math.Cos(angle),
                Stroke = Brushes.Gray,
                StrokeThickness = quarter ? 3 : 1.5
            });
        }
    }

    private void UpdateHands()
    {
        var now = DateTime.Now;
        HourHand.RenderTransform = new RotateTransform((now.Hour % 12 + now.Minute / 60.0) * 30, Centre, Centre);
        MinuteHand.RenderTransform = new RotateTransform((now.Minute + now.Second / 60.0) * 6, Centre, Centre);
        SecondHand.RenderTransform = new RotateTransform(now.Second * 6, Centre, Centre);
    }
}
}
