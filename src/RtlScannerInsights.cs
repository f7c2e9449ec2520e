using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LandaLia;

/// <summary>
/// Creates the optional tabs appearing in the memory scanner GUI.
/// </summary>
internal sealed class RtlScannerInsights : IDisposable
{
    /// <summary>
    /// Stored as JSON. The property names are the keys in the settings file.
    /// </summary>
    private sealed class InsightsSettings
    {
        public bool SmartSquelchEnabled { get; set; }
        public bool EnhancedRecordingPlayerEnabled { get; set; }
        public bool InterferenceGuardEnabled { get; set; }
    }

    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LandaLia");

    private static readonly string ActivityFile = Path.Combine(DataFolder, "rtl_activity.json");
    private static readonly string InsightsSettingsFile = Path.Combine(DataFolder, "rtl_insights_settings.json");
    private static readonly string RecordingsFolder = Path.Combine(DataFolder, "RtlSdrRecordings");
    private readonly Func<RtlSdrMemoryScanner?> _scannerProvider;

    private readonly ObservableCollection<ActivityRow> _activity = new();
    private readonly ObservableCollection<SignalMapRow> _signalMap = new();
    private readonly ObservableCollection<RecordingRow> _recordings = new();
    private readonly ObservableCollection<ChannelIntelligenceRow> _intelligence = new();
    private readonly Dictionary<Guid, ActivityRow> _active = new();
    private readonly Dictionary<string, OptionalRadioView> _optionalViews = new();
    private readonly SpectrumCanvas _spectrum = new();
    private readonly HeatmapCanvas _heatmap = new();
    private readonly DispatcherTimer _timer;
    private readonly Dictionary<uint, Queue<DateTime>> _recentDetections = new();
    private readonly List<double> _activeSignalSamples = new();
    private double _activeSignalPeak;

    private RtlSdrMemoryScanner? _attachedScanner;
    private DataGrid? _activityGrid;
    private DataGrid? _recordingsGrid;
    private DataGrid? _signalMapGrid;
    private TextBlock? _spectrumCaption;
    private bool _disposed;
    private volatile bool _spectrumActive;
    private bool _smartSquelchEnabled;
    private bool _enhancedRecordingPlayerEnabled;
    private bool _interferenceGuardEnabled;
    private uint _activeSignalFrequency;
    private bool _activeSignalIsPriority;
    /// <summary>
    /// Starting estimate used until closed-squelch readings move it.
    /// </summary>
    private double _measuredNoiseFloor = -100;
    /// <summary>
    /// MinValue makes the first tick apply the squelch at once.
    /// </summary>
    private DateTime _lastSmartSquelchUpdate = DateTime.MinValue;
    private DateTime _lastRecordingRefresh = DateTime.MinValue;
    private double _lastLevel;
    private CancellationTokenSource? _recordingQuery;
private volatile double[] _latestSpectrum = Array.Empty<double>();

    /// <summary>
    /// False after Dispose, and always false for ACTIVITY, because that tab is never registered as
    /// an optional view.
    /// </summary>
    private bool IsViewActive(string name) =>
        !_disposed && _optionalViews.TryGetValue(name, out var view) && view.IsProcessing;

    public RtlScannerInsights(Func<RtlSdrMemoryScanner?> scannerProvider)
    {
        _scannerProvider = scannerProvider;
        LoadActivity();
        LoadSettings();
        RebuildSignalMap();
        RebuildIntelligence();

        // A DispatcherTimer ticks on the UI thread, so the tick may touch the collections and
        // controls directly.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        _timer.Tick += Timer_Tick;
        _timer.Start();
    }

    public bool SmartSquelchEnabled => _smartSquelchEnabled;
    public bool EnhancedRecordingPlayerEnabled => _enhancedRecordingPlayerEnabled;
    public bool InterferenceGuardEnabled => _interferenceGuardEnabled;

