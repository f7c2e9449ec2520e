using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace LandaLia;

/// <summary>
/// Wraps an insights tab whose work costs processing time. The tab only works while its switch,
/// in the 78 px the tab headers keep free on the right, is on; it starts off.
/// </summary>
internal sealed class OptionalRadioView : Grid
{
    /// <summary>
    /// The 70 px switch and its 4 px right margin fit inside the 78 px the tab headers leave free
    /// on the right.
    /// </summary>
    private readonly ToggleButton _switch = new()
    {
        Content = "OFF",
        Width = 70,
        Height = 26,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 10, 4, 0),
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromRgb(40, 48, 60)),
        ToolTip = "Turn the processing of this view on or off"
    };

    /// <summary>
    /// The 90 px right margin keeps the text clear of the switch, which shares the same cell.
    /// </summary>
    private readonly TextBlock _offText = new()
    {
        Text = "This view is off. Turn it on with the switch at the top right.",
        Foreground = Brushes.Gray,
        Margin = new Thickness(10, 14, 90, 0)
    };

    private UIElement? _body;

    public OptionalRadioView()
    {
        Children.Add(_offText);
        // Children added later draw on top, so the switch stays above the off text.
        Children.Add(_switch);
        _switch.Checked += (_, _) => OnSwitched(true);
        _switch.Unchecked += (_, _) => OnSwitched(false);
    }

    public event Action<bool>? ProcessingChanged;

    public UIElement? Body
    {
        get => _body;
        set
        {
            if (_body != null) Children.Remove(_body);
            _body = value;
            if (_body == null) return;
            // A body set while processing is off starts collapsed, matching the switch.
            _body.Visibility = IsProcessing ? Visibility.Visible : Visibility.Collapsed;
            // Index 0 keeps the body beneath the off text and the switch.
            Children.Insert(0, _body);
        }
    }

    public bool IsProcessing
    {
        get => _switch.IsChecked == true;
        // Assigning the current value raises neither Checked nor Unchecked, so ProcessingChanged
        // fires only on a real change.
        set => _switch.IsChecked = value;
    }

    private void OnSwitched(bool active)
    {
        _switch.Content = active ? "ON" : "OFF";
        _offText.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (_body != null) _body.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // Listeners are told only after the visible state already matches the switch.
        ProcessingChanged?.Invoke(active);
    }
}
