/*
 * Builds and runs the bar's own parts: the split-flap or analog clock, an optional corner overlay
 * clock, three ticker services and a banner, the session menu and scheduled shutdowns or restarts.
 * StartTaskbarParts inserts the ticker elements, adds the context-menu items, applies each part
 * from the saved settings and starts a 20-second power timer; StopTaskbarParts stops the timers
 * and disposes the services. Each Apply method compares its setting with whether its service
 * exists, so it starts the part, stops it or does nothing, and may be called again at any time. A
 * menu switch writes its setting, calls the matching Apply and saves.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LandaLia;

/// <summary>
/// The bar's own parts: the clock, the tickers, the session menu and the power schedules, each
/// switched from the context menu as the settings say.
/// </summary>
public partial class MainWindow
{
    // ClockPosition: 0 hides the overlay clock, 1 to 4 put it in the top left, top right, bottom
    // left or bottom right corner of the work area.
    private static readonly string[] ClockPositions = { "Off", "Top left", "Top right", "Bottom left", "Bottom right" };
    /// <summary>
    /// Side length of the square overlay window; also subtracted from the work area's right and
    /// bottom edges when placing it.
    /// </summary>
    private const double OverlaySize = 160;
    private const double OverlayMargin = 12;

    /// <summary>
    /// Ticks once a second while the digital split-flap clock is shown; null while the analog clock
    /// is shown.
    /// </summary>
    private DispatcherTimer? _flapTimer;
    /// <summary>
    /// Made on first need, hidden rather than closed when the position goes to Off, and nulled by
    /// its Closed handler.
    /// </summary>
    private Window? _clockOverlay;

    /// <summary>
    /// A non-null service means that part is running; the Apply methods compare this with the
    /// setting to decide whether to start or dispose it.
    /// </summary>
    private HamRadioTicker? _hamTicker;
    private HamRadioBandPropagationService? _bandService;
    private InternetEventTickerService? _weather;
    private SotaPotaActivityService? _sota;

    /// <summary>
    /// Built in code and inserted into TickerPanel by StartTaskbarParts; clicking the weather text
    /// opens the location window.
    /// </summary>
    private readonly TextBlock _weatherText = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Margin = new Thickness(0, 0, 16, 0), Cursor = Cursors.Hand };
    private readonly TextBlock _bandText = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Margin = new Thickness(6, 1, 6, 1) };
    private readonly Border _bandBorder = new() { VerticalAlignment = VerticalAlignment.Center, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 16, 0) };
    private readonly TextBlock _sotaText = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Margin = new Thickness(0, 0, 16, 0) };

    /// <summary>
    /// Schedules are judged over the span since the previous tick, so the 20-second interval delays
    /// an action by at most one tick but skips none.
    /// </summary>
    private readonly DispatcherTimer _powerTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Start of the span the next tick checks; each tick moves it to the current time.
    /// </summary>
    private DateTime _powerCheckedUpTo;

    /// <summary>
    /// Used for the Lock session action; its return value is ignored.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool LockWorkStation();

    private void StartTaskbarParts()
    {
        _bandBorder.Child = _bandText;
        // Inserting each at index 0 reverses the array, so the panel starts with weather, then
        // band, then SOTA, ahead of whatever TickerPanel already held.
        foreach (var part in new UIElement[] { _sotaText, _bandBorder, _weatherText })
            TickerPanel.Children.Insert(0, part);
        _weatherText.MouseLeftButtonUp += (_, _) =>
        {
            // The window sets the location on the service itself and closes when it is saved.
            if (_weather != null)
                new InternetTickerLocationWindow(_weather) { Owner = this }.ShowDialog();
        };

        AddTaskbarMenu();
        ApplyClock();
        // A change of work area, such as a new resolution, re-places the overlay clock.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.WorkArea)) ApplyClockOverlay();
        };
        // Every service starts null, so each Apply call here starts its part only if the saved
        // setting is on.
        ApplyHamRadioTicker();
        ApplyBandPropagation();
        ApplyWeatherBanner();
        ApplySotaActivity();

        // Only schedule times from now on count, so a time passed while the bar was not running
        // does not fire at start.
        _powerCheckedUpTo = DateTime.Now;
        _powerTimer.Tick += (_, _) => CheckPowerSchedules();
        _powerTimer.Start();
    }

    private void StopTaskbarParts()
    {
        _powerTimer.Stop();
        _flapTimer?.Stop();
        // Closing the overlay runs its Closed handler, which nulls the field; the services below
        // are disposed but their fields keep their references.
        _clockOverlay?.Close();
        _hamTicker?.Dispose();
        _bandService?.Dispose();
        _weather?.Dispose();
        _sota?.Dispose();
    }

    private void AddTaskbarMenu()
    {
        var overlay = new MenuItem { Header = "Overlay clock" };
        // One checkable item per ClockPositions entry; its index becomes the saved ClockPosition,
        // e.g. "Bottom left" saves 3.
        for (var i = 0; i < ClockPositions.Length; i++)
        {
            // Copied so each click handler captures its own index rather than the shared loop
            // variable's final value.
            var position = i;
            var item = new MenuItem { Header = ClockPositions[i], IsCheckable = true, IsChecked = _settings.ClockPosition == i };
            item.Click += (_, _) =>
            {
                _settings.ClockPosition = position;
                // Makes the items act as radio buttons: WPF toggles only the clicked item, so the
                // others are cleared here, and the clicked one is set checked even if the click
                // had just unchecked it.
                foreach (MenuItem other in overlay.Items)
                    other.IsChecked = other == item;
                SaveSettings();
                ApplyClock();
            };
            overlay.Items.Add(item);
        }

        var items = new Control[]
        {
            MenuSwitch("Analog clock", _settings.UseAnalogClock, on => { _settings.UseAnalogClock = on; ApplyClock(); }),
            MenuSwitch("Skeleton overlay clock", _settings.SkeletonClock, on => { _settings.SkeletonClock = on; ApplyClock(); }),
            overlay,
            new Separator(),
            MenuSwitch("Ham radio propagation", _settings.EnableHamRadioPropagation, on => { _settings.EnableHamRadioPropagation = on; ApplyHamRadioTicker(); }),
            MenuSwitch("Band propagation", _settings.EnableBandPropagation, on => { _settings.EnableBandPropagation = on; ApplyBandPropagation(); }),
            MenuSwitch("Weather banner", _settings.ShowWeatherBanner, on => { _settings.ShowWeatherBanner = on; ApplyWeatherBanner(); }),
            MenuSwitch("SOTA/POTA activity", _settings.EnableSotaActivity, on => { _settings.EnableSotaActivity = on; ApplySotaActivity(); }),
            new Separator(),
            ScheduleMenu("Restart Windows at", () => _settings.WindowsRestartSchedules),
            ScheduleMenu("Shut down Windows at", () => _settings.WindowsShutdownSchedules),
            new Separator()
        };
        // Inserted at indexes 0 onward, so these items come first in BarMenu, in this order,
        // before its existing items.
        for (var i = 0; i < items.Length; i++)
            BarMenu.Items.Insert(i, items[i]);
    }

    /// <summary>A checkable menu item that applies its new state and saves the settings.</summary>
    private MenuItem MenuSwitch(string header, bool isChecked, Action<bool> apply)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
        item.Click += (_, _) =>
        {
            // WPF toggles IsChecked before Click fires, so this is the new state.
            apply(item.IsChecked);
            SaveSettings();
        };
        return item;
    }

    // Saving replaces the schedule lists with normalised copies, so entries are looked up by
    // index at each click rather than held.
    private MenuItem ScheduleMenu(string header, Func<List<WindowsPowerScheduleEntry>> schedules)
    {
        var menu = new MenuItem { Header = header };
        for (var i = 0; i < schedules().Count; i++)
        {
            var index = i;
            var entry = schedules()[i];
            // The header shows the entry's Time and Day; the lambda reads the list again at click
            // time, so it writes to the entry now at this index even after saving has replaced the
            // list.
            menu.Items.Add(MenuSwitch($"{entry.Time} {entry.Day}", entry.Enabled, on => schedules()[index].Enabled = on));
        }
        return menu;
    }

    private void ApplyClock()
    {
        // The previous split-flap timer is stopped before the new clock replaces the old one;
        // without this, old timers would keep flipping detached tiles.
        _flapTimer?.Stop();
        _flapTimer = null;

        if (_settings.UseAnalogClock)
        {
            // The clock's hands are dark, so it sits on a light disc.
            ClockHost.Child = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Color.FromRgb(0xE7, 0xEB, 0xF0)),
                Child = new Viewbox { Child = new AnalogClock() }
            };
        }
        else
        {
            // Four characters in 24-hour form, e.g. 09:05 gives "0905": tiles 0 and 1 show the
            // hours, 2 and 3 the minutes, with a colon between.
            var time = DateTime.Now.ToString("HHmm", CultureInfo.InvariantCulture);
            var digits = time.Select(digit => new SplitFlapDigit(digit)).ToArray();
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(digits[0]);
            panel.Children.Add(digits[1]);
            panel.Children.Add(new TextBlock { Text = ":", FontSize = 24, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 4) });
            panel.Children.Add(digits[2]);
            panel.Children.Add(digits[3]);
            ClockHost.Child = panel;

            _flapTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Checking every second shows a new minute within a second of it starting.
            _flapTimer.Tick += (_, _) =>
            {
                // SetDigit flips only the tiles whose digit changed.
                var now = DateTime.Now.ToString("HHmm", CultureInfo.InvariantCulture);
                for (var i = 0; i < digits.Length; i++)
                    digits[i].SetDigit(now[i], true);
            };
            _flapTimer.Start();
        }

        // Re-applied after every clock change so the overlay's skeleton mode follows the setting.
        ApplyClockOverlay();
    }

    private void ApplyClockOverlay()
    {
        var position = _settings.ClockPosition;
        // Position 0, or any value outside the array, hides the overlay instead of indexing past
        // ClockPositions.
        if (position < 1 || position >= ClockPositions.Length)
        {
            // Hide keeps the window, so choosing a corner again reuses it.
            _clockOverlay?.Hide();
            return;
        }

        if (_clockOverlay == null)
        {
            _clockOverlay = new Window
            {
                Width = OverlaySize,
                Height = OverlaySize,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = new ClockOverlayHud()
            };
            // Closing the app may close the overlay before the bar; the bar then has none to close.
            _clockOverlay.Closed += (_, _) => _clockOverlay = null;
        }
        ((ClockOverlayHud)_clockOverlay.Content).SkeletonMode = _settings.SkeletonClock;

        // The bar covers the bottom of the work area, so the bottom corners sit above it.
        var area = SystemParameters.WorkArea;
        // Positions 1 and 3 are the left corners, 2 and 4 the right; on a work area from 0 to
        // 1920, left gives 12 and right gives 1920 - 160 - 12 = 1748.
        _clockOverlay.Left = position is 1 or 3 ? area.Left + OverlayMargin : area.Right - OverlaySize - OverlayMargin;
        // Positions 1 and 2 are the top corners; for the bottom ones the bar window's own Height
        // is subtracted as well, e.g. bottom 1040 and a bar 48 high give 1040 - 48 - 160 - 12 =
        // 820.
        _clockOverlay.Top = position is 1 or 2 ? area.Top + OverlayMargin : area.Bottom - Height - OverlaySize - OverlayMargin;
        // ShowActivated is false, so showing or re-placing the overlay does not take focus from
        // the user's window.
        _clockOverlay.Show();
    }

    private async void ApplyHamRadioTicker()
    {
        // True when the ticker already matches the setting, e.g. on and running; then nothing
        // happens, so repeated calls are harmless.
        if (_settings.EnableHamRadioPropagation == (_hamTicker != null))
            return;

        if (_hamTicker != null)
        {
            _hamTicker.Dispose();
            _hamTicker = null;
            // Clears the last message so nothing stale stays on the bar once the ticker stops.
            TickerText.Text = "";
            return;
        }

        // The local copy keeps the handlers and StartAsync on this ticker while the field may
        // later hold null or a newer one.
        var ticker = _hamTicker = new HamRadioTicker();
        // A ticker switched off while it was still downloading may report once more; only the
        // current one writes to the bar.
        ticker.MessageChanged += (sender, message) => { if (sender == _hamTicker) TickerText.Text = message; };
        ticker.ErrorOccurred += (sender, message) => { if (sender == _hamTicker) TickerText.Text = "⚠ " + message; };
        try
        {
            await ticker.StartAsync();
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
        {
            // Switched off or closed during the first download.
        }
    }

    private async void ApplyBandPropagation()
    {
        // Visibility is set before the early return so it follows the setting even when the
        // service already matches it.
        _bandBorder.Visibility = _settings.EnableBandPropagation ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.EnableBandPropagation == (_bandService != null))
            return;

        if (_bandService != null)
        {
            _bandService.Dispose();
            _bandService = null;
            return;
        }

        // The service receives the text and border and writes to them itself, so no event is
        // joined here.
        var service = _bandService = new HamRadioBandPropagationService(_bandText, _bandBorder);
        try
        {
            await service.StartAsync();
        }
        catch (ObjectDisposedException)
        {
            // Switched off or closed during the first download.
        }
    }

    private async void ApplyWeatherBanner()
    {
        _weatherText.Visibility = _settings.ShowWeatherBanner ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.ShowWeatherBanner == (_weather != null))
            return;

        if (_weather != null)
        {
            // Detached before disposal so a late Updated from the old service no longer reaches
            // the bar.
            _weather.Updated -= Weather_Updated;
            _weather.Dispose();
            _weather = null;
            return;
        }

        // Updated is joined before StartAsync, which may ask at once for a location.
        _weather = new InternetEventTickerService();
        _weather.Updated += Weather_Updated;
        await _weather.StartAsync();
    }

    private void Weather_Updated(string text, InternetEventTickerService.EventLevel level)
    {
        _weatherText.Text = text;
        // Read from the current service; after switching off the field is null and the tooltip is
        // cleared.
        _weatherText.ToolTip = _weather?.Details;
        // Levels map to colours from calm green through blue and gold to red; any other level
        // falls back to light gray.
        _weatherText.Foreground = level switch
        {
            InternetEventTickerService.EventLevel.Calm => Brushes.LightGreen,
            InternetEventTickerService.EventLevel.Information => Brushes.LightSkyBlue,
            InternetEventTickerService.EventLevel.Warning => Brushes.Gold,
            InternetEventTickerService.EventLevel.Critical => Brushes.OrangeRed,
            _ => Brushes.LightGray
        };
    }

    private void ApplySotaActivity()
    {
        _sotaText.Visibility = _settings.EnableSotaActivity ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.EnableSotaActivity == (_sota != null))
            return;

        if (_sota != null)
        {
            _sota.Dispose();
            _sota = null;
            return;
        }

        // Shown until the first ActivityUpdated or ActivityFailed replaces it.
        _sotaText.Text = "🏔 Loading SOTA/POTA activations...";
        // Refresh interval and station limit are read only when the service is made, so new values
        // take effect after switching it off and on.
        _sota = new SotaPotaActivityService
        {
            RefreshMinutes = _settings.SotaRefreshMinutes,
            MaximumStations = _settings.SotaMaximumStations
        };
        _sota.ActivityUpdated += (sender, e) =>
        {
            // Same guard as the ham ticker: events from a service that is no longer current are
            // dropped.
            if (sender != _sota) return;
            _sotaText.Text = e.TaskbarText;
            // Lists every SOTA spot, then every POTA spot, one per line.
            _sotaText.ToolTip = string.Join(Environment.NewLine, e.SotaSpots.Concat(e.PotaSpots).Select(spot => spot.DisplayText));
        };
        _sota.ActivityFailed += (sender, e) =>
        {
            if (sender != _sota) return;
            _sotaText.Text = "⚠ SOTA/POTA unavailable";
            _sotaText.ToolTip = e.Exception.Message;
        };
        _sota.Start();
    }

    private void Session_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SessionDialog { Owner = this };
        dialog.ShowDialog();
        // RunSessionAction does nothing for any action other than Lock, Logout, Reboot or
        // Shutdown.
        RunSessionAction(dialog.Result);
    }

    private void CheckPowerSchedules()
    {
        var after = _powerCheckedUpTo;
        // The field moves forward before the checks, so each moment falls in one tick's span only
        // and a due entry fires once.
        var now = _powerCheckedUpTo = DateTime.Now;

        // Shutdown wins over restart when both fall due in the same span; at most one action runs
        // per tick.
        if (_settings.WindowsShutdownSchedules.Any(entry => entry.IsDue(after, now)))
            RunSessionAction(SessionDialog.SessionAction.Shutdown);
        else if (_settings.WindowsRestartSchedules.Any(entry => entry.IsDue(after, now)))
            RunSessionAction(SessionDialog.SessionAction.Reboot);
    }

    private static void RunSessionAction(SessionDialog.SessionAction action)
    {
        if (action == SessionDialog.SessionAction.Lock)
        {
            LockWorkStation();
            return;
        }

        // /l logs off; /r and /s restart or shut down, with /t 0 for no delay.
        var arguments = action switch
        {
            SessionDialog.SessionAction.Logout => "/l",
            SessionDialog.SessionAction.Reboot => "/r /t 0",
            SessionDialog.SessionAction.Shutdown => "/s /t 0",
            _ => null
        };
        // Started without a shell or console window, and not waited for.
        if (arguments != null)
            Process.Start(new ProcessStartInfo("shutdown.exe", arguments) { UseShellExecute = false, CreateNoWindow = true });
    }
}