    public void SetSmartSquelchEnabled(bool enabled)
    {
        // Each setter saves to disk at once.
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
    /// This is an iterator, so each view is built when the caller enumerates. Enumerating twice
    /// builds a second set that replaces the stored grids and views.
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

        var smartSquelch = new CheckBox
        {
            Content = "SMART SQUELCH — automatically follow the measured noise floor",
            IsChecked = _smartSquelchEnabled,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 247, 255)),
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 4, 0, 0),
            ToolTip = "Adjusts the global squelch threshold to approximately 6 dB above the current noise floor. The setting is saved on disk."
        };
        smartSquelch.Checked += (_, _) => SetSmartSquelchEnabled(true);
        smartSquelch.Unchecked += (_, _) => SetSmartSquelchEnabled(false);

        return WrapWithHeader("CHANNEL INTELLIGENCE", "Long-term statistics calculated from saved activity.", grid, smartSquelch);
    }

    private UIElement CreateHeatmapView()
    {
        _heatmap.SetActivity(_activity);
        var panel = new DockPanel { Margin = new Thickness(10) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 78, 10) };
        header.Children.Add(Caption("SCAN HEATMAP", 17, FontWeights.Bold, Color.FromRgb(255, 91, 221)));
        header.Children.Add(Caption("Transmission activity by weekday and hour. Brighter cells mean more detections.", 11));
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        _heatmap.MinHeight = 150;
        _heatmap.MaxHeight = 390;
        panel.Children.Add(_heatmap);
        return panel;
    }

    private TabItem NewTab(string header, UIElement content, Style style)
    {
        if (content is FrameworkElement element)
            element.MinWidth = Math.Max(element.MinWidth, 760);

        // ACTIVITY stays live. The other tabs are wrapped so their work runs only while they are
        // active, and they are rebuilt when they become active.
        if (header != "ACTIVITY")
        {
            var optionalView = new OptionalRadioView { Body = content };
            _optionalViews[header] = optionalView;
            optionalView.ProcessingChanged += active =>
            {
                // Leaving the spectrum tab stops spectrum updates and drops the last frame.
                if (header == "SPECTRUM") { _spectrumActive = active && !_disposed; if (!active) _latestSpectrum = Array.Empty<double>(); }
                if (header == "RECORDINGS" && !active) _recordingQuery?.Cancel();
                if (!active || _disposed) return;
                if (header == "CHANNEL INTELLIGENCE") RebuildIntelligence();
                if (header == "SIGNAL MAP") RebuildSignalMap();
                if (header == "SCAN HEATMAP") _heatmap.InvalidateVisual();
                if (header == "RECORDINGS") RefreshRecordings();
            };
            content = optionalView;
        }

        return new TabItem
        {
            Header = header,
            Style = style,
            Content = new ScrollViewer
            {
                MaxHeight = Math.Max(260, SystemParameters.WorkArea.Height - 430),
                Content = content,
                VerticalScrollBarVisibility = header == "SPECTRUM" || header == "SCAN HEATMAP" ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                PanningMode = PanningMode.Both,
                CanContentScroll = false,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            }
        };
    }

    private UIElement CreateActivityView()
    {
        _activityGrid = CreateGrid();
        // ActivityRow raises no change notifications, so computed texts such as the duration are
        // refreshed by hand when the grid becomes visible.
        _activityGrid.IsVisibleChanged += (_, _) =>
        {
            if (_activityGrid.IsVisible)
                _activityGrid.Items.Refresh();
        };
        _activityGrid.ItemsSource = _activity;
        AddTextColumn(_activityGrid, "Started", nameof(ActivityRow.StartedText), 145);
        AddTextColumn(_activityGrid, "Duration", nameof(ActivityRow.DurationText), 80);
        AddTextColumn(_activityGrid, "Channel", nameof(ActivityRow.Channel), 180);
        AddTextColumn(_activityGrid, "Frequency", nameof(ActivityRow.FrequencyText), 115);
        AddTextColumn(_activityGrid, "Max signal", nameof(ActivityRow.MaxSignalText), 90);

        return WrapWithHeader("LIVE TRANSMISSION HISTORY",
            "Signal openings are saved between sessions.",
            _activityGrid);
    }

    private UIElement CreateSpectrumView()
    {
        _spectrumCaption = Caption("Waiting for RTL-SDR spectrum data...", 12);
        var panel = new DockPanel { Margin = new Thickness(10) };
        _spectrumCaption.Margin = new Thickness(0, 0, 78, 0);
        _spectrumCaption.TextTrimming = TextTrimming.CharacterEllipsis;
        DockPanel.SetDock(_spectrumCaption, Dock.Top);
        panel.Children.Add(_spectrumCaption);
        _spectrum.MinHeight = 150;
        _spectrum.MaxHeight = 390;
        _spectrum.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(_spectrum);
        return panel;
    }

    private UIElement CreateRecordingsView()
    {
        _recordingsGrid = CreateGrid();
        _recordingsGrid.ItemsSource = _recordings;
        AddTextColumn(_recordingsGrid, "Date", nameof(RecordingRow.DateText), 145);
        AddTextColumn(_recordingsGrid, "Frequency / folder", nameof(RecordingRow.Frequency), 150);
        AddTextColumn(_recordingsGrid, "Recording", nameof(RecordingRow.Name), 260);
        AddTextColumn(_recordingsGrid, "Size", nameof(RecordingRow.SizeText), 80);

        _recordingsGrid.MouseDoubleClick += (_, _) => OpenSelectedRecording();

        var play = NeonButton("PLAY SELECTED");
        play.Click += (_, _) => OpenSelectedRecording();
        var folder = NeonButton("OPEN FOLDER");
        folder.Click += (_, _) => { Directory.CreateDirectory(RecordingsFolder); OpenPath(RecordingsFolder); };
        var footer = new StackPanel { Orientation = Orientation.Horizontal };
        footer.Children.Add(play);
        footer.Children.Add(folder);

        return WrapWithHeader("AUTOMATIC MP3 RECORDINGS",
            "Double-click a row to play it.",
            _recordingsGrid,
            footer);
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
        return WrapWithHeader("RF ACTIVITY MAP",
            "Channels are ranked by activity and received signal strength.",
            _signalMapGrid);
    }

    private static UIElement WrapWithHeader(string title, string subtitle, UIElement body, UIElement? footer = null)
    {
        var panel = new DockPanel { Margin = new Thickness(10) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 78, 8) };
        header.Children.Add(Caption(title, 17, FontWeights.Bold, Color.FromRgb(93, 235, 255)));
        header.Children.Add(Caption(subtitle, 11));
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        if (footer != null)
        {
            var footerBorder = new Border { Child = footer, Margin = new Thickness(0, 8, 0, 0) };
            DockPanel.SetDock(footerBorder, Dock.Bottom);
            panel.Children.Add(footerBorder);
        }

        panel.Children.Add(body);
        return panel;
    }

    private static TextBlock Caption(string text, double size,
        FontWeight? weight = null, Color? color = null) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = new SolidColorBrush(color ?? Color.FromRgb(190, 211, 239))
        };

    private static Button NeonButton(string text) => new()
    {
        Content = text,
        Height = 34,
        MinWidth = 125,
        Margin = new Thickness(0, 0, 8, 0),
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromRgb(28, 73, 120)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(93, 235, 255)),
        Cursor = System.Windows.Input.Cursors.Hand
    };

    private static DataGrid CreateGrid() => new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        SelectionMode = DataGridSelectionMode.Single,
        GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        Background = new SolidColorBrush(Color.FromRgb(10, 23, 43)),
        Foreground = Brushes.White,
        BorderBrush = new SolidColorBrush(Color.FromRgb(48, 151, 205)),
        RowBackground = new SolidColorBrush(Color.FromRgb(13, 31, 56)),
        AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(19, 39, 70))
    };

    private static void AddTextColumn(DataGrid grid, string header, string property, double width) =>
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(property),
            Width = width
        });

    private void Timer_Tick(object? sender, EventArgs e)
    {
        var scanner = _scannerProvider();
        // The provider may return a different scanner or null at any tick. The event handlers move
        // with it.
        if (!ReferenceEquals(scanner, _attachedScanner))
            Attach(scanner);

        if (scanner != null)
        {
            double[] latestSpectrum = ReferenceEquals(scanner, _attachedScanner)
                ? _latestSpectrum
                : Array.Empty<double>();

            if (_spectrumActive)
                _spectrum.SetData(latestSpectrum);

            if (_spectrumActive && _spectrumCaption != null)
            {
                uint actualCenterHz = scanner.ActualCenterFrequencyHz;
                _spectrumCaption.Text = actualCenterHz == 0
                    ? "Waiting for RTL-SDR spectrum data..."
                    : $"CENTER {actualCenterHz / 1_000_000.0:F6} MHz     SIGNAL {scanner.CurrentSignalDb:F1} dBFS";
            }

            // Smart squelch runs at most every 2 seconds and sets the threshold 6 dB above the
            // measured floor, held within -115..-8. Example: a floor of -100 gives -94. A scanner
            // failure is ignored and retried on a later tick.
            if (_smartSquelchEnabled && (DateTime.UtcNow - _lastSmartSquelchUpdate).TotalSeconds >= 2)
            {
                _lastSmartSquelchUpdate = DateTime.UtcNow;
                try { scanner.SetGlobalSquelch(Math.Clamp(_measuredNoiseFloor + 6.0, -115, -8)); } catch { }
            }

            if (_interferenceGuardEnabled)
                EvaluateInterference(scanner);
        }

        if (IsViewActive("RECORDINGS") && (DateTime.UtcNow - _lastRecordingRefresh).TotalSeconds >= 4)
            RefreshRecordings();
    }

    /// <summary>
    /// Handlers come off the old scanner before being added to the new one, so no scanner ever
    /// feeds this object twice.
    /// </summary>
    private void Attach(RtlSdrMemoryScanner? scanner)
    {
        if (_attachedScanner != null)
        {
            _attachedScanner.SignalDetected -= Scanner_SignalDetected;
            _attachedScanner.SignalLost -= Scanner_SignalLost;
            _attachedScanner.SignalLevelChanged -= Scanner_SignalLevelChanged;
            _attachedScanner.SpectrumAvailable -= Scanner_SpectrumAvailable;
        }

        _attachedScanner = scanner;
        if (scanner == null)
            return;

        scanner.SignalDetected += Scanner_SignalDetected;
        scanner.SignalLost += Scanner_SignalLost;
        scanner.SignalLevelChanged += Scanner_SignalLevelChanged;
        scanner.SpectrumAvailable += Scanner_SpectrumAvailable;
    }

    private void Scanner_SignalLevelChanged(object? sender, RtlSdrMemoryScanner.SignalLevelEventArgs e)
    {
        _lastLevel = e.LevelDb;
        if (e.SquelchOpen && _activeSignalFrequency != 0)
        {
            // Level events come on the scanner's thread, so the samples are locked wherever used.
            lock (_activeSignalSamples)
            {
                _activeSignalSamples.Add(e.LevelDb);
                // Holds at most the 240 newest samples. The oldest is dropped first.
                if (_activeSignalSamples.Count > 240)
                    _activeSignalSamples.RemoveAt(0);
                _activeSignalPeak = Math.Max(_activeSignalPeak, e.LevelDb);
            }
        }
        // Exponential moving average of the noise floor, taken only while the squelch is closed so
        // a transmission never raises it. Readings outside -120..0 dB are ignored. Example: a
        // floor of -100 and a reading of -90 give -100 × 0.85 + -90 × 0.15 = -98.5.
        if (!e.SquelchOpen && e.NoiseFloorDb is >= -120 and <= 0)
            _measuredNoiseFloor = (_measuredNoiseFloor * 0.85) + (e.NoiseFloorDb * 0.15);
    }

