using System.Windows;
using System.Windows.Media;

namespace LandaLia;

/// <summary>
/// Gives a tool window the program's dark look. Called in the constructor before Content is set, so
/// text drawn straight on the window (the archive preview) is light on dark.
/// </summary>
internal static class CustomWindowTheme
{
    public static void Apply(Window window)
    {
        // The media converter's own XAML colours.
        window.Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x20, 0x28));
        window.Foreground = new SolidColorBrush(Color.FromRgb(0xE7, 0xEB, 0xF0));
    }
}
