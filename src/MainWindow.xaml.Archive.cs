using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace LandaLia;

/// <summary>
/// The bar's coding archive: picks folders, previews them, and queues archive jobs that run one
/// after another; the Archive button's tooltip shows the latest job.
/// </summary>
public partial class MainWindow
{
    // The running job stays at the head until it ends.
    private readonly Queue<CodingArchiveJob> _archiveQueue = new();

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderDialog picker = new() { Title = "Folders to archive", Multiselect = true };
        if (picker.ShowDialog(this) != true) return;
        string? password = AskArchivePassword();
        if (password == null) return;
        CodingArchiveOptions options = new();
        if (new CodingArchivePreviewWindow(picker.FolderNames, options, true) { Owner = this }.ShowDialog() != true) return;

        CodingArchiveJob job = new()
        {
            Folders = picker.FolderNames,
            Options = options,
            Password = password,
            SevenZipDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandaLia", "Tools", "7-Zip")
        };
        job.PropertyChanged += (_, _) => ArchiveButton.ToolTip = $"{job.Name}: {job.State}\n{job.Error ?? job.Result}".Trim();
        job.State = "Waiting";
        _archiveQueue.Enqueue(job);
        if (_archiveQueue.Count > 1) return;
        while (_archiveQueue.Count > 0)
        {
            await _archiveQueue.Peek().RunAsync();
            _archiveQueue.Dequeue();
        }
    }

    /// <summary>Asks for the archive's password: empty for none, null when cancelled.</summary>
    private string? AskArchivePassword()
    {
        PasswordBox box = new() { Margin = new Thickness(0, 6, 0, 10) };
        Button ok = new() { Content = "OK", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
        Window dialog = new()
        {
            Title = "Archive password", Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ShowInTaskbar = false
        };
        CustomWindowTheme.Apply(dialog);
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Content = new StackPanel { Margin = new Thickness(14), Width = 320, Children = { new TextBlock { Text = "Password (leave empty for none):" }, box, ok } };
        return dialog.ShowDialog() == true ? box.Password : null;
    }
}
