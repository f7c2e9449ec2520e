/*
 * Drives an RTL-SDR memory scanner that lives outside the window and survives it. The constructor
 * hands the feed's peak memory and noise reduction to the scanner and fills every control from the
 * scanner's options and the feed's settings. It then subscribes to five scanner events and starts
 * a 100 ms timer that redraws the scope. Four of those events reach the texts through the
 * dispatcher; spectrum frames go straight into the feed. Control handlers write back to the
 * scanner, the feed or the bar, but only once _ready is set. Memory changes go to both the scanner
 * and the grid's list and are then saved to rtl_channels.json.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LandaLia;

/// <summary>
/// The window of the bar's RTL-SDR scanner: the memory list, the scanning and receiver controls,
/// the status with the level's history, the live spectrum scope and the insights tabs. The scanner
/// belongs to the bar; closing the window stops it.
/// </summary>
public partial class RtlSdrScannerWindow : Window
{
    /// <summary>
    /// The one memories file, used by both loading and saving, under the user's local application
    /// data folder.
    /// </summary>
    private static readonly string ChannelsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LandaLia",
        "rtl_channels.json");

    private readonly RtlSdrMemoryScanner _rtl;
    private readonly RadioSpectrumFeed _feed;
    private readonly Action<bool> _setRecording;
    private readonly RtlScannerInsights _insights;
    /// <summary>
    /// The grid's copy of the scanner's memories. Add and Remove change both lists, and a committed
    /// cell edit sends this whole list back to the scanner.
    /// </summary>
    private readonly ObservableCollection<RtlSdrMemoryScanner.MemoryChannel> _channels = new();
    /// <summary>
    /// Sparkline points stored as level + 120, at most 120 of them.
    /// </summary>
    private readonly ObservableCollection<double> _levelHistory = new();
    /// <summary>
    /// Memory Id mapped to a UTC expiry. Every change sends the whole dictionary to the scanner, so
    /// all skips made in this window travel together. Expired entries are not removed here; only
    /// ClearSkips empties it.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _skips = new();
    /// <summary>
    /// Ten ticks a second while the window is open; it is started in the constructor and stopped in
    /// OnClosed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// MinValue makes the very first level event always add a point.
    /// </summary>
    private DateTime _lastHistoryPoint = DateTime.MinValue;
    // Off while the constructor sets the controls, so their change events do nothing yet.
    private bool _ready;

    /// <param name="feed">The scope's feed; it lives as long as the scanner and holds its peak memory and noise reduction.</param>
    /// <param name="setRecording">Switches MP3 recording of the scanner on or off and saves it.</param>
    /// <param name="bar">The bar, which streams the scanner to the internet.</param>
    internal RtlSdrScannerWindow(RtlSdrMemoryScanner scanner, RadioSpectrumFeed feed, bool recording, Action<bool> setRecording, MainWindow bar)
    {
        _rtl = scanner;
        _feed = feed;
        _setRecording = setRecording;
        _bar = bar;
        CustomWindowTheme.Apply(this);
        InitializeComponent();
        // Keeps the window 30 units inside the work area but no larger than 1200 × 1000. For
        // example, a 1366-wide work area gives a width of 1200, and a 1024-wide one gives 994.
        Width = Math.Min(1200, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(1000, SystemParameters.WorkArea.Height - 30);

        // Gives the scanner the feed's peak memory and noise reduction, so the toggles below,
        // which go through the feed, act on what the scanner uses.
        _rtl.PeakMemory = _feed.PeakMemory;
        _rtl.NoiseReduction = _feed.NoiseReduction;
        MemoryGrid.ItemsSource = _channels;
        // The modulation column offers every DemodulationMode value.
        ModulationColumn.ItemsSource = Enum.GetValues<RtlSdrMemoryScanner.DemodulationMode>();
        BankScanTimingColumns.AddTo(MemoryGrid);
        LevelSparkline.Values = _levelHistory;
        Scope.Feed = _feed;

        RecordBox.IsChecked = recording;
        // Runs while _ready is still false, so the slider and checkbox values set here do not call
        // back into the scanner or the bar.
        ShowReceiverSettings();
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
        StreamUserBox.Text = _bar.InternetScannerUserName;
        ShowStreaming();

        _insights = new RtlScannerInsights(() => _rtl);
        // Insight tabs go after the tabs from XAML. FindResource throws if ScannerTabStyle is
        // missing.
        foreach (var tab in _insights.CreateTabs((Style)FindResource("ScannerTabStyle")))
            Tabs.Items.Add(tab);
        GuardBox.IsChecked = _insights.InterferenceGuardEnabled;
        PlayerBox.IsChecked = _insights.EnhancedRecordingPlayerEnabled;

        // Each subscription is undone in OnClosed. The scanner outlives the window, and without
        // that it would keep the window referenced and keep posting updates to it.
        _rtl.StatusChanged += Rtl_StatusChanged;
        _rtl.ErrorOccurred += Rtl_ErrorOccurred;
        _rtl.ChannelChanged += Rtl_ChannelChanged;
        _rtl.SignalLevelChanged += Rtl_SignalLevelChanged;
        _rtl.SpectrumAvailable += Rtl_SpectrumAvailable;
        _timer.Tick += (_, _) =>
        {
            Scope.Refresh();
            // The insights' smart squelch moves the threshold too.
            if (!SquelchSlider.IsMouseCaptureWithin) SquelchSlider.Value = _rtl.Options.GlobalSquelchDb;
        };
        _timer.Start();
        // Stays true while this window is open; OnClosed sets it back to false.
        _feed.DisplayActive = true;
        // The scanner may already be running when the window opens, so the status and channel
        // start from its current state.
        StatusText.Text = $"{_rtl.State}.";
        if (_rtl.CurrentChannel is { } current) ChannelText.Text = $"{current}  {current.Modulation}";
        // Memories load only after the window is shown. LoadChannelsAsync catches its own load
        // errors, which matters because this lambda is async void.
        Loaded += async (_, _) => await LoadChannelsAsync();
        // Set last, once every control holds its starting value.
        _ready = true;
    }

    /// <summary>Loads the saved memories the first time the scanner has none.</summary>
    private async Task LoadChannelsAsync()
    {
        try
        {
            // Reads the file only when the scanner holds no memories, so reopening the window
            // keeps the memories the scanner already has.
            if (_rtl.Channels.Count == 0 && File.Exists(ChannelsFile))
                await _rtl.LoadChannelsAsync(ChannelsFile);
        }
        catch (Exception ex)
        {
            // A failed load is only reported; the grid is still filled below from whatever the
            // scanner holds.
            StatusText.Text = "Memories not loaded: " + ex.Message;
        }

        // The grid is built from the scanner's list, not from the file, so the two start equal.
        foreach (var channel in _rtl.Channels)
            _channels.Add(channel);
    }

    private async Task SaveChannelsAsync()
    {
        try
        {
            // Saves the scanner's list, not _channels. Add and Remove update the scanner first so
            // that the saved list includes the change.
            await _rtl.SaveChannelsAsync(ChannelsFile);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Memories not saved: " + ex.Message;
        }
    }

    // Scanner events come from its scan thread, so they are handed to the UI thread.
    private void Rtl_StatusChanged(object? sender, RtlSdrMemoryScanner.ScannerStatusEventArgs e) =>
        Dispatcher.BeginInvoke(() => StatusText.Text = $"{e.State}: {e.Message}");

    /// <summary>
    /// Shows both the scanner's message and its exception's message.
    /// </summary>
    private void Rtl_ErrorOccurred(object? sender, RtlSdrMemoryScanner.ScannerErrorEventArgs e) =>
        Dispatcher.BeginInvoke(() => StatusText.Text = $"ERROR: {e.Message} {e.Exception.Message}");

    private void Rtl_ChannelChanged(object? sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e) =>
        Dispatcher.BeginInvoke(() => ChannelText.Text = $"{e.Channel}  {e.Channel.Modulation}");

    private void Rtl_SignalLevelChanged(object? sender, RtlSdrMemoryScanner.SignalLevelEventArgs e) =>
        Dispatcher.BeginInvoke(() =>
        {
            // The level is padded to six characters with one decimal, for example " -87.3 dBFS
            // noise -101.2  closed".
            LevelText.Text = $"{e.LevelDb,6:F1} dBFS  noise {e.NoiseFloorDb:F1}  {(e.SquelchOpen ? "OPEN" : "closed")}";
            // The history keeps a point every quarter second for the last 30 seconds; the
            // sparkline draws from zero up, so -120..0 dB becomes 0..120.
            if (DateTime.UtcNow - _lastHistoryPoint < TimeSpan.FromMilliseconds(250)) return;
            // The time is taken only when a point is added, so points are at least 250 ms apart
            // however fast the events come.
            _lastHistoryPoint = DateTime.UtcNow;
            // For example, -87.3 dBFS is stored as 32.7. Levels below -120 would give negative
            // values.
            _levelHistory.Add(e.LevelDb + 120);
            if (_levelHistory.Count > 120) _levelHistory.RemoveAt(0);
        });

    // The feed copies the frame and is read by the scope's timer, so this stays on the scan thread.
    private void Rtl_SpectrumAvailable(object? sender, RtlSdrMemoryScanner.SpectrumEventArgs e) =>
        _feed.Publish(e.LevelsDb, e.StartOffsetHz, e.BinWidthHz, e.CenterFrequencyHz);

    /// <summary>
    /// Catching here keeps a failed start from escaping this async void handler; the reason is
    /// shown in the status.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _rtl.StartAsync();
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
            await _rtl.StopAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Not stopped cleanly: " + ex.Message;
        }
    }

    private void Hold_Click(object sender, RoutedEventArgs e) => _rtl.Hold();

    private void Resume_Click(object sender, RoutedEventArgs e) => _rtl.Resume();

    // While held, the memory steps and the hold stays; otherwise scanning goes on from there.
    private void Previous_Click(object sender, RoutedEventArgs e)
    {
        if (!_rtl.PreviousMemoryWhilePaused()) _rtl.Previous();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (!_rtl.NextMemoryWhilePaused()) _rtl.Next();
    }

    private void SkipCurrent_Click(object sender, RoutedEventArgs e)
    {
        // Every skip lasts ten minutes from now in UTC; the status shows it in local time.
        var until = DateTime.UtcNow.AddMinutes(10);
        // The scanner skips its current memory itself and returns it, or null if there is none.
        // Recording it here keeps it in place when SkipSelected later sends the whole dictionary.
        if (_rtl.TemporarilySkipCurrentChannelUntil(until) is { } skipped) _skips[skipped.Id] = until;
    }

    private void SkipSelected_Click(object sender, RoutedEventArgs e)
    {
        var until = DateTime.UtcNow.AddMinutes(10);
        // Selecting an already skipped memory again only renews its expiry, because entries are
        // keyed by Id.
        foreach (RtlSdrMemoryScanner.MemoryChannel channel in MemoryGrid.SelectedItems) _skips[channel.Id] = until;
        _rtl.SetTemporaryChannelSkips(_skips);
        // Counts the selection even when it is empty, which gives "0 memories skipped".
        StatusText.Text = $"{MemoryGrid.SelectedItems.Count} memories skipped until {until.ToLocalTime():HH:mm}.";
    }

    private void ClearSkips_Click(object sender, RoutedEventArgs e)
    {
        _skips.Clear();
        // Sends the now empty dictionary, which also drops the skip set by SkipCurrent.
        _rtl.SetTemporaryChannelSkips(_skips);
        StatusText.Text = "Temporary skips cleared.";
    }

    private void Record_Click(object sender, RoutedEventArgs e) => _setRecording(RecordBox.IsChecked == true);

    private void Squelch_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // After the scanner takes the value, the bar is told so that the streaming page can pick
        // up the new squelch.
        _rtl.SetGlobalSquelch(SquelchSlider.Value);
        SquelchText.Text = $"{SquelchSlider.Value:F1} dB";
        _bar.UpdateRtlStreamingReceiverSettings();
    }

    private void Guard_Click(object sender, RoutedEventArgs e) => _insights.SetInterferenceGuardEnabled(GuardBox.IsChecked == true);

    private void Player_Click(object sender, RoutedEventArgs e) => _insights.SetEnhancedRecordingPlayerEnabled(PlayerBox.IsChecked == true);

    private void Tuner_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // The slider is in dB and the scanner takes tenths. For example, 28.96 becomes 289.6,
        // which rounds to 290 and shows "29.0 dB".
        var gain = (int)Math.Round(GainSlider.Value * 10);
        GainText.Text = $"{gain / 10.0:F1} dB";
        try
        {
            // AGC and gain are always sent together. A failure is shown, but the bar is still told
            // afterwards.
            _rtl.ApplyTunerSettingsLive(AgcBox.IsChecked == true, gain);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Tuner: " + ex.Message;
        }

        _bar.UpdateRtlStreamingReceiverSettings();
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

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        // A memory needs a frequency; a new one starts on the selected memory's, or on 145.5 MHz.
        var channel = new RtlSdrMemoryScanner.MemoryChannel
        {
            FrequencyHz = (MemoryGrid.SelectedItem as RtlSdrMemoryScanner.MemoryChannel)?.FrequencyHz ?? 145_500_000
        };
        // The scanner first, then the grid, then the save. If the save fails, the memory stays in
        // both lists.
        _rtl.AddChannel(channel);
        _channels.Add(channel);
        MemoryGrid.SelectedItem = channel;
        await SaveChannelsAsync();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Without a selection nothing is removed.
        if (MemoryGrid.SelectedItem is not RtlSdrMemoryScanner.MemoryChannel channel) return;
        _rtl.RemoveChannel(channel.Id);
        _channels.Remove(channel);
        await SaveChannelsAsync();
    }

    private void MemoryGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits change nothing.
        if (e.EditAction != DataGridEditAction.Commit) return;
        // The edit reaches the memory after this event, so the list goes to the scanner afterwards.
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // If the scanner rejects the list, nothing is saved.
                _rtl.SetChannels(_channels);
            }
            catch (Exception ex)
            {
                StatusText.Text = "Memories not applied: " + ex.Message;
                return;
            }

            await SaveChannelsAsync();
        }, DispatcherPriority.Background);
    }

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        _feed.DisplayActive = false;
        _rtl.StatusChanged -= Rtl_StatusChanged;
        _rtl.ErrorOccurred -= Rtl_ErrorOccurred;
        _rtl.ChannelChanged -= Rtl_ChannelChanged;
        _rtl.SignalLevelChanged -= Rtl_SignalLevelChanged;
        _rtl.SpectrumAvailable -= Rtl_SpectrumAvailable;
        _insights.Dispose();
        // Not awaited: the window closes without waiting for the stop, and no error from it is
        // shown.
        _ = _rtl.StopAsync();
        base.OnClosed(e);
    }
}
