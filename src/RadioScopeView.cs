using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LandaLia;

/// <summary>
/// The live spectrum scope of a scanner window: the feed's latest frame as a trace over a waterfall
/// of the recent frames, drawn in the feed's RadioScopeStyles style and RadioScopeEffects values.
/// The window's timer calls Refresh.
/// </summary>
internal sealed class RadioScopeView : FrameworkElement
{
    private const int HistoryRows = 100;
    // Newest frame first.
    private readonly List<double[]> _history = new();
    private RadioSpectrumFeed.Frame? _frame;
    private double[] _peak = Array.Empty<double>();
    private double _floor = -120;

    public RadioSpectrumFeed? Feed { get; set; }

    /// <summary>Takes the feed's latest frame when it is a new one and redraws.</summary>
    public void Refresh()
    {
        var frame = Feed?.Latest;
        if (frame == null || ReferenceEquals(frame, _frame)) return;
        _frame = frame;
        _history.Insert(0, frame.Levels);
        if (_history.Count > HistoryRows) _history.RemoveAt(HistoryRows);
        // The waterfall's colours start just under the median level of the newest frame.
        _floor = frame.Levels.Order().ElementAt(frame.Levels.Length / 2) - 10;
        // The peak trace keeps each bin's highest level and sinks 0.5 dB a frame.
        if (_peak.Length != frame.Levels.Length) _peak = (double[])frame.Levels.Clone();
        for (var i = 0; i < _peak.Length; i++) _peak[i] = Math.Max(_peak[i] - 0.5, frame.Levels[i]);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        var feed = Feed;
        if (feed == null || w < 10 || h < 10) return;
        var style = RadioScopeStyles.All[Math.Clamp(feed.VisualStyleIndex, 0, RadioScopeStyles.All.Length - 1)];
        var effects = feed.Effects;
        // The spectrum takes the style's share of the height from the top, the waterfall the rest.
        var top = h * style.SpectrumFraction;
        dc.DrawRectangle(new SolidColorBrush(style.Background), null, new Rect(0, 0, w, h));
        var grid = new Pen(new SolidColorBrush(style.Grid), 1);
        for (var i = 1; i < 10; i++) dc.DrawLine(grid, new Point(w * i / 10, 0), new Point(w * i / 10, top));
        for (var i = 1; i < 4; i++) dc.DrawLine(grid, new Point(0, top * i / 4), new Point(w, top * i / 4));
        var frame = _frame;
        if (frame == null) return;

        // Each screen column shows the strongest of the bins it covers.
        var columns = Math.Max(2, Math.Min(frame.Levels.Length, (int)w));
        double Shade(double db) => Math.Clamp((db - _floor) / 60 * effects.Contrast, 0, 1);
        if (style.Perspective)
        {
            // Every sixth older frame stands as a ridge, narrower and higher the older it is, drawn
            // back to front so the newer ridges hide the older.
            for (var r = (_history.Count - 1) / 6 * 6; r >= 0; r -= 6)
            {
                var depth = r / (double)HistoryRows;
                var scale = 1 - 0.5 * depth;
                var baseY = h - (h - top) * depth;
                var ridge = Trace(_history[r], columns, c => w * (1 - scale) / 2 + w * scale * c / (columns - 1.0),
                    db => baseY - Shade(db) * (h - top) * 0.8 * scale, baseY);
                dc.DrawGeometry(new SolidColorBrush(style.Background), new Pen(new SolidColorBrush(PaletteColor(style.Palette, 1 - depth)), 1), ridge);
            }
        }
        else
        {
            var pixels = new int[columns * _history.Count];
            for (var r = 0; r < _history.Count; r++)
                for (var c = 0; c < columns; c++)
                {
                    var color = PaletteColor(style.Palette, Shade(Level(_history[r], c, columns)));
                    pixels[r * columns + c] = color.R << 16 | color.G << 8 | color.B;
                }
            var image = BitmapSource.Create(columns, _history.Count, 96, 96, PixelFormats.Bgr32, null, pixels, columns * 4);
            dc.DrawImage(image, new Rect(0, top, w, h - top));
        }

        // -120 dB sits on the spectrum's bottom edge and 0 dB 4 pixels under the top.
        double X(int c) => w * c / (columns - 1.0);
        double Y(double db) => top - Math.Clamp((db + 120) / 120, 0, 1) * (top - 4);
        var fill = effects.Gradient
            ? (Brush)new LinearGradientBrush(Color.FromArgb(220, style.Fill.R, style.Fill.G, style.Fill.B), Color.FromArgb(20, style.Fill.R, style.Fill.G, style.Fill.B), 90)
            : new SolidColorBrush(Color.FromArgb(150, style.Fill.R, style.Fill.G, style.Fill.B));
        dc.DrawGeometry(fill, null, Trace(frame.Levels, columns, X, Y, top));
        var trace = Trace(frame.Levels, columns, X, Y, null);
        if (effects.Glow)
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(70, style.Line.R, style.Line.G, style.Line.B)), effects.LineWidth * 5), trace);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(style.Line), effects.LineWidth), trace);
        if (effects.Peak && _peak.Length == frame.Levels.Length)
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(170, style.Line.R, style.Line.G, style.Line.B)), 1) { DashStyle = DashStyles.Dot }, Trace(_peak, columns, X, Y, null));

        // The marker stands on the frame's centre: the tuned memory when the peak memory centres
        // on it, else the receiver's centre.
        var span = frame.BinHz * (frame.Levels.Length - 1);
        var markerX = w * (frame.CenterHz - frame.StartHz) / span;
        dc.DrawLine(new Pen(new SolidColorBrush(style.Line), 1) { DashStyle = DashStyles.Dash }, new Point(markerX, 0), new Point(markerX, top));
        var size = 10 * feed.ScopeFontScale;
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FormattedText Label(double hz) => new($"{hz / 1_000_000:F4} MHz", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Consolas"), size, new SolidColorBrush(style.Line), dpi);
        dc.DrawText(Label(frame.StartHz), new Point(4, 2));
        var center = Label(frame.CenterHz);
        dc.DrawText(center, new Point(Math.Clamp(markerX + 4, 0, Math.Max(0, w - center.Width)), 2));
        var end = Label(frame.StartHz + span);
        dc.DrawText(end, new Point(Math.Max(0, w - end.Width - 4), top - end.Height - 2));
    }

    private static double Level(double[] levels, int column, int columns)
    {
        var from = column * levels.Length / columns;
        var to = Math.Max(from + 1, (column + 1) * levels.Length / columns);
        var max = -120.0;
        for (var i = from; i < to && i < levels.Length; i++) max = Math.Max(max, levels[i]);
        return max;
    }

    /// <summary>The levels as a line, or closed down to baseY as an area when baseY is given.</summary>
    private static StreamGeometry Trace(double[] levels, int columns, Func<int, double> x, Func<double, double> y, double? baseY)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(baseY is { } b ? new Point(x(0), b) : new Point(x(0), y(Level(levels, 0, columns))), baseY != null, baseY != null);
            for (var c = baseY == null ? 1 : 0; c < columns; c++) ctx.LineTo(new Point(x(c), y(Level(levels, c, columns))), true, false);
            if (baseY is { } end) ctx.LineTo(new Point(x(columns - 1), end), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Blends the two palette entries around t (0 to 1).</summary>
    private static Color PaletteColor(Color[] palette, double t)
    {
        var position = Math.Clamp(t, 0, 1) * (palette.Length - 1);
        var i = Math.Min((int)position, palette.Length - 2);
        var f = position - i;
        Color a = palette[i], b = palette[i + 1];
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * f), (byte)(a.G + (b.G - a.G) * f), (byte)(a.B + (b.B - a.B) * f));
    }
}