private void Scanner_SpectrumAvailable(object? sender, RtlSdrMemoryScanner.SpectrumEventArgs e)
    {
        // Written on the scanner's thread and read on the timer tick. While the spectrum tab is
        // inactive, only an empty array is stored.
        _latestSpectrum = _spectrumActive ? e.LevelsDb?.ToArray() ?? Array.Empty<double>() : Array.Empty<double>();
    }

    /// <summary>
    /// Marshalled onto the UI thread, so the collections bound to the grids are only changed there.
    /// </summary>
    private void Scanner_SignalDetected(object? sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            var row = new ActivityRow
            {
                StartedAt = DateTime.Now,
                Channel = e.Channel.Name,
                FrequencyHz = e.Channel.FrequencyHz,
                MaxSignalDb = _lastLevel
            };
            _activeSignalFrequency = e.Channel.FrequencyHz;
            _activeSignalIsPriority = e.Channel.Priority;
            // The peak starts at the last level seen, so a short opening with no level events
            // still has a value.
            lock (_activeSignalSamples) { _activeSignalSamples.Clear(); _activeSignalPeak = _lastLevel; }
            if (!_recentDetections.TryGetValue(e.Channel.FrequencyHz, out var detections))
                _recentDetections[e.Channel.FrequencyHz] = detections = new Queue<DateTime>();
            detections.Enqueue(DateTime.UtcNow);
            while (detections.Count > 0 && DateTime.UtcNow - detections.Peek() > TimeSpan.FromMinutes(2)) detections.Dequeue();
            _active[e.Channel.Id] = row;
            _activity.Insert(0, row);
            while (_activity.Count > 1000) _activity.RemoveAt(_activity.Count - 1);
            if (IsViewActive("SIGNAL MAP")) UpdateMap(row);
            RebuildIntelligence();
            if (IsViewActive("SCAN HEATMAP")) _heatmap.InvalidateVisual();
            SaveActivity();
        });

    private void Scanner_SignalLost(object? sender, RtlSdrMemoryScanner.MemoryChannelEventArgs e) =>
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The row is found by the memory's Id: after a peak retune, SignalLost carries the
            // peak frequency of a copy that keeps the Id.
            if (_active.Remove(e.Channel.Id, out var row))
            {
                row.EndedAt = DateTime.Now;
                row.MaxSignalDb = Math.Max(row.MaxSignalDb, Math.Max(_lastLevel, _activeSignalPeak));
                // Same refresh: the ended row's duration and maximum do not update in the grid by
                // themselves.
                if (_activityGrid?.IsVisible ?? false) _activityGrid.Items.Refresh();
                SaveActivity();
                RebuildSignalMap();
                RebuildIntelligence();
                if (IsViewActive("SCAN HEATMAP")) _heatmap.InvalidateVisual();
            }

            // The active signal is cleared only if it belongs to this channel. Without a matching
            // row, the event's frequency is compared instead.
            if (_activeSignalFrequency == (row?.FrequencyHz ?? e.Channel.FrequencyHz))
            {
                _activeSignalFrequency = 0;
                lock (_activeSignalSamples) _activeSignalSamples.Clear();
            }
        });

    /// <summary>
    /// A non-priority channel is skipped for 10 minutes when it is either rapid (12 or more
    /// detections within the last 2 minutes) or continuous (open for at least 20 seconds with at
    /// least 20 level samples and a standard deviation under 0.75 dB). It only acts while the
    /// scanner is still on the frequency of the active signal.
    /// </summary>
    private void EvaluateInterference(RtlSdrMemoryScanner scanner)
    {
        if (_activeSignalFrequency == 0 || _activeSignalIsPriority)
            return;
        var channel = scanner.CurrentChannel;
        if (channel == null || channel.FrequencyHz != _activeSignalFrequency)
            return;

        bool rapid = _recentDetections.TryGetValue(_activeSignalFrequency, out var detections) && detections.Count >= 12;
        bool continuous = false;
        if (_active.TryGetValue(channel.Id, out var row) && DateTime.Now - row.StartedAt >= TimeSpan.FromSeconds(20) && _activeSignalSamples.Count >= 20)
        {
            lock (_activeSignalSamples)
            {
                double average = _activeSignalSamples.Average();
                double deviation = Math.Sqrt(_activeSignalSamples.Average(value => Math.Pow(value - average, 2)));
                continuous = deviation < 0.75;
            }
        }
        if (!continuous && !rapid)
            return;

        try
        {
            // The detection history and active signal are cleared only after the skip call
            // succeeds. If it throws, the state stays as it was and the check runs again on the
            // next tick.
            scanner.TemporarilySkipCurrentChannelUntil(DateTime.UtcNow.AddMinutes(10));
            detections?.Clear();
            _activeSignalFrequency = 0;
            lock (_activeSignalSamples) _activeSignalSamples.Clear();
        }
        catch { }
    }

    /// <summary>
    /// Skipped while the tab is inactive. The tab rebuilds when it becomes active.
    /// </summary>
    private void RebuildIntelligence()
    {
        if (!IsViewActive("CHANNEL INTELLIGENCE")) return;
        var rows = _activity.GroupBy(x => new { x.FrequencyHz, x.Channel })
            .Select(group =>
            {
                var complete = group.Where(x => x.EndedAt.HasValue).ToList();
                // Only finished rows count toward total time. A negative duration, for example
                // after a clock change, counts as zero.
                double seconds = complete.Sum(x => Math.Max(0, (x.EndedAt!.Value - x.StartedAt).TotalSeconds));
                // Takes the three hours with the most starts, then lists them in clock order.
                // Example: the busiest hours 22, 7 and 13 show as "07:00, 13:00, 22:00".
                string hours = string.Join(", ", group.GroupBy(x => x.StartedAt.Hour).OrderByDescending(x => x.Count())
                    .Take(3).OrderBy(x => x.Key).Select(x => $"{x.Key:00}:00"));
                return new ChannelIntelligenceRow
                {
                    FrequencyHz = group.Key.FrequencyHz,
                    Channel = group.Key.Channel,
                    Hits = group.Count(),
                    TotalSeconds = seconds,
                    AverageSignalDb = group.Average(x => x.MaxSignalDb),
                    MaximumSignalDb = group.Max(x => x.MaxSignalDb),
                    TypicalHours = hours,
                    LastHeard = group.Max(x => x.StartedAt)
                };
            })
            .OrderByDescending(x => x.Hits)
            .ToList();
        _intelligence.Clear();
        foreach (var row in rows) _intelligence.Add(row);
    }

    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(InsightsSettingsFile)) return;
            var settings = JsonSerializer.Deserialize<InsightsSettings>(File.ReadAllText(InsightsSettingsFile));
            // A missing file or property leaves the feature off. An unreadable file keeps the
            // current values.
            _smartSquelchEnabled = settings?.SmartSquelchEnabled == true;
            _enhancedRecordingPlayerEnabled = settings?.EnhancedRecordingPlayerEnabled == true;
            _interferenceGuardEnabled = settings?.InterferenceGuardEnabled == true;
        }
        catch { }
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            File.WriteAllText(InsightsSettingsFile, JsonSerializer.Serialize(new InsightsSettings
            {
                SmartSquelchEnabled = _smartSquelchEnabled,
                EnhancedRecordingPlayerEnabled = _enhancedRecordingPlayerEnabled,
                InterferenceGuardEnabled = _interferenceGuardEnabled
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private void UpdateMap(ActivityRow row)
    {
        var map = _signalMap.FirstOrDefault(x => x.FrequencyHz == row.FrequencyHz);
        // New channels are added with zero hits. The count and strongest level are set just below.
        if (map == null) _signalMap.Add(map = new SignalMapRow { FrequencyHz = row.FrequencyHz, Channel = row.Channel });
        map.Hits++;
        // StrongestDb starts at 0, which would beat any negative dBFS reading, so the first hit
        // takes the row's level as it is instead of the maximum.
        map.StrongestDb = map.Hits == 1 ? row.MaxSignalDb : Math.Max(map.StrongestDb, row.MaxSignalDb);
        map.LastHeard = row.StartedAt;
        SortSignalMap();
    }

    private void RebuildSignalMap()
    {
        if (!IsViewActive("SIGNAL MAP")) return;
        _signalMap.Clear();
        foreach (var group in _activity.GroupBy(x => new { x.FrequencyHz, x.Channel }))
            _signalMap.Add(new SignalMapRow
            {
                FrequencyHz = group.Key.FrequencyHz,
                Channel = group.Key.Channel,
                Hits = group.Count(),
                StrongestDb = group.Max(x => x.MaxSignalDb),
                LastHeard = group.Max(x => x.StartedAt)
            });
        SortSignalMap();
    }

    private void SortSignalMap()
    {
        // ObservableCollection has no sort, so the sorted rows are added back one by one.
        var rows = _signalMap.OrderByDescending(x => x.Hits).ThenByDescending(x => x.LastHeard).ToList();
        _signalMap.Clear();
        foreach (var row in rows) _signalMap.Add(row);
    }

    private async void RefreshRecordings()
    {
        // Only one query runs at a time. A request made while another is running returns at once.
        if (!IsViewActive("RECORDINGS") || _recordingQuery != null) return;
        // Stamped at the start, so the timer does not start another query within 4 seconds even
        // while this one is still running.
        _lastRecordingRefresh = DateTime.UtcNow;
        using var query = new CancellationTokenSource();
        _recordingQuery = query;
        try
        {
            List<FileInfo> files;
            try
            {
                files = await Task.Run(() => !Directory.Exists(RecordingsFolder)
                    ? new List<FileInfo>()
                    : Directory.EnumerateFiles(RecordingsFolder, "*.mp3", SearchOption.AllDirectories)
                        .Select(path => { query.Token.ThrowIfCancellationRequested(); return new FileInfo(path); })
                        .OrderByDescending(x => x.LastWriteTime).Take(500).ToList(), query.Token);

                // The tab may have been left while the query ran. In that case the list is not
                // touched.
                if (query.IsCancellationRequested || !IsViewActive("RECORDINGS")) return;
                // The rows are rebuilt as new objects, so the selection is restored by path.
                string? selectedPath = (_recordingsGrid?.SelectedItem as RecordingRow)?.Path;
                _recordings.Clear();
                foreach (var file in files)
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
        finally { _recordingQuery = null; }
    }

    private void OpenSelectedRecording()
    {
        if (_recordingsGrid?.SelectedItem is not RecordingRow row) return;
        if (_enhancedRecordingPlayerEnabled)
        {
            var player = new RecordingPlayerWindow(row.Path);
            // The player is owned by the active window when there is one, and stands alone
            // otherwise.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(window => window.IsActive);
            if (owner != null) player.Owner = owner;
            player.Show();
        }
        else
        {
            OpenPath(row.Path);
        }
    }

    private static void OpenPath(string path)
    {
        // The folder is created before opening, so a path to a missing folder still opens.
        // Failures are ignored.
        try { Directory.CreateDirectory(Directory.Exists(path) ? path : Path.GetDirectoryName(path)!); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { }
    }

    private void LoadActivity()
    {
        try
        {
            if (!File.Exists(ActivityFile)) return;
            var saved = JsonSerializer.Deserialize<List<ActivityRow>>(File.ReadAllText(ActivityFile));
            // Loads the newest 1000 rows newest first, in the order the live inserts keep.
            if (saved != null)
                foreach (var row in saved.OrderByDescending(x => x.StartedAt).Take(1000))
                    _activity.Add(row);
        }
        catch
        {
            // A file that cannot be read is kept aside, so the next save does not overwrite the
            // history with an empty list.
            try { File.Move(ActivityFile, ActivityFile + ".bad", true); }
            catch { }
        }
    }

    private void SaveActivity()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            // Saves at most 1000 rows, in the same newest-first order.
            File.WriteAllText(ActivityFile, JsonSerializer.Serialize(_activity.Take(1000),
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public void Dispose()
    {
        _disposed = true;
        _recordingQuery?.Cancel();
        _spectrumActive = false;
        _timer.Stop();
        // Detaching here stops scanner events from reaching this object after disposal.
        Attach(null);
        // A transmission still open ends here, so no row is saved without its end.
        foreach (var row in _active.Values) row.EndedAt = DateTime.Now;
        SaveActivity();
        SaveSettings();
    }

    /// <summary>
    /// Saved as JSON. Public properties, including the computed texts, are written as keys, and the
    /// computed texts are ignored when read back.
    /// </summary>
    public sealed class ActivityRow
    {
        public DateTime StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public string Channel { get; set; } = "";
        public uint FrequencyHz { get; set; }
        public double MaxSignalDb { get; set; }
        public string StartedText => StartedAt.ToString("yyyy-MM-dd HH:mm:ss");
        public string DurationText => EndedAt is { } end ? (end - StartedAt).ToString(@"hh\:mm\:ss") : "LIVE";
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        public string MaxSignalText => $"{MaxSignalDb:F1} dBFS";
    }

    public sealed class SignalMapRow
    {
        public uint FrequencyHz { get; set; }
        public string Channel { get; set; } = "";
        public int Hits { get; set; }
        public double StrongestDb { get; set; }
        public DateTime LastHeard { get; set; }
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        public string StrongestText => $"{StrongestDb:F1} dBFS";
        public string LastHeardText => LastHeard.ToString("yyyy-MM-dd HH:mm:ss");
    }

public sealed class ChannelIntelligenceRow
    {
        public uint FrequencyHz { get; set; }
        public string Channel { get; set; } = "";
        public int Hits { get; set; }
        public double TotalSeconds { get; set; }
        public double AverageSignalDb { get; set; }
        public double MaximumSignalDb { get; set; }
        public string TypicalHours { get; set; } = "";
        public DateTime LastHeard { get; set; }
        public string FrequencyText => $"{FrequencyHz / 1_000_000.0:F6} MHz";
        /// <summary>
        /// Hours are computed apart from the TimeSpan so totals over a day do not wrap. Example:
        /// 90100 seconds shows as 25:01:40.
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
        /// Example: 1572864 bytes shows as 1.50 MB.
        /// </summary>
        public string SizeText => $"{SizeBytes / 1024.0 / 1024.0:F2} MB";
    }
}
