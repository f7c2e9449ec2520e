/*
 * Two WPF elements draw scanner visuals directly in OnRender. One plots levels as a polyline on a
 * fixed -120 to 0 dB scale. The other counts activity rows into a weekday-by-hour grid and shades
 * each cell relative to the busiest cell. Each element stores its data through a setter that calls
 * InvalidateVisual, so the next render uses the new data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace LandaLia;

internal sealed class SdrPlaySpectrumCanvas : FrameworkElement
{
    private double[] _levels = Array.Empty<double>();
    public void SetData(double[] levels) { _levels = levels; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        // Values at or below -120 dB are clamped to the bottom (h-4), and values at or above 0 dB
        // to the top (4). For example, -60 dB with h=108 gives 108-0.5*100-4=54.
        double ToY(double db) => h - Math.Clamp((db + 120d) / 120d, 0d, 1d) * (h - 8d) - 4d;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(5, 14, 29)), new Pen(new SolidColorBrush(Color.FromRgb(35, 184, 225)), 1), new Rect(0, 0, w, h), 10, 10);
        for (var i = 1; i < 5; i++) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(50, 93, 235, 255)), 1), new Point(0, h * i / 5d), new Point(w, h * i / 5d));
        // The frame and grid are drawn before this check, so an empty control still shows them. A
        // trace needs two points because x divides by Length-1.
        if (_levels.Length < 2 || w <= 0 || h <= 0) return;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(0, ToY(_levels[0])), false, false);
            for (var i = 1; i < _levels.Length; i++) ctx.LineTo(new Point(w * i / (_levels.Length - 1d), ToY(_levels[i])), true, false);
        }
        geometry.Freeze(); dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(52, 240, 255)), 2), geometry);
    }
}

internal sealed class SdrPlayHeatmapCanvas : FrameworkElement
{
    private IEnumerable<SdrPlayScannerInsights.ActivityRow> _activity = Array.Empty<SdrPlayScannerInsights.ActivityRow>();
    public void SetActivity(IEnumerable<SdrPlayScannerInsights.ActivityRow> activity) { _activity = activity; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(9, 10, 27)), new Pen(new SolidColorBrush(Color.FromRgb(255, 65, 214)), 1), new Rect(0, 0, w, h), 12, 12);
        if (w < 100 || h < 100) return;
        // Label gutters are 66 px on the left and 34 px on top, with 12 px margins. Cells never go
        // below 4 by 18 px, so a small control can overflow.
        var cellW = Math.Max(4d, (w - 66d - 12d) / 24d); var cellH = Math.Max(18d, (h - 34d - 12d) / 7d);
        var counts = new int[7, 24];
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 makes Monday row 0 and Sunday row 6,
        // matching the days array.
        foreach (var row in _activity) { var day = ((int)row.StartedAt.DayOfWeek + 6) % 7; counts[day, row.StartedAt.Hour]++; }
        // The floor of 1 avoids dividing by zero when there is no activity.
        var max = Math.Max(1, counts.Cast<int>().Max());
        var days = new[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        var typeface = new Typeface("Consolas");
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var hour = 0; hour < 24; hour += 2)
        {
            var label = new FormattedText(hour.ToString("00"), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 9, Brushes.LightBlue, dpi);
            dc.DrawText(label, new Point(66 + hour * cellW + 2, 10));
        }
        for (var day = 0; day < 7; day++)
        {
            var label = new FormattedText(days[day], System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 10, Brushes.White, dpi);
            dc.DrawText(label, new Point(12, 34 + day * cellH + cellH / 2 - 7));
            for (var hour = 0; hour < 24; hour++)
            {
                var value = counts[day, hour];
                var intensity = value <= 0 ? 0d : value / (double)max;
                // Full intensity gives (255,90,250), and half gives (155,57,177).
                var color = intensity <= 0 ? Color.FromRgb(17, 24, 47) : Color.FromRgb((byte)(55 + 200 * intensity), (byte)(25 + 65 * intensity), (byte)(105 + 145 * intensity));
                var rect = new Rect(66 + hour * cellW + 1, 34 + day * cellH + 1, cellW - 2, cellH - 2);
                dc.DrawRoundedRectangle(new SolidColorBrush(color), intensity > 0 ? new Pen(new SolidColorBrush(Color.FromArgb(180, 255, 98, 224)), 1) : null, rect, 3, 3);
            }
        }
    }
}
