/*
 * Drives an SDRplay memory scanner that lives outside the window and keeps its memories while the
 * program runs; no file is read or written here. The constructor gives the scanner's engine the
 * feed's peak memory and noise reduction, copies the scanner's memories into the grid and fills
 * every control from the options and the feed. It then subscribes to five scanner events and
 * starts a 100 ms timer that redraws the scope. Handlers return early until _ready is set. Memory
 * changes are made on the grid's list, which ApplyChannels then hands whole to the scanner.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LandaLia;

/// <summary>
/// The window of the bar's SDRplay scanner: the memory list, the scanning and receiver controls,
/// the status with the level's history, the live spectrum scope and the insights tabs. The scanner
/// belongs to the bar and keeps its memories while the program runs; closing the window stops it.
/// </summary>
public partial class SdrPlayScannerWindow : Window
{
    private readonly SdrPlayFeatureScanner _sdr;
    private readonly RadioSpectrumFeed _feed;
    /// <summary>
    /// The index from the constructor, kept for StartAsync.
    /// </summary>
    private readonly uint _deviceIndex;
    private readonly Action<bool> _setRecording;
    private readonly SdrPlayScannerInsights _insights;
    /// <summary>
    /// The list that memory edits work on. Add and Remove change only this list and then send the
    /// whole of it to the scanner through ApplyChannels.
    /// </summary>
    private readonly ObservableCollection<SdrPlayFeatureScanner.MemoryChannel> _channels = new();
    /// <summary>
    /// Sparkline points stored as level + 120, at most 120 of them.
    /// </summary>
    private readonly ObservableCollection<double> _levelHistory = new();
    /// <summary>
    /// Memory Id mapped to a UTC expiry. Every change sends the whole dictionary to the scanner;
    /// only ClearSkips empties it.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _skips = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// MinValue makes the very first level event always add a point.
    /// </summary>
    private DateTime _lastHistoryPoint = DateTime.MinValue;
    // Off while the constructor sets the controls, so their change events do nothing yet.
    private bool _ready;

    /// <param name="feed">The scope's feed; it lives as long as the scanner and holds its peak memory and noise reduction.</param>
    /// <param name="deviceIndex">The SDRplay device the detector picked.</param>
    /// <param name="setRecording">Switches MP3 recording of the scanner on or off.</param>
    internal SdrPlayScannerWindow(SdrPlayFeatureScanner scanner, RadioSpectrumFeed feed, int deviceIndex, bool recording, Action<bool> setRecording)
    {
        _sdr = scanner;
        _feed = feed;
        _deviceIndex = (uint)deviceIndex;
        _setRecording = setRecording;
        CustomWindowTheme.Apply(this);
        InitializeComponent();
        // Keeps the window 30 units inside the work area but no larger than 1200 × 1000.
        Width = Math.Min(1200, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(1000, SystemParameters.WorkArea.Height - 30);

        // The engine gets the feed's peak memory and noise reduction, so the toggles below, which
        // go through the feed, act on what it uses.
        _sdr.Engine.PeakMemory = _feed.PeakMemory;
        _sdr.Engine.NoiseReduction = _feed.NoiseReduction;
        // Filled before the grid is bound, from the memories the scanner already holds.
        foreach (var channel in _sdr.Channels)
            _channels.Add(channel);
        MemoryGrid.ItemsSource = _channels;
        ModulationColumn.ItemsSource = Enum.GetValues<SdrPlayFeatureScanner.DemodulationMode>();
        BankScanTimingColumns.AddTo(MemoryGrid);
        LevelSparkline.Values = _levelHistory;
        Scope.Feed = _feed;

        RecordBox.IsChecked = recording;
        // These values are set while _ready is false, so the change handlers do nothing yet.
        SquelchSlider.Value = _sdr.Options.GlobalSquelchDb;
        SquelchText.Text = $"{_sdr.Options.GlobalSquelchDb:F1} dB";
        // A null gain shows on the slider and in the text as 0.0 dB.
        GainSlider.Value = (_sdr.Options.TunerGainTenthsDb ?? 0) / 10.0;
        GainText.Text = $"{GainSlider.Value:F1} dB";
        AgcBox.IsChecked = _sdr.Options.EnableSdrPlayAgc;
        PeakMemoryBox.IsChecked = _feed.PeakMemory.Enabled;
        var noise = _feed.NoiseReduction.Settings;
        NoiseBox.IsChecked = noise.Enabled;
        StrengthSlider.Value = noise.Strength;
        ImpulsesSlider.Value = noise.Impulses;
        VoiceBandSlider.Value = noise.VoiceBandHz;
        NotchSlider.Value = noise.NotchHz;
        var effects = _feed.Effects;
        ScopeStyleBox.ItemsSource = RadioScopeStyles.All.Select(style => style.Name).ToList();
        ScopeStyleBox.SelectedIndex = _feed.VisualStyleIndex;
        GlowBox.IsChecked = effects.Glow;
        GradientBox.IsChecked = effects.Gradient;
        PeakBox.IsChecked = effects.Peak;
        ContrastSlider.Value = effects.Contrast;
        LineWidthSlider.Value = effects.LineWidth;
        FontScaleSlider.Value = _feed.ScopeFontScale;

        _insights = new SdrPlayScannerInsights(() => _sdr);
        // Insight tabs go after the tabs from XAML. FindResource throws if ScannerTabStyle is
        // missing.
        foreach (var tab in _insights.CreateTabs((Style)FindResource("ScannerTabStyle")))
            Tabs.Items.Add(tab);
        GuardBox.IsChecked = _insights.InterferenceGuardEnabled;
        PlayerBox.IsChecked = _insights.EnhancedRecordingPlayerEnabled;

        // Each subscription is undone in OnClosed; the scanner outlives the window and would
        // otherwise keep it referenced.
        _sdr.StatusChanged += Sdr_StatusChanged;
        _sdr.ErrorOccurred += Sdr_ErrorOccurred;
        _sdr.ChannelChanged += Sdr_ChannelChanged;
        _sdr.SignalLevelChanged += Sdr_SignalLevelChanged;
        _sdr.SpectrumAvailable += Sdr_SpectrumAvailable;
        _timer.Tick += (_, _) =>
        {
            Scope.Refresh();
            // The insights' smart squelch moves the threshold too.
            if (!SquelchSlider.IsMouseCaptureWithin) SquelchSlider.Value = _sdr.Options.GlobalSquelchDb;
        };
        _timer.Start();
        _feed.DisplayActive = true;
        // The scanner may already be running, so the status and channel start from its current
        // state.
        StatusText.Text = $"{_sdr.State}.";
        if (_sdr.CurrentChannel is { } current) ChannelText.Text = $"{current}  {current.Modulation}";
        // Set last, once every control holds its starting value.
        _ready = true;
    }

    /// <summary>Hands the edited memory list to the scanner.</summary>
    private void ApplyChannels()
    {
        try
        {
            // If the scanner rejects the list, the grid still shows the change, and the reason
            // goes to the status.
            _sdr.SetChannels(_channels);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Memories not applied: " + ex.Message;
        }
    }

    // Scanner events come from its scan thread, so they are handed to the UI thread.
    private void Sdr_StatusChanged(object? sender, SdrPlayFeatureScanner.ScannerStatusEventArgs e) =>
        Dispatcher.BeginInvoke(() => StatusText.Text = $"{e.State}: {e.Message}");

    /// <summary>
    /// Shows only the event's message.
    /// </summary>
    private void Sdr_ErrorOccurred(object? sender, SdrPlayFeatureScanner.ScannerErrorEventArgs e) =>
        Dispatcher.BeginInvoke(() => StatusText.Text = $"ERROR: {e.Message}");

    private void Sdr_ChannelChanged(object? sender, SdrPlayFeatureScanner.MemoryChannelEventArgs e) =>
        Dispatcher.BeginInvoke(() => ChannelText.Text = $"{e.Channel}  {e.Channel.Modulation}");

    private void Sdr_SignalLevelChanged(object? sender, SdrPlayFeatureScanner.SignalLevelEventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            // The level is padded to six characters with one decimal.
            LevelText.Text = $"{e.LevelDb,6:F1} dBFS  noise {e.NoiseFloorDb:F1}  {(e.SquelchOpen ? "OPEN" : "closed")}";
            // The history keeps a point every quarter second for the last 30 seconds; the
            // sparkline draws from zero up, so -120..0 dB becomes 0..120.
            if (DateTime.UtcNow - _lastHistoryPoint < TimeSpan.FromMilliseconds(250)) return;
            // The time is taken only when a point is added, so points are at least 250 ms apart.
            _lastHistoryPoint = DateTime.UtcNow;
            // For example, -95.0 dBFS is stored as 25.0.
            _levelHistory.Add(e.LevelDb + 120);
            if (_levelHistory.Count > 120) _levelHistory.RemoveAt(0);
        });

    // The feed copies the frame and is read by the scope's timer, so this stays on the scan thread.
    private void Sdr_SpectrumAvailable(object? sender, SdrPlayFeatureScanner.SpectrumEventArgs e) =>
        _feed.Publish(e.LevelsDb, e.StartOffsetHz, e.BinWidthHz, e.CenterFrequencyHz);

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the device chosen when the window was made.
            await _sdr.StartAsync(_deviceIndex);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Not started: " + ex.Message;
        }
    }

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _sdr.StopAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Not stopped cleanly: " + ex.Message;
        }
    }

    private void Hold_Click(object sender, RoutedEventArgs e) => _sdr.Hold();

    private void Resume_Click(object sender, RoutedEventArgs e) => _sdr.Resume();

    // While held, the memory steps and the hold stays; otherwise scanning goes on from there.
    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (!_sdr.PreviousMemoryWhilePaused()) _sdr.Previous();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (!_sdr.NextMemoryWhilePaused()) _sdr.Next();
    }

    private void SkipCurrent_Click(object sender, RoutedEventArgs e)
    {
        // Every skip lasts ten minutes from now in UTC.
        var until = DateTime.UtcNow.AddMinutes(10);
        // The scanner skips its current memory itself and returns it, or null. Recording it here
        // keeps it in place when SkipSelected later sends the whole dictionary.
        if (_sdr.TemporarilySkipCurrentChannelUntil(until) is { } skipped) _skips[skipped.Id] = until;
    }

    private void SkipSelected_Click(object sender, RoutedEventArgs e)
    {
        var until = DateTime.UtcNow.AddMinutes(10);
        // Selecting an already skipped memory again only renews its expiry.
        foreach (SdrPlayFeatureScanner.MemoryChannel channel in MemoryGrid.SelectedItems) _skips[channel.Id] = until;
        _sdr.SetTemporaryChannelSkips(_skips);
        StatusText.Text = $"{MemoryGrid.SelectedItems.Count} memories skipped until {until.ToLocalTime():HH:mm}.";
    }

    private void ClearSkips_Click(object sender, RoutedEventArgs e)
    {
        _skips.Clear();
        // Sends the empty dictionary, which also drops the skip set by SkipCurrent.
        _sdr.SetTemporaryChannelSkips(_skips);
        StatusText.Text = "Temporary skips cleared.";
    }

    private void Record_Click(object sender, RoutedEventArgs e) => _setRecording(RecordBox.IsChecked == true);

    private void Squelch_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        _sdr.SetGlobalSquelch(SquelchSlider.Value);
        SquelchText.Text = $"{SquelchSlider.Value:F1} dB";
    }

    private void Guard_Click(object sender, RoutedEventArgs e) => _insights.SetInterferenceGuardEnabled(GuardBox.IsChecked == true);

    private void Player_Click(object sender, RoutedEventArgs e) => _insights.SetEnhancedRecordingPlayerEnabled(PlayerBox.IsChecked == true);

    private void Tuner_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Dollars become tenths. For example, 40.04 dB gives 400.4, which rounds to 400 and shows
        // "40.0 dB".
        var gain = (int)Math.Round(GainSlider.Value * 10);
        GainText.Text = $"{gain / 10.0:F1} dB";
        _sdr.ApplyTunerSettingsLive(AgcBox.IsChecked == true, gain);
    }

    private void PeakMemory_Click(object sender, RoutedEventArgs e) => _feed.PeakMemory.Enabled = PeakMemoryBox.IsChecked == true;

    private void Noise_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The with expression copies the current settings and replaces only these five values.
        _feed.NoiseReduction.Update(_feed.NoiseReduction.Settings with
        {
            Enabled = NoiseBox.IsChecked == true,
            Strength = StrengthSlider.Value,
            Impulses = ImpulsesSlider.Value,
            VoiceBandHz = VoiceBandSlider.Value,
            NotchHz = NotchSlider.Value
        });
    }

    private void LearnNoise_Click(object sender, RoutedEventArgs e) => _feed.NoiseReduction.LearnNoise();

    private void Effects_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Rebuilt from every scope control whatever changed, so one handler serves all of them.
        var effects = new RadioScopeEffects(GlowBox.IsChecked == true, GradientBox.IsChecked == true, PeakBox.IsChecked == true,
            ContrastSlider.Value, LineWidthSlider.Value, ScopeStyleBox.SelectedIndex, FontScaleSlider.Value);
        _feed.Effects = effects;
        _feed.VisualStyleIndex = effects.Style;
        _feed.ScopeFontScale = effects.FontScale;
        // Redraws now instead of waiting for the next timer tick.
        Scope.InvalidateVisual();
        try
        {
            // The feed has already taken the new effects, so a failed save loses them only for
            // later runs.
            effects.Save();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Scope settings not saved: " + ex.Message;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A memory needs a frequency; a new one starts on the selected memory's, or on 145.5 MHz.
        var channel = new SdrPlayFeatureScanner.MemoryChannel
        {
            FrequencyHz = (MemoryGrid.SelectedItem as SdrPlayFeatureScanner.MemoryChannel)?.FrequencyHz ?? 145_500_000
        };
        // Changes only the grid's list; ApplyChannels then sends the whole list to the scanner.
        _channels.Add(channel);
        MemoryGrid.SelectedItem = channel;
        ApplyChannels();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection nothing is removed.
        if (MemoryGrid.SelectedItem is not SdrPlayFeatureScanner.MemoryChannel channel) return;
        _channels.Remove(channel);
        ApplyChannels();
    }

    private void MemoryGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are not sent to the scanner.
        if (e.EditAction != DataGridEditAction.Commit) return;
        // The edit reaches the memory after this event, so the list goes to the scanner afterwards.
        Dispatcher.BeginInvoke(ApplyChannels, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        _feed.DisplayActive = false;
        _sdr.StatusChanged -= Sdr_StatusChanged;
        _sdr.ErrorOccurred -= Sdr_ErrorOccurred;
        _sdr.ChannelChanged -= Sdr_ChannelChanged;
        _sdr.SignalLevelChanged -= Sdr_SignalLevelChanged;
        _sdr.SpectrumAvailable -= Sdr_SpectrumAvailable;
        _insights.Dispose();
        // Not awaited: the window closes without waiting for the stop, and no error from it is
        // shown.
        _ = _sdr.StopAsync();
        base.OnClosed(e);
    }
}
