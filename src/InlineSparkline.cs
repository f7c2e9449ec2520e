/*
 * Draws a small line chart of a collection of doubles onto PlotCanvas, rebuilding every shape from
 * scratch in Redraw. Redraw runs on Loaded, on SizeChanged, when Values or LineBrush is replaced,
 * and on each CollectionChanged raised by the current Values collection. ValuesChanged moves that
 * subscription from the old collection to the new one. Each pass draws three faint gridlines, a
 * translucent area under the curve, the line itself and a glowing dot on the last sample.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Point = System.Windows.Point;

namespace LandaLia;

public partial class InlineSparkline : UserControl
{
    public InlineSparkline()
    {
        InitializeComponent();
        // Redraw does nothing until IsLoaded is true, so this call is what draws values assigned
        // before the control appeared.
        Loaded += (_, _) => Redraw();
        SizeChanged += (_, _) => Redraw();
    }
    
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values),
            typeof(System.Collections.ObjectModel.ObservableCollection<double>),
            typeof(InlineSparkline),
            new PropertyMetadata(null, ValuesChanged));

    public static readonly DependencyProperty LineBrushProperty =
        DependencyProperty.Register(nameof(LineBrush),
            typeof(Brush),
            typeof(InlineSparkline),
            new PropertyMetadata(Brushes.DeepSkyBlue, AppearanceChanged));

    public System.Collections.ObjectModel.ObservableCollection<double>? Values
    {
        get => (System.Collections.ObjectModel.ObservableCollection<double>?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush LineBrush
    {
        get => (Brush)GetValue(LineBrushProperty);
        set => SetValue(LineBrushProperty, value);
    }

    private static void ValuesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (InlineSparkline)d;

        // Detaching here stops a replaced collection from still triggering redraws of this
        // control.
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= control.OnCollectionChanged;

        if (e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += control.OnCollectionChanged;

        control.Redraw();
    }

    private static void AppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((InlineSparkline)d).Redraw();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Redraw();
    }

    private void Redraw()
    {
        // Property callbacks can fire before loading or while the canvas has no usable size, and
        // drawing then would be wasted or degenerate.
        if (!IsLoaded || PlotCanvas is null)
            return;

        double width = PlotCanvas.ActualWidth;
        double height = PlotCanvas.ActualHeight;
        if (width < 2 || height < 2)
            return;

        // Clearing first means each redraw replaces the previous shapes rather than stacking on
        // them.
        PlotCanvas.Children.Clear();

        for (var row = 1; row < 4; row++)
        {
            // Rows 1 to 3 place lines at a quarter, half and three quarters of the height.
            var y = height * row / 4.0;
            PlotCanvas.Children.Add(new Line
            {
                X1 = 0,
                X2 = width,
                Y1 = y,
                Y2 = y,
                Stroke = new SolidColorBrush(Color.FromArgb(28, 150, 220, 255)),
                StrokeThickness = 1
            });
        }

        // The array is a snapshot of the collection at this moment, and a null Values draws the
        // gridlines only.
        var samples = Values?.ToArray() ?? [];
        if (samples.Length == 0)
            return;

        // The scale top is the largest sample but at least 1, so values that are all below 1 don't
        // stretch to full height. Clamp sends negative values to the bottom edge.
        var max = Math.Max(1.0, samples.Max());
        var points = new PointCollection();
        // A single sample has no slope, so it becomes a flat line across the full width.
        if (samples.Length == 1)
        {
            var y = height - Math.Clamp(samples[0] / max, 0, 1) * height;
            points.Add(new Point(0, y));
            points.Add(new Point(width, y));
        }
        else
        {
            for (var i = 0; i < samples.Length; i++)
            {
                // For example, samples 2, 5 and 10 on a 100 by 40 canvas give max 10, x at 0, 50
                // and 100, and y at 32, 20 and 0, since y grows downward.
                var x = width * i / (samples.Length - 1.0);
                var y = height - Math.Clamp(samples[i] / max, 0, 1) * height;
                points.Add(new Point(x, y));
            }
        }

        // Bracketing the curve with the two bottom corners closes the polygon beneath the line.
        var fill = new PointCollection();
        fill.Add(new Point(0, height));
        foreach (var point in points)
            fill.Add(point);
        fill.Add(new Point(width, height));

        // Only a SolidColorBrush yields a color for the fill and glow, so other brushes fall back
        // to DeepSkyBlue for those.
        var strokeColor = (LineBrush as SolidColorBrush)?.Color ?? Colors.DeepSkyBlue;
        // An angle of 90 runs the gradient from alpha 105 at the top of the shape to alpha 4 at
        // its base.
        PlotCanvas.Children.Add(new Polygon
        {
            Points = fill,
            Fill = new LinearGradientBrush(
                Color.FromArgb(105, strokeColor.R, strokeColor.G, strokeColor.B),
                Color.FromArgb(4, strokeColor.R, strokeColor.G, strokeColor.B),
                90)
        });

        // The line is added after the fill so it paints over it.
        PlotCanvas.Children.Add(new Polyline
        {
            Points = points,
            Stroke = LineBrush,
            StrokeThickness = 1.8,
            StrokeLineJoin = PenLineJoin.Round
        });

        Point last = points[^1];
        var marker = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = LineBrush,
            Effect = new DropShadowEffect
            {
                Color = strokeColor,
                BlurRadius = 8,
                ShadowDepth = 0,
                Opacity = 1
            }
        };
        // Offsetting by half the 5-pixel size centers the dot on the last point.
        Canvas.SetLeft(marker, last.X - 2.5);
        Canvas.SetTop(marker, last.Y - 2.5);
        PlotCanvas.Children.Add(marker);
    }
}
