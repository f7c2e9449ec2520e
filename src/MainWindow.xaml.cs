/*
 * Draws two custom WPF visuals and hosts the bar window. SpectrumCanvas plots an array of decibel
 * levels as a line across its width, and HeatmapCanvas counts activity rows into a 7 by 24 grid of
 * weekdays and hours, shaded by count. MainWindow keeps its settings and places itself along the
 * bottom of the work area. Its constructor then sets up RTL recording, starts the taskbar parts
 * and attaches RTL streaming, and it places itself again whenever the work area changes. Closing
 * stops the parts and disposes the streaming, scanners and recorders before the base close runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.Management;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using DateTime = System.DateTime;
using FlowDirection = System.Windows.FlowDirection;
using Image = System.Windows.Controls.Image;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaFontFamily = System.Windows.Media.FontFamily;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Binding = System.Windows.Data.Binding;
using Pen = System.Windows.Media.Pen;

namespace LandaLia;

internal sealed class SpectrumCanvas : System.Windows.FrameworkElement
{
    /// <summary>
    /// Empty until SetData is called, so OnRender then draws only the frame and grid.
    /// </summary>
    private double[] _levels = Array.Empty<double>();

    public void SetData(double[] levels)
    {
        // The array is kept by reference, so changing it later affects the next render.
        _levels = levels;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(5, 14, 29)), new Pen(new SolidColorBrush(Color.FromRgb(35, 184, 225)), 1), new System.Windows.Rect(0, 0, w, h), 10, 10);
        for (var i = 1; i < 5; i++) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(50, 93, 235, 255)), 1), new Point(0, h * i / 5), new Point(w, h * i / 5));
        // A line needs at least two points, so fewer levels or a zero-size element leave just the
        // frame and four grid lines.
        if (_levels.Length < 2 || w <= 0 || h <= 0) return;
        // Maps -120 dB to the bottom and 0 dB to the top, with a 4-pixel margin, and clamps
        // anything outside that range. At h = 108, -60 dB gives 108 - 0.5 * 100 - 4 = 54, the
        // middle.
        double ToY(double db) => h - Math.Clamp((db + 120) / 120, 0, 1) * (h - 8) - 4;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(0, ToY(_levels[0])), false, false);
            // Points are spaced evenly, so the first sits at x = 0 and the last at x = w. With 5
            // levels and w = 400 they fall every 100 pixels.
            for (var i = 1; i < _levels.Length; i++) ctx.LineTo(new Point(w * i / (_levels.Length - 1.0), ToY(_levels[i])), true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(52, 240, 255)), 2), geometry);
    }
}

internal sealed class HeatmapCanvas : System.Windows.FrameworkElement
{
    private IEnumerable<RtlScannerInsights.ActivityRow> _activity = Array.Empty<RtlScannerInsights.ActivityRow>();
    /// <summary>
    /// The sequence is enumerated again on every render, not once here.
    /// </summary>
    public void SetActivity(IEnumerable<RtlScannerInsights.ActivityRow> activity) { _activity = activity; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(9, 10, 27)), new Pen(new SolidColorBrush(Color.FromRgb(255, 65, 214)), 1), new System.Windows.Rect(0, 0, w, h), 12, 12);
        // Below 100 pixels in either direction, only the frame is drawn.
        if (w < 100 || h < 100) return;
        const double left = 66, top = 34, right = 12, bottom = 12;
        // Hour columns are never narrower than 4 pixels, and day rows are at least 18 pixels high.
        var cw = Math.Max(4, (w - left - right) / 24.0);
        var rh = Math.Max(18, (h - top - bottom) / 7.0);
        var counts = new int[7, 24];
        // DayOfWeek counts Sunday as 0. Adding 6 modulo 7 makes Monday 0 and Sunday 6, to match
        // the days labels: Sunday (0) becomes 6 and Monday (1) becomes 0.
        foreach (var row in _activity) { var day = ((int)row.StartedAt.DayOfWeek + 6) % 7; counts[day, row.StartedAt.Hour]++; }
        // At least 1, so an empty grid divides by 1, not 0. Every cell is scaled against the
        // busiest one.
        var max = Math.Max(1, counts.Cast<int>().Max());
        var days = new[] { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        var tf = new Typeface("Consolas");
        // Labels every second hour above its column.
        for (var c = 0; c < 24; c += 2)
        {
            var t = new FormattedText(c.ToString("00"), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 9, Brushes.LightBlue, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(t, new Point(left + c * cw + 2, 10));
        }
        for (var r = 0; r < 7; r++)
        {
            var t = new FormattedText(days[r], System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 10, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(t, new Point(12, top + r * rh + rh / 2 - 7));
            for (var c = 0; c < 24; c++)
            {
                var v = counts[r, c] / (double)max;
                // Empty cells keep a dark base colour. The busiest cell (v = 1) becomes RGB 255,
                // 90, 250, and a cell at half the maximum becomes 155, 57, 177 after the byte
                // casts truncate.
                var color = v <= 0 ? Color.FromRgb(17, 24, 47) : Color.FromRgb((byte)(55 + 200 * v), (byte)(25 + 65 * v), (byte)(105 + 145 * v));
                var rect = new System.Windows.Rect(left + c * cw + 1, top + r * rh + 1, cw - 2, rh - 2);
                // Only cells with a nonzero count get the pink outline.
                dc.DrawRoundedRectangle(new SolidColorBrush(color), v > 0 ? new Pen(new SolidColorBrush(Color.FromArgb(180, 255, 98, 224)), 1) : null, rect, 3, 3);
            }
        }
    }
}

/// <summary>
/// The taskbar: a topmost bar along the bottom of the work area with the clock, the ticker text
/// and the tool buttons, and a context menu.
/// </summary>
public partial class MainWindow : Window
{
    private readonly TaskbarSettings _settings;

    // The RTL-SDR memory scanner belongs to the bar, so its recorder and streaming outlast its
    // window; closing the window stops the scan.
    private readonly RtlSdrMemoryScanner _rtl = new();

    public MainWindow(TaskbarSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        // Top is derived from Height, so this follows InitializeComponent.
        PlaceOnWorkArea();
        ApplyRtlRecording();
        StartTaskbarParts();
        AttachRtlStreaming();
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.WorkArea)) PlaceOnWorkArea();
        };
    }

    private void PlaceOnWorkArea()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Left;
        Width = area.Width;
        // The bottom edge of the bar meets the bottom of the work area. With a work area ending at
        // 1040 and a Height of 40, Top is 1000.
        Top = area.Bottom - Height;
    }

    /// <summary>Saves the settings after a change made from the bar.</summary>
    private void SaveSettings() => SettingsManager.Save(_settings);

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        // The new instance waits in TaskbarRestartHandoff until this one has exited.
        using var current = System.Diagnostics.Process.GetCurrentProcess();
        // The new process is started before Shutdown, while this one still exists to be waited on.
        System.Diagnostics.Process.Start(TaskbarRestartHandoff.CreateStartInfo(current));
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Close leads to OnClosed, which stops the parts and releases the radio resources.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // The order is: parts first, then streaming, then the scanner and the other devices, then
        // the base close.
        StopTaskbarParts();
        // Off the UI thread: the controller's Dispose blocks on its own async stop.
        Task.Run(_rtlStreaming.Dispose).Wait();
        _rtl.Dispose();
        // The recorders may be null and are disposed only if present.
        _rtlRecorder?.Dispose();
        _sdrPlay.Dispose();
        _sdrPlayRecorder?.Dispose();
        base.OnClosed(e);
    }
}
