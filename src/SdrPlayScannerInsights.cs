/*
 * Collects what a radio scanner reports (signal openings, signal levels and spectrum frames) and
 * shows it in six WPF tabs: a live activity log, per-channel statistics, a weekday-by-hour
 * heatmap, a spectrum plot, a list of MP3 recordings and a ranked channel map. A 750 ms dispatcher
 * timer asks the provider for the current scanner and rewires the event handlers when the instance
 * changes. The same tick pushes the latest spectrum and applies the smart squelch and the
 * interference guard. Scanner events open and close rows in one shared activity collection on the
 * UI thread. That collection feeds every derived view and is saved as JSON under the user's local
 * application data. Tabs other than the activity log are rebuilt only while their view is
 * processing, and three feature switches are saved to a separate settings file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LandaLia;

/// <summary>
/// Owns a DispatcherTimer and the scanner event subscriptions, so Dispose must be called to stop
/// the ticks and detach the handlers. The timer ticks on the dispatcher of the thread that
/// constructs this object.
/// </summary>
internal sealed class SdrPlayScannerInsights : IDisposable
{
    /// <summary>
    /// Shape of the settings JSON. A property missing from the file deserializes as false.
    /// </summary>
    private sealed class InsightsSettings
    {
        public bool SmartSquelchEnabled { get; set; }
        public bool EnhancedRecordingPlayerEnabled { get; set; }
        public bool InterferenceGuardEnabled { get; set; }
    }

    /// <summary>
    /// Per-user folder that holds both JSON files and the recordings; the save methods create it
    /// before writing.
    /// </summary>
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia");
    private static readonly string ActivityFile = Path.Combine(DataFolder, "sdrplay_activity.json");
    private static readonly string InsightsSettingsFile = Path.Combine(DataFolder, "sdrplay_insights_settings.json");
    /// <summary>
    /// Only searched and opened here. MP3 files are found in all subfolders, and each file's folder
    /// name is shown as its frequency.
    /// </summary>
    private static readonly string RecordingsFolder = Path.Combine(DataFolder, "SdrPlaySdrRecordings");

    private readonly Func<SdrPlayFeatureScanner> _scannerProvider;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Newest row first, capped at 1000 rows. It is the single source for the intelligence, map and
    /// heatmap views and for the activity file.
    /// </summary>
    private readonly ObservableCollection<ActivityRow> _activity = new();
    private readonly ObservableCollection<SignalMapRow> _signalMap = new();
    private readonly ObservableCollection<RecordingRow> _recordings = new();
    /// <summary>
    /// Openings still in progress, keyed by memory Id; each value is also present in _activity with
    /// no EndedAt yet.
    /// </summary>
    private readonly Dictionary<Guid, ActivityRow> _active = new();
    /// <summary>
    /// Keyed by the tab header text, so the literals passed to IsViewActive must match the headers
    /// used in CreateTabs.
    /// </summary>
    private readonly Dictionary<string, OptionalRadioView> _optionalViews = new();
    private readonly SdrPlaySpectrumCanvas _spectrum = new();
    private readonly ObservableCollection<ChannelIntelligenceRow> _intelligence = new();
    private readonly SdrPlayHeatmapCanvas _heatmap = new();
    /// <summary>
    /// Per frequency, detection times from the last two minutes. The interference guard treats 12
    /// or more entries as a repeating signal.
    /// </summary>
    private readonly Dictionary<uint, Queue<DateTime>> _recentDetections = new();
    // Filled on the scanner's thread and read on the UI thread, so it is used under its own lock.
    private readonly List<double> _activeSignalSamples = new();
    /// <summary>
    /// Highest level seen during the current opening. SignalDetected resets it to the last level.
    /// </summary>
    private double _activeSignalPeak;
    /// <summary>
    /// Exponential average of the noise floor while the squelch is closed. It starts at -100 dB
    /// until readings arrive.
    /// </summary>
    private double _measuredNoiseFloor = -100.0;
    /// <summary>
    /// Replaced as a whole by the scanner's thread and read by the timer, so a reader never sees a
    /// half-filled array. An empty array means there is nothing to draw.
    /// </summary>
    private volatile double[] _latestSpectrum = Array.Empty<double>();
    /// <summary>
    /// Non-null while a recordings scan runs. It serves both as the busy flag and as the handle
    /// used to cancel that scan.
    /// </summary>
    private CancellationTokenSource _recordingQuery;
    /// <summary>
    /// Written on the UI thread and read in SpectrumAvailable on the scanner's thread.
    /// </summary>
    private volatile bool _spectrumActive;
    private bool _disposed;
    private SdrPlayFeatureScanner _attachedScanner;
    private DataGrid _activityGrid, _recordingsGrid, _signalMapGrid;
    private TextBlock _spectrumCaption;
    private bool _smartSquelchEnabled;
    private bool _enhancedRecordingPlayerEnabled;
    private bool _interferenceGuardEnabled;
    /// <summary>
    /// Zero means that no opening is being tracked.
    /// </summary>
    private uint _activeSignalFrequency;
    private bool _activeSignalIsPriority;
    /// <summary>
    /// MinValue lets the first check in Timer_Tick pass at once.
    /// </summary>
    private DateTime _lastSmartSquelchUpdate = DateTime.MinValue;
    private DateTime _lastRecordingRefresh = DateTime.MinValue;
    /// <summary>
    /// Latest level from any level event. It seeds MaxSignalDb and the peak of a new opening.
    /// </summary>
    private double _lastLevel;
    public bool SmartSquelchEnabled => _smartSquelchEnabled;
    public bool EnhancedRecordingPlayerEnabled => _enhancedRecordingPlayerEnabled;
    public bool InterferenceGuardEnabled => _interferenceGuardEnabled;

    /// <summary>
    /// False after Dispose and before the tab exists, because views are registered only when
    /// CreateTabs is enumerated.
    /// </summary>
    private bool IsViewActive(string name) => !_disposed && _optionalViews.TryGetValue(name, out OptionalRadioView view) && view.IsProcessing;

    /// <summary>
    /// Activity is loaded before the rebuilds. The rebuilds return at once here because no view is
    /// registered yet, and they take effect when a tab starts processing.
    /// </summary>
    public SdrPlayScannerInsights(Func<SdrPlayFeatureScanner> scannerProvider)
    {
        _scannerProvider = scannerProvider; LoadActivity();
        LoadSettings();
        RebuildSignalMap();
        RebuildIntelligence();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _timer.Tick += Timer_Tick; _timer.Start();
    }

    /// <summary>
    /// Each setter writes the settings file at once. A checkbox that already exists is not updated.
    /// </summary>
    public void SetSmartSquelchEnabled(bool enabled)
    {
        _smartSquelchEnabled = enabled;
        SaveSettings();
    }

    public void SetEnhancedRecordingPlayerEnabled(bool enabled)
    {
        _enhancedRecordingPlayerEnabled = enabled;
        SaveSettings();
    }

    public void SetInterferenceGuardEnabled(bool enabled)
    {
        _interferenceGuardEnabled = enabled;
        SaveSettings();
    }

    /// <summary>
    /// This is an iterator, so the views are built only as the caller enumerates it. Enumerating it
    /// a second time creates new grids and replaces the stored grid fields and the view entries.
    /// </summary>
    public IEnumerable<TabItem> CreateTabs(Style style)
    {
        yield return NewTab("ACTIVITY", CreateActivityView(), style);
        yield return NewTab("CHANNEL INTELLIGENCE", CreateIntelligenceView(), style);
            yield return NewTab("SCAN HEATMAP", CreateHeatmapView(), style);
        yield return NewTab("SPECTRUM", CreateSpectrumView(), style);
        yield return NewTab("RECORDINGS", CreateRecordingsView(), style);
        yield return NewTab("SIGNAL MAP", CreateSignalMapView(), style);
    }

    private UIElement CreateIntelligenceView()
    {
        var grid = CreateGrid();
        grid.ItemsSource = _intelligence;
        AddTextColumn(grid, "Frequency", nameof(ChannelIntelligenceRow.FrequencyText), 120);
        AddTextColumn(grid, "Channel", nameof(ChannelIntelligenceRow.Channel), 180);
        AddTextColumn(grid, "Hits", nameof(ChannelIntelligenceRow.Hits), 60);
        AddTextColumn(grid, "Total time", nameof(ChannelIntelligenceRow.TotalTimeText), 90);
        AddTextColumn(grid, "Average", nameof(ChannelIntelligenceRow.AverageSignalText), 85);
        AddTextColumn(grid, "Maximum", nameof(ChannelIntelligenceRow.MaximumSignalText), 85);
        AddTextColumn(grid, "Typical hours", nameof(ChannelIntelligenceRow.TypicalHours), 110);
        AddTextColumn(grid, "Last heard", nameof(ChannelIntelligenceRow.LastHeardText), 145);
        // The checkbox takes its state from the setting when the view is built.
        var smart = new CheckBox
        {
            Content = "SMART SQUELCH — automatically follow the measured noise floor",
            IsChecked = _smartSquelchEnabled,
            Foreground = new SolidColorBrush(Color.FromRgb(107,247,255)),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0,4,0,0),
            ToolTip = "Adjusts the global squelch threshold to approximately 6 dB above the current noise floor. The setting is saved on disk."
        };
        // The handlers are attached after IsChecked is set in the initializer, so building the
        // view does not trigger a save.
        smart.Checked += delegate { SetSmartSquelchEnabled(true); };
        smart.Unchecked += delegate { SetSmartSquelchEnabled(false); };
        return WrapWithHeader("CHANNEL INTELLIGENCE", "Long-term statistics calculated from saved activity.", grid, smart);
    }

    private UIElement CreateHeatmapView()
    {
        // The heatmap gets the live collection itself, not a copy. Redraws are requested through
        // InvalidateVisual when rows change or the tab starts processing.
        _heatmap.SetActivity(_activity);

        var panel = new DockPanel{Margin=new Thickness(10)};
        var header=new StackPanel{Margin=new Thickness(0,0,78,10)};
        header.Children.Add(Caption("SCAN HEATMAP",17,FontWeights.Bold,Color.FromRgb(255,91,221)));
        header.Children.Add(Caption("Transmission activity by weekday and hour. Brighter cells mean more detections.",11));
        DockPanel.SetDock(header,Dock.Top); panel.Children.Add(header);
        _heatmap.MinHeight=150;
        _heatmap.MaxHeight=390;
        panel.Children.Add(_heatmap);
        return panel;
    }

/// <summary>
/// Every tab except ACTIVITY is wrapped in an OptionalRadioView. When such a tab stops processing,
/// the spectrum data is dropped and any recordings scan is cancelled. When it starts, its view is
/// rebuilt once from _activity, because updates are skipped while it is inactive.
/// </summary>
private TabItem NewTab(string header, UIElement content, Style style)
{
    if(content is FrameworkElement fe)
        fe.MinWidth=Math.Max(fe.MinWidth,760);
    if(header != "ACTIVITY")
    {
        var optional = new OptionalRadioView{Body=content};
        _optionalViews[header] = optional;
        optional.ProcessingChanged += active =>
        {
            if(header == "SPECTRUM")
            {
                // This flag gates both the copy made in SpectrumAvailable and the drawing in
                // Timer_Tick.
                _spectrumActive = active && !_disposed;
                if(!active) _latestSpectrum = Array.Empty<double>();
            }
            if(header == "RECORDINGS" && !active) _recordingQuery?.Cancel();
            if(!active || _disposed) return;
            if(header == "CHANNEL INTELLIGENCE") RebuildIntelligence();
            if(header == "SIGNAL MAP") RebuildSignalMap();
            if(header == "SCAN HEATMAP") _heatmap.InvalidateVisual();
            if(header == "RECORDINGS") RefreshRecordings();
        };
        content = optional;
    }
    var tab = new TabItem { Header = header, Style = style };
    // The height limit is the work-area height minus 430, but never below 260. For example, a
    // 1040-pixel work area gives 610. The spectrum and heatmap tabs turn off vertical scrolling,
    // so their plots are laid out within the visible height.
    var scroller = new ScrollViewer
    {
        MaxHeight=Math.Max(260,SystemParameters.WorkArea.Height-430),
        Content = content,
        VerticalScrollBarVisibility = header=="SPECTRUM"||header=="SCAN HEATMAP"?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        PanningMode = PanningMode.Both,
        CanContentScroll = false,
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
    tab.Content = scroller;
    return tab;
}

    private UIElement CreateActivityView()
    {
        // ActivityRow raises no change notifications, so an ended row's new duration and peak
        // appear only when the grid is refreshed. The grid is therefore refreshed each time it
        // becomes visible.
        _activityGrid = CreateGrid(); _activityGrid.IsVisibleChanged += (_, _) => { if(_activityGrid.IsVisible) _activityGrid.Items.Refresh(); }; _activityGrid.ItemsSource = _activity;
        AddTextColumn(_activityGrid, "Started", nameof(ActivityRow.StartedText), 145);
        AddTextColumn(_activityGrid, "Duration", nameof(ActivityRow.DurationText), 80);
        AddTextColumn(_activityGrid, "Channel", nameof(ActivityRow.Channel), 180);
        AddTextColumn(_activityGrid, "Frequency", nameof(ActivityRow.FrequencyText), 115);
        AddTextColumn(_activityGrid, "Max signal", nameof(ActivityRow.MaxSignalText), 90);
        return WrapWithHeader("LIVE TRANSMISSION HISTORY", "Signal openings are saved between sessions.", _activityGrid);
    }

    private UIElement CreateSpectrumView()
    {
        _spectrumCaption = Caption("Waiting for SDRplay spectrum data...", 12);
        var panel = new DockPanel{Margin=new Thickness(10)};
        _spectrumCaption.Margin=new Thickness(0,0,78,0);
        _spectrumCaption.TextTrimming=TextTrimming.CharacterEllipsis;
        DockPanel.SetDock(_spectrumCaption,Dock.Top);
        panel.Children.Add(_spectrumCaption);
        _spectrum.MinHeight=150;
        _spectrum.MaxHeight=390;
        _spectrum.Margin=new Thickness(0,10,0,0);
        panel.Children.Add(_spectrum);
        return panel;
    }

    private UIElement CreateRecordingsView()
    {
        _recordingsGrid = CreateGrid(); _recordingsGrid.ItemsSource = _recordings;
        AddTextColumn(_recordingsGrid, "Date", nameof(RecordingRow.DateText), 145);
        AddTextColumn(_recordingsGrid, "Frequency / folder", nameof(RecordingRow.Frequency), 150);
        AddTextColumn(_recordingsGrid, "Recording", nameof(RecordingRow.Name), 260);
        AddTextColumn(_recordingsGrid, "Size", nameof(RecordingRow.SizeText), 80);
        _recordingsGrid.MouseDoubleClick += (_, _) => OpenSelectedRecording();
        var play = NeonButton("PLAY SELECTED"); play.Click += (_,_)=>OpenSelectedRecording();
        // The folder is created first so that the shell always has a folder to open.
        var folder = NeonButton("OPEN FOLDER"); folder.Click += (_,_)=>{ Directory.CreateDirectory(RecordingsFolder); OpenPath(RecordingsFolder); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(play); buttons.Children.Add(folder);
        return WrapWithHeader("AUTOMATIC MP3 RECORDINGS", "Double-click a row to play it.", _recordingsGrid, buttons);
    }

    private UIElement CreateSignalMapView()
    {
        _signalMapGrid = CreateGrid();
        _signalMapGrid.ItemsSource = _signalMap;
        AddTextColumn(_signalMapGrid, "Frequency", nameof(SignalMapRow.FrequencyText), 125);
        AddTextColumn(_signalMapGrid, "Channel", nameof(SignalMapRow.Channel), 200);
        AddTextColumn(_signalMapGrid, "Hits", nameof(SignalMapRow.Hits), 70);
        AddTextColumn(_signalMapGrid, "Strongest", nameof(SignalMapRow.StrongestText), 95);
        AddTextColumn(_signalMapGrid, "Last heard", nameof(SignalMapRow.LastHeardText), 150);
        return WrapWithHeader("RF ACTIVITY MAP", "Channels are ranked by activity and received signal strength.", _signalMapGrid);
    }

    /// <summary>
    /// The header is docked at the top and the optional footer at the bottom. The body is added
    /// last, so the DockPanel gives it the remaining space.
    /// </summary>
    private static UIElement WrapWithHeader(string title, string subtitle, UIElement body, UIElement footer = null)
    {
        var panel = new DockPanel { Margin = new Thickness(10) };
        var header=new StackPanel{Margin=new Thickness(0,0,78,8)};
        header.Children.Add(Caption(title, 17, FontWeights.Bold, Color.FromRgb(93,235,255)));
        header.Children.Add(Caption(subtitle, 11));
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        if (footer != null)
        {
            var footerHost = new Border{Child=footer,Margin=new Thickness(0,8,0,0)};
            DockPanel.SetDock(footerHost, Dock.Bottom); panel.Children.Add(footerHost);
        }
        panel.Children.Add(body); return panel;
    }

    private static TextBlock Caption(string text, double size, FontWeight? weight = null, Color? color = null) =>
        new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal,
            Foreground = new SolidColorBrush(color ?? Color.FromRgb(190,211,239)) };

    private static Button NeonButton(string text) => new Button { Content = text, Height = 34,
        MinWidth = 125, Margin = new Thickness(0,0,8,0), Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromRgb(28,73,120)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(93,235,255)), Cursor = Cursors.Hand };

    private static DataGrid CreateGrid() => new DataGrid { IsReadOnly = true, AutoGenerateColumns = false,
        CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        Background = new SolidColorBrush(Color.FromRgb(10,23,43)), Foreground = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(48,151,205)),
        RowBackground = new SolidColorBrush(Color.FromRgb(13,31,56)),
        AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(19,39,70)) };

    private static void AddTextColumn(DataGrid grid, string header, string property, double width) =>
        grid.Columns.Add(new DataGridTextColumn { Header = header,
            Binding = new System.Windows.Data.Binding(property), Width = width });

    /// <summary>
    /// Runs on the UI thread every 750 ms. Handlers move to a new scanner instance before that
    /// scanner is read.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        var scanner = _scannerProvider();
        if (!ReferenceEquals(scanner, _attachedScanner)) Attach(scanner);
        if (scanner != null)
        {
            var spectrum = ReferenceEquals(scanner, _attachedScanner)
                ? _latestSpectrum
                : Array.Empty<double>();
            if (_spectrumActive) _spectrum.SetData(spectrum);
            if (_spectrumActive && _spectrumCaption != null)
            {
                uint center = scanner.ActualCenterFrequencyHz;
                // A center frequency of 0 is treated as no data yet. A nonzero value such as
                // 145500000 is shown as 145.500000 MHz.
                _spectrumCaption.Text = center == 0
                    ? "Waiting for SDRplay spectrum data..."
                    : $"CENTER {center / 1_000_000.0:F6} MHz     SIGNAL {scanner.CurrentSignalDb:F1} dBFS";
            }
            // At most once every two seconds, the global squelch is set 6 dB above the smoothed
            // noise floor, clamped to the range -115 to -8. For example, a floor of -104.3 gives
            // -98.3. If the scanner throws, the error is ignored and the next attempt comes two
            // seconds later.
            if (_smartSquelchEnabled && (DateTime.UtcNow - _lastSmartSquelchUpdate).TotalSeconds >= 2)
            {
                _lastSmartSquelchUpdate = DateTime.UtcNow;
                try { scanner.SetGlobalSquelch(Math.Clamp(_measuredNoiseFloor + 6.0, -115.0, -8.0)); }
                catch { }
            }
            if (_interferenceGuardEnabled) EvaluateInterference(scanner);
        }
        // Refreshes the recordings every four seconds at most while that tab is processing.
        // RefreshRecordings also skips the call while a scan is running.
        if (IsViewActive("RECORDINGS") && (DateTime.UtcNow - _lastRecordingRefresh).TotalSeconds >= 4)
            RefreshRecordings();
    }

    /// <summary>
    /// The old scanner is detached before the new one is attached, so handlers are never subscribed
    /// twice. Passing null only detaches, which is how Dispose uses it.
    /// </summary>
    private void Attach(SdrPlayFeatureScanner scanner)
    {
        if (_attachedScanner != null)
        {
            _attachedScanner.SignalDetected -= Scanner_SignalDetected;
            _attachedScanner.SignalLost -= Scanner_SignalLost;
            _attachedScanner.SignalLevelChanged -= Scanner_SignalLevelChanged;
            _attachedScanner.SpectrumAvailable -= Scanner_SpectrumAvailable;
        }
        _attachedScanner = scanner;
        if (scanner == null) return;
        scanner.SignalDetected += Scanner_SignalDetected;
        scanner.SignalLost += Scanner_SignalLost;
        scanner.SignalLevelChanged += Scanner_SignalLevelChanged;
        scanner.SpectrumAvailable += Scanner_SpectrumAvailable;
    }

    /// <summary>
    /// Runs on the scanner's thread. Samples are kept only while the squelch is open and an opening
    /// is tracked, and the 240 newest samples are kept by dropping the oldest.
    /// </summary>
    private void Scanner_SignalLevelChanged(object sender, SdrPlayFeatureScanner.SignalLevelEventArgs e)
    {
        _lastLevel = e.LevelDb;
        if (e.SquelchOpen && _activeSignalFrequency != 0)
            lock (_activeSignalSamples)
            {
                _activeSignalSamples.Add(e.LevelDb);
                if (_activeSignalSamples.Count > 240) _activeSignalSamples.RemoveAt(0);
                _activeSignalPeak = Math.Max(_activeSignalPeak, e.LevelDb);
            }
        // Smoothing uses a weight of 0.15 and accepts only readings from -120 to 0 taken while the
        // squelch is closed. For example, -100 followed by a reading of -110 gives -101.5.
        if (!e.SquelchOpen && e.NoiseFloorDb is >= -120 and <= 0)
            _measuredNoiseFloor = _measuredNoiseFloor * 0.85 + e.NoiseFloorDb * 0.15;
    }

    private void Scanner_SpectrumAvailable(object sender, SdrPlayFeatureScanner.SpectrumEventArgs e)
    {
        // The incoming levels are copied with ToArray, so a buffer the scanner reuses cannot
        // change what is drawn. Frames that arrive while the spectrum tab is inactive are
        // discarded.
        _latestSpectrum = _spectrumActive
            ? (e.LevelsDb?.ToArray() ?? Array.Empty<double>())
            : Array.Empty<double>();
    }

    /// <summary>
    /// Moved to the UI thread with BeginInvoke because every observable collection here is bound to
    /// a grid. The new opening becomes the tracked one, its samples reset, and its detection time
    /// is queued. Times older than two minutes are then dropped, and the row goes to the top of the
    /// log before the views and the file are updated.
    /// </summary>
    private void Scanner_SignalDetected(object sender, SdrPlayFeatureScanner.MemoryChannelEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            var row = new ActivityRow { StartedAt = DateTime.Now, Channel = e.Channel.Name, FrequencyHz = e.Channel.FrequencyHz, MaxSignalDb = _lastLevel };
            _activeSignalFrequency=e.Channel.FrequencyHz;
            _activeSignalIsPriority=e.Channel.Priority;
            lock(_activeSignalSamples) { _activeSignalSamples.Clear(); _activeSignalPeak = _lastLevel; }
            if(!_recentDetections.TryGetValue(e.Channel.FrequencyHz,out var recent)) _recentDetections[e.Channel.FrequencyHz]=recent=new Queue<DateTime>();
            recent.Enqueue(DateTime.UtcNow);
            while(recent.Count>0&&DateTime.UtcNow-recent.Peek()>TimeSpan.FromMinutes(2)) recent.Dequeue();
            _active[e.Channel.Id] = row;
            _activity.Insert(0, row);
            while (_activity.Count > 1000) _activity.RemoveAt(_activity.Count - 1);
            if (IsViewActive("SIGNAL MAP")) UpdateMap(row);
            RebuildIntelligence();
            if (IsViewActive("SCAN HEATMAP")) _heatmap.InvalidateVisual();
            SaveActivity();
        }));

    private void Scanner_SignalLost(object sender, SdrPlayFeatureScanner.MemoryChannelEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The row is found by the memory's Id: after a peak retune, SignalLost carries the
            // peak frequency of a copy that keeps the Id.
            if (_active.Remove(e.Channel.Id, out var row))
            {
                // The final peak is the highest of the starting level, the last level and the
                // sample peak. For example, -60, -55 and -42 give -42.
                row.EndedAt = DateTime.Now; row.MaxSignalDb = Math.Max(row.MaxSignalDb, Math.Max(_lastLevel, _activeSignalPeak));
                if(_activityGrid?.IsVisible==true) _activityGrid.Items.Refresh();
                SaveActivity();
                RebuildSignalMap();
                RebuildIntelligence();
                if(IsViewActive("SCAN HEATMAP")) _heatmap.InvalidateVisual();
            }
            // Tracking stops only if this opening is still the tracked one. The row's frequency is
            // compared when a row was found, otherwise the event's frequency.
            if(_activeSignalFrequency==(row?.FrequencyHz??e.Channel.FrequencyHz)){_activeSignalFrequency=0;lock(_activeSignalSamples) _activeSignalSamples.Clear();}
        }));


    /// <summary>
    /// Skips when nothing is tracked, when the channel has priority, or when the scanner has moved
    /// off the tracked frequency. The channel is skipped for ten minutes when the frequency was
    /// detected 12 times within two minutes, or when the signal is a steady carrier. A steady
    /// carrier is an opening longer than 20 seconds with at least 20 samples whose standard
    /// deviation is below 0.75 dB.
    /// </summary>
    private void EvaluateInterference(SdrPlayFeatureScanner scanner)
    {
        if(_activeSignalFrequency==0||_activeSignalIsPriority) return;
        var current=scanner.CurrentChannel;
        if(current==null||current.FrequencyHz!=_activeSignalFrequency) return;
        bool repeated=_recentDetections.TryGetValue(_activeSignalFrequency,out var recent)&&recent.Count>=12;
        bool steadyCarrier=false;
        lock(_activeSignalSamples)
            if(_active.TryGetValue(current.Id,out var row)
               &&DateTime.Now-row.StartedAt>=TimeSpan.FromSeconds(20)
               &&_activeSignalSamples.Count>=20)
            {
                double average=_activeSignalSamples.Average();
                // Population standard deviation. For example, samples alternating between -50.0
                // and -50.5 have a mean of -50.25 and a deviation of 0.25, so they count as a
                // steady carrier.
                double deviation=Math.Sqrt(_activeSignalSamples.Average(value=>Math.Pow(value-average,2)));
                steadyCarrier=deviation<0.75;
            }
        if(!steadyCarrier&&!repeated) return;
        try
        {
            // The counters are reset only after the skip call succeeds. If the call throws, the
            // same checks run again on the next tick.
            scanner.TemporarilySkipCurrentChannelUntil(DateTime.UtcNow.AddMinutes(10));
            recent?.Clear();
            _activeSignalFrequency=0;
            lock(_activeSignalSamples) _activeSignalSamples.Clear();
        }catch{}
    }

    /// <summary>
    /// Groups rows by frequency and channel name together, so one frequency saved under two names
    /// gives two rows. Total time adds up completed openings only, and a negative duration counts
    /// as zero. The average is the mean of each opening's peak.
    /// </summary>
    private void RebuildIntelligence()
    {
        if(!IsViewActive("CHANNEL INTELLIGENCE")) return;
        var rows=_activity
            .GroupBy(x=>new{x.FrequencyHz,x.Channel})
            .Select(group=>
            {
                var completed=group.Where(x=>x.EndedAt.HasValue).ToList();
                double seconds=completed.Sum(x=>Math.Max(0,(x.EndedAt.Value-x.StartedAt).TotalSeconds));
                // Takes the three start hours with the most openings and lists them in clock
                // order. For example, hours 9 (5 openings), 21 (4), 7 (3) and 13 (1) give "07:00,
                // 09:00, 21:00". Equal counts keep the order in which the groups first appear.
                string typical=string.Join(", ",group.GroupBy(x=>x.StartedAt.Hour).OrderByDescending(x=>x.Count()).Take(3).OrderBy(x=>x.Key).Select(x=>$"{x.Key:00}:00"));
                return new ChannelIntelligenceRow{FrequencyHz=group.Key.FrequencyHz,Channel=group.Key.Channel,Hits=group.Count(),TotalSeconds=seconds,AverageSignalDb=group.Average(x=>x.MaxSignalDb),MaximumSignalDb=group.Max(x=>x.MaxSignalDb),TypicalHours=typical,LastHeard=group.Max(x=>x.StartedAt)};
            })
            .OrderByDescending(x=>x.Hits)
            .ToList();
        _intelligence.Clear();
        foreach(var row in rows) _intelligence.Add(row);
    }
    /// <summary>
    /// A missing or unreadable file leaves every switch off.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if(!File.Exists(InsightsSettingsFile)) return;
            var loaded=JsonSerializer.Deserialize<InsightsSettings>(File.ReadAllText(InsightsSettingsFile));
            _smartSquelchEnabled=loaded?.SmartSquelchEnabled??false;
            _enhancedRecordingPlayerEnabled=loaded?.EnhancedRecordingPlayerEnabled??false;
            _interferenceGuardEnabled=loaded?.InterferenceGuardEnabled??false;
        }
        catch{}
    }

    /// <summary>
    /// Write errors are ignored, so a failed save leaves the previous file in place.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(InsightsSettingsFile,JsonSerializer.Serialize(new InsightsSettings
            {
                SmartSquelchEnabled=_smartSquelchEnabled,
                EnhancedRecordingPlayerEnabled=_enhancedRecordingPlayerEnabled,
                InterferenceGuardEnabled=_interferenceGuardEnabled
            },new JsonSerializerOptions{WriteIndented=true}));
        }
        catch{}
    }

    /// <summary>
    /// Incremental update for a new opening. It matches rows by frequency alone, while
    /// RebuildSignalMap groups by frequency and channel name. Hits equal to 1 means the row was
    /// just created, so its strongest level is taken directly from the opening.
    /// </summary>
    private void UpdateMap(ActivityRow row)
    {
        var existing = _signalMap.FirstOrDefault(x => x.FrequencyHz == row.FrequencyHz);
        if (existing == null) { existing = new SignalMapRow { FrequencyHz = row.FrequencyHz, Channel = row.Channel }; _signalMap.Add(existing); }
        existing.Hits++; existing.StrongestDb = existing.Hits == 1 ? row.MaxSignalDb : Math.Max(existing.StrongestDb, row.MaxSignalDb);
        existing.LastHeard = row.StartedAt;
        SortSignalMap();
    }

    private void RebuildSignalMap()
    {
        if (!IsViewActive("SIGNAL MAP")) { return; }
        _signalMap.Clear();
        foreach (var group in _activity.GroupBy(x => new { x.FrequencyHz, x.Channel }))
            _signalMap.Add(new SignalMapRow { FrequencyHz = group.Key.FrequencyHz, Channel = group.Key.Channel,
                Hits = group.Count(), StrongestDb = group.Max(x => x.MaxSignalDb), LastHeard = group.Max(x => x.StartedAt) });
        SortSignalMap();
    }

    /// <summary>
    /// ObservableCollection cannot sort in place, so the sorted list is copied back. Ties on hits
    /// go to the row heard most recently.
    /// </summary>
    private void SortSignalMap()
    {
        var rows = _signalMap.OrderByDescending(x => x.Hits).ThenByDescending(x => x.LastHeard).ToList();
        _signalMap.Clear(); foreach (var row in rows) _signalMap.Add(row);
    }

    /// <summary>
    /// Runs as async void on the UI thread, and at most one scan runs at a time. The folder walk
    /// happens on the thread pool and keeps the 500 most recently written files. Results are
    /// discarded if the scan was cancelled or the tab has stopped processing.
    /// </summary>
    private async void RefreshRecordings()
    {
        if (!IsViewActive("RECORDINGS") || _recordingQuery != null) return;
        _lastRecordingRefresh = DateTime.UtcNow;
        using var query = new CancellationTokenSource();
        _recordingQuery = query;
        try
        {
            try
            {
                List<FileInfo> files = await Task.Run(() =>
                    !Directory.Exists(RecordingsFolder)
                        ? new List<FileInfo>()
                        : Directory.EnumerateFiles(RecordingsFolder, "*.mp3", SearchOption.AllDirectories)
                            .Select(path => { query.Token.ThrowIfCancellationRequested(); return new FileInfo(path); })
                            .OrderByDescending(x => x.LastWriteTime)
                            .Take(500)
                            .ToList(),
                    query.Token);

                if (query.IsCancellationRequested || !IsViewActive("RECORDINGS")) return;
                // The selection is remembered by path because every row object is replaced.
                string selectedPath = (_recordingsGrid?.SelectedItem as RecordingRow)?.Path;
                _recordings.Clear();
                foreach (FileInfo file in files)
                    _recordings.Add(new RecordingRow
                    {
                        Path = file.FullName,
                        Name = file.Name,
                        Frequency = file.Directory?.Name ?? "",
                        Date = file.LastWriteTime,
                        SizeBytes = file.Length
                    });

                if (_recordingsGrid != null)
                    _recordingsGrid.SelectedItem = _recordings.FirstOrDefault(row => row.Path == selectedPath);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }
        }
        finally
        {
            // The field is cleared here, before the using declaration disposes the source. After
            // that, Dispose and tab switches can no longer reach the disposed source.
            _recordingQuery = null;
        }
    }

    /// <summary>
    /// With the enhanced player on, the file opens in a player window owned by the active window,
    /// if one exists. Otherwise the shell opens it with the default application.
    /// </summary>
    private void OpenSelectedRecording() { if (_recordingsGrid?.SelectedItem is RecordingRow row) { if(_enhancedRecordingPlayerEnabled){var player=new RecordingPlayerWindow(row.Path); var owner=Application.Current?.Windows.OfType<Window>().FirstOrDefault(window=>window.IsActive); if(owner!=null) player.Owner=owner; player.Show(); return;} OpenPath(row.Path); } }
    /// <summary>
    /// Creates the folder, or the file's parent folder, before asking the shell to open the path.
    /// Any failure is ignored.
    /// </summary>
    private static void OpenPath(string path) { try { Directory.CreateDirectory(Directory.Exists(path) ? path : Path.GetDirectoryName(path)); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }

    /// <summary>
    /// Keeps the 1000 newest rows by start time, newest first, which matches the order Insert(0)
    /// produces.
    /// </summary>
    private void LoadActivity()
    {
        try { if (!File.Exists(ActivityFile)) return;
            var loaded = JsonSerializer.Deserialize<List<ActivityRow>>(File.ReadAllText(ActivityFile));
            if (loaded != null) foreach (var row in loaded.OrderByDescending(x => x.StartedAt).Take(1000)) _activity.Add(row);
        }
        // A file that cannot be read is kept aside, so the next save does not overwrite the history.
        catch { try { File.Move(ActivityFile, ActivityFile + ".bad", true); } catch { } }
    }

    /// <summary>
    /// Rewrites the whole file, newest row first, each time a row opens or closes.
    /// </summary>
    private void SaveActivity()
    {
        try { Directory.CreateDirectory(DataFolder);
            File.WriteAllText(ActivityFile, JsonSerializer.Serialize(_activity.Take(1000), new JsonSerializerOptions { WriteIndented = true }));
        } catch { }
    }

    /// <summary>
    /// The flag is set first so that IsViewActive and the ProcessingChanged handlers stop work.
    /// Then the scan is cancelled, the timer stopped, the scanner detached and the open rows closed
    /// before the final save.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _recordingQuery?.Cancel();
        _spectrumActive = false;
        _timer.Stop(); Attach(null);
        // A transmission still open ends here, so it is not saved without its end.
        foreach (var row in _active.Values) row.EndedAt = DateTime.Now;
        SaveActivity(); SaveSettings();
    }

    /// <summary>
    /// Serialized as-is to the activity file. The computed text properties are written too and are
    /// ignored when the file is loaded.
    /// </summary>
    public sealed class ActivityRow
    {
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public string Channel { get; set; } = "";
        public uint FrequencyHz { get; set; }
        public double MaxSignalDb { get; set; }
        public string StartedText => StartedAt.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Shows "LIVE" while the opening has no end. For example, an opening of 95 seconds shows
        /// 00:01:35.
        /// </summary>
        public string DurationText => EndedAt is { } end ? (end - StartedAt).ToString(@"hh\:mm\:ss") : "LIVE";
        /// <summary>
        /// For example, 162550000 Hz is shown as 162.550000 MHz.
        /// </summary>
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        public string MaxSignalText => $"{MaxSignalDb:F1} dBFS";
    }

    public sealed class SignalMapRow
    {
        public string Channel { get; set; } = "";
        public uint FrequencyHz { get; set; }
        public int Hits { get; set; }
        public double StrongestDb { get; set; }
        public DateTime LastHeard { get; set; }
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        public string StrongestText => $"{StrongestDb:F1} dBFS";
        public string LastHeardText => LastHeard.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public sealed class ChannelIntelligenceRow
    {
        public string Channel { get; set; } = "";
        public uint FrequencyHz { get; set; }
        public int Hits { get; set; }
        public double TotalSeconds { get; set; }
        public double AverageSignalDb { get; set; }
        public double MaximumSignalDb { get; set; }
        public string TypicalHours { get; set; } = "";
        public DateTime LastHeard { get; set; }
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        /// <summary>
        /// Hours come from integer division and are not capped at 24, while minutes and seconds
        /// come from the TimeSpan. For example, 3725.4 seconds gives 01:02:05 and 90000 seconds
        /// gives 25:00:00.
        /// </summary>
        public string TotalTimeText => $@"{(int)TotalSeconds / 3600:00}:{TimeSpan.FromSeconds(TotalSeconds):mm\:ss}";
        public string AverageSignalText => $"{AverageSignalDb:F1} dBFS";
        public string MaximumSignalText => $"{MaximumSignalDb:F1} dBFS";
        public string LastHeardText => LastHeard.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public sealed class RecordingRow
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public string Frequency { get; set; } = "";
        public DateTime Date { get; set; }
        public long SizeBytes { get; set; }
        public string DateText => Date.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Uses binary megabytes. For example, 5242880 bytes is shown as 5.00 MB.
        /// </summary>
        public string SizeText => $"{SizeBytes / 1024.0 / 1024.0:F2} MB";
    }
}
