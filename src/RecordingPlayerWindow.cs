/*
 * Plays one MP3 file in a WPF window through NAudio, decoding frames with the ACM decompressor
 * into a WaveOutEvent. A 250 ms DispatcherTimer copies the reader's current time onto the slider,
 * and the _updatingPosition flag tells the slider's handler that the change came from playback, so
 * it does not seek. Playback starts when the window has loaded; on close the timer stops and the
 * output is disposed before the reader it reads from.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace LandaLia;

/// <summary>
/// Plays one MP3 recording of the scanner insights: play, pause, stop and a position slider.
/// </summary>
internal sealed class RecordingPlayerWindow : Window
{
    private readonly Mp3FileReaderBase _reader;
    private readonly WaveOutEvent _output = new();
    private readonly Slider _position = new() { Margin = new Thickness(0, 0, 0, 10), IsMoveToPointEnabled = true };
    private readonly TextBlock _time = new() { Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// True only while UpdatePosition writes the slider, so ValueChanged refreshes the label
    /// without seeking the reader.
    /// </summary>
    private bool _updatingPosition;

    public RecordingPlayerWindow(string mp3Path)
    {
        Title = "Recording - " + Path.GetFileName(mp3Path);
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CustomWindowTheme.Apply(this);

        _reader = new Mp3FileReaderBase(mp3Path, format => new AcmMp3FrameDecompressor(format));
        _output.Init(_reader);
        // The floor keeps the slider range non-empty, so an MP3 whose TotalTime is zero still gets
        // Maximum 0.1.
        _position.Maximum = Math.Max(0.1, _reader.TotalTime.TotalSeconds);
        _position.ValueChanged += (_, _) =>
        {
            // A user drag or click seeks the reader; with IsMoveToPointEnabled, a click jumps
            // straight to that point. ShowTime runs in both cases, so the label follows the
            // slider.
            if (!_updatingPosition) _reader.CurrentTime = TimeSpan.FromSeconds(_position.Value);
            ShowTime();
        };

        var buttons = new StackPanel { Orientation = WpfOrientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(NewButton("Play", () => _output.Play()));
        buttons.Children.Add(NewButton("Pause", () => _output.Pause()));
        buttons.Children.Add(NewButton("Stop", () =>
        {
            _output.Stop();
            // Rewinding after Stop makes the next Play start from the beginning, and
            // UpdatePosition moves the slider to 0 without a second seek.
            _reader.CurrentTime = TimeSpan.Zero;
            UpdatePosition();
        }));

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(_time);
        root.Children.Add(_position);
        root.Children.Add(buttons);
        Content = root;

        _timer.Tick += (_, _) => UpdatePosition();
        Loaded += (_, _) =>
        {
            _timer.Start();
            _output.Play();
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            _output.Dispose();
            _reader.Dispose();
        };
        // Fills the label before the first timer tick, for example "00:00 / 03:12".
        ShowTime();
    }

    private static Button NewButton(string text, Action action)
    {
        var button = new Button { Content = text, Width = 80, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(4) };
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdatePosition()
    {
        _updatingPosition = true;
        // Setting Value raises ValueChanged at once; the flag keeps that handler from writing
        // CurrentTime back, which would seek on every tick.
        _position.Value = _reader.CurrentTime.TotalSeconds;
        _updatingPosition = false;
    }

    private void ShowTime() =>
        _time.Text = $"{_reader.CurrentTime:mm\\:ss} / {_reader.TotalTime:mm\\:ss}";
}
