/*
 * Defines the pause and resume timer choices for a bank scan, decides when scanning should move on
 * after a signal, and adds two combo-box columns to a DataGrid for editing these values.
 * PauseChoices and ResumeChoices are both the columns' item lists and the ranges that
 * NormalizePause and NormalizeResume accept. BankScanTimer keeps the times a signal was first
 * received and later lost, so one instance must be reused across successive calls that pass the
 * current time.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WinControls = System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace LandaLia;

internal static class BankScanTiming
{
    public sealed record Choice(int Seconds, string Label);

    /// <summary>
    /// Pause choices are 2, 4 … 20 seconds in steps of two, plus HOLD stored as -1.
    /// </summary>
    public static readonly Choice[] PauseChoices =
        Enumerable.Range(1, 10).Select(i => new Choice(i * 2, $"{i * 2} s"))
            .Append(new Choice(-1, "HOLD")).ToArray();

    /// <summary>
    /// Resume choices are 0 to 5 seconds, plus HOLD stored as -1.
    /// </summary>
    public static readonly Choice[] ResumeChoices =
        Enumerable.Range(0, 6).Select(i => new Choice(i, $"{i} s"))
            .Append(new Choice(-1, "HOLD")).ToArray();

    /// <summary>
    /// Any value not in the pause list becomes -1 (HOLD); for example 3 or 22 gives -1, and -1
    /// stays -1 because it is below 2.
    /// </summary>
    public static int NormalizePause(int value) =>
        value < 2 || value > 20 || value % 2 != 0 ? -1 : value;

    /// <summary>
    /// Out-of-range resume values fall back to 5 rather than HOLD, so 9 or -3 gives 5, while -1 is
    /// kept as HOLD.
    /// </summary>
    public static int NormalizeResume(int value) =>
        value != -1 && (value < 0 || value > 5) ? 5 : value;
}

internal sealed class BankScanTimer
{
    private DateTime? _receivedAt;
    private DateTime? _lostAt;

    public bool ShouldAdvance(DateTime now, bool signalPresent, bool dwellElapsed,
        int pauseSeconds, int resumeSeconds)
    {
        // The first reception time is set once and kept; the loss time is recorded once after a
        // signal has been seen and is cleared whenever the signal returns.
        if (signalPresent) { _receivedAt ??= now; _lostAt = null; }
        else if (_receivedAt != null) _lostAt ??= now;
        // Until any signal has been seen, the caller's dwell flag alone decides.
        if (_receivedAt == null) return dwellElapsed;
        pauseSeconds = BankScanTiming.NormalizePause(pauseSeconds);
        resumeSeconds = BankScanTiming.NormalizeResume(resumeSeconds);
        // With pause 10, the scan advances 10 s after first reception even while the signal is
        // still present; HOLD (-1) skips this test.
        if (pauseSeconds >= 0 && now - _receivedAt.Value >= TimeSpan.FromSeconds(pauseSeconds)) return true;
        // With resume 3 and a loss at t=100, this returns true from t=103; when both timers are
        // HOLD it stays false.
        return resumeSeconds >= 0 && _lostAt != null && now - _lostAt.Value >= TimeSpan.FromSeconds(resumeSeconds);
    }
}

internal static class BankScanTimingColumns
{
    public static void AddTo(DataGrid grid)
    {
        grid.Columns.Add(Create("PAUSE TIMER", "ScanPauseSeconds", BankScanTiming.PauseChoices,
            "Maximum time on a received signal. HOLD: wait until the signal disappears."));
        grid.Columns.Add(Create("RESUME TIMER", "ScanResumeSeconds", BankScanTiming.ResumeChoices,
            "Wait after signal loss. HOLD: stay until Pause Timer expires; both HOLD: use NEXT to resume."));
    }

    private static DataGridComboBoxColumn Create(string header, string property,
        BankScanTiming.Choice[] choices, string tip)
    {
        // This style is used for the drop-down while a cell is being edited.
        Style editing = new(typeof(WinControls.ComboBox));
        editing.Setters.Add(new Setter(WinControls.Control.ForegroundProperty, Brushes.Black));
        editing.Setters.Add(new Setter(WinControls.Control.BackgroundProperty, Brushes.WhiteSmoke));
        editing.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, tip));
        editing.Setters.Add(new Setter(WinControls.Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
        editing.Setters.Add(new Setter(WinControls.Control.FontSizeProperty, 11.0));
        editing.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        editing.Setters.Add(new Setter(FrameworkElement.HeightProperty, 22.0));
        editing.Setters.Add(new Setter(WinControls.Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));

        // The display style inherits the editing setters and swaps the template for a bordered
        // TextBlock showing the selected choice's Label. Turning off hit testing and focus keeps
        // this display read-only outside edit mode.
        Style display = new(typeof(WinControls.ComboBox), editing);
        var shell = new FrameworkElementFactory(typeof(WinControls.Border));
        shell.SetValue(WinControls.Border.BackgroundProperty, Brushes.WhiteSmoke);
        shell.SetValue(WinControls.Border.PaddingProperty, new Thickness(5, 0, 5, 0));
        var text = new FrameworkElementFactory(typeof(WinControls.TextBlock));
        text.SetValue(WinControls.TextBlock.ForegroundProperty, Brushes.Black);
        text.SetValue(WinControls.TextBlock.FontSizeProperty, 11.0);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetBinding(WinControls.TextBlock.TextProperty,
            new Binding("SelectedItem.Label") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        shell.AppendChild(text);
        display.Setters.Add(new Setter(WinControls.Control.TemplateProperty, new WinControls.ControlTemplate(typeof(WinControls.ComboBox)) { VisualTree = shell }));
        display.Setters.Add(new Setter(UIElement.IsHitTestVisibleProperty, false));
        display.Setters.Add(new Setter(UIElement.FocusableProperty, false));

        return new DataGridComboBoxColumn
        {
            Header = header,
            Width = 112,
            MinWidth = 112,
            ItemsSource = choices,
            DisplayMemberPath = "Label",
            SelectedValuePath = "Seconds",
            SelectedValueBinding = new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            ElementStyle = display,
            EditingElementStyle = editing
        };
    }
}
