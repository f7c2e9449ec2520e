using System.Windows;
using System.Windows.Controls;

namespace LandaLia;

/// <summary>
/// Shows an FTP transfer of the file manager. Cancel asks through TransferCancelWindow: Skip
/// current cancels CancellationToken (a new token serves the next item), Cancel all also sets
/// CancelRequested; Resume and Back let the transfer go on. Closing the window cancels all.
/// </summary>
public sealed class CopyProgressWindow : Window
{
    private readonly TextBlock _file = new() { Width = 420, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ProgressBar _itemBar = new() { Height = 14, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _total = new();
    private readonly ProgressBar _totalBar = new() { Height = 14, Margin = new Thickness(0, 4, 0, 10) };
    private CancellationTokenSource _itemCancellation = new();

    public CopyProgressWindow()
    {
        Title = "FTP transfer";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;

        var cancel = new Button { Content = "Cancel", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => AskCancel();
        var root = new StackPanel { Margin = new Thickness(12) };
        foreach (UIElement element in new UIElement[] { _file, _itemBar, _total, _totalBar, cancel })
            root.Children.Add(element);
        Content = root;
        Closing += (_, _) => CancelAll();
    }

    public bool CancelRequested { get; private set; }

    /// <summary>The token of the item being transferred.</summary>
    public CancellationToken CancellationToken => _itemCancellation.Token;

    public void SetCurrentFile(string name) => _file.Text = name;

    public void UpdateUI(string name, long itemDone, long itemTotal, int itemPercent, long completed, long total, int overallPercent)
    {
        _file.Text = $"{name}  ({FileManagerWindow.FormatBytesNice(itemDone)} of {FileManagerWindow.FormatBytesNice(itemTotal)})";
        _itemBar.Value = itemPercent;
        _total.Text = $"{FileManagerWindow.FormatBytesNice(completed)} of {FileManagerWindow.FormatBytesNice(total)}";
        _totalBar.Value = overallPercent;
    }

    private void AskCancel()
    {
        var prompt = new TransferCancelWindow { Owner = this };
        prompt.ShowDialog();
        if (prompt.Decision == TransferCancelDecision.CancelAll)
        {
            CancelAll();
        }
        else if (prompt.Decision == TransferCancelDecision.SkipCurrent)
        {
            var skipped = _itemCancellation;
            _itemCancellation = new CancellationTokenSource();
            skipped.Cancel();
        }
    }

    private void CancelAll()
    {
        CancelRequested = true;
        _itemCancellation.Cancel();
    }
}
