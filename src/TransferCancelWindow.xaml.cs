/*
 * Asks the user, above other windows, what to do about a running transfer, and reports one choice
 * through the DecisionMade event and the Decision property. Each button goes through Finish, which
 * records the choice, raises the event and closes the window. Closing by any other path runs the
 * Closing handler, which reports Back instead. The _decisionSent flag keeps the event to a single
 * call, because Finish's own Close also raises Closing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace LandaLia;

public enum TransferCancelDecision { Resume, SkipCurrent, CancelAll, Back }

public partial class TransferCancelWindow : Window
{
    // Keep the cancel prompt above normal app windows.
    private static readonly IntPtr HwndTopmost = new(-1);
    private const uint SwpNoMove = 0x0002, SwpNoSize = 0x0001, SwpShowWindow = 0x0040;
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    public event Action<TransferCancelDecision>? DecisionMade;
    public TransferCancelDecision Decision { get; private set; } = TransferCancelDecision.Back;
    private bool _decisionSent;

    public TransferCancelWindow()
    {
        InitializeComponent();
        ContentRendered += (_, _) => ForceToFront();
        Closing += TransferCancelWindow_Closing;
    }

    private void ForceToFront()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Without a native window handle there is nothing to raise yet.
        if (handle == IntPtr.Zero) return;
        // With the no-move and no-size flags the zero position and size are ignored, so only the
        // z-order changes to topmost and the window is shown.
        SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow);
        Activate();
        Focus();
        SetForegroundWindow(handle);
    }

    private void TransferCancelWindow_Closing(object? sender, CancelEventArgs e)
    {
        // X/close defaults to Back.
        if (_decisionSent) return;
        _decisionSent = true;
        Decision = TransferCancelDecision.Back;
        DecisionMade?.Invoke(Decision);
    }

    private void Finish(TransferCancelDecision decision)
    {
        if (_decisionSent) return;
        _decisionSent = true;
        Decision = decision;
        DecisionMade?.Invoke(decision);
        Close();
    }

    private void Resume_Click(object sender, RoutedEventArgs e) => Finish(TransferCancelDecision.Resume);
    private void Skip_Click(object sender, RoutedEventArgs e) => Finish(TransferCancelDecision.SkipCurrent);
    private void CancelAll_Click(object sender, RoutedEventArgs e) => Finish(TransferCancelDecision.CancelAll);
    private void Back_Click(object sender, RoutedEventArgs e) => Finish(TransferCancelDecision.Back);
}
