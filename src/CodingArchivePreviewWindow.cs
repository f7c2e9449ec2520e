/*
 * Builds a WPF preview window in code: a summary line, a read-only three-column grid and
 * Close/accept buttons, laid out in a DockPanel. When the window loads, it runs
 * CodingArchivePlan.AnalyzeAsync over the folders and options. It then fills the grid from the
 * plan's file list and shows the included, excluded and space totals. The accept button stays
 * disabled until that analysis succeeds. Closing the window while the analysis runs cancels it
 * through a token source shared by the Loaded and Closed handlers.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using WpfOrientation = System.Windows.Controls.Orientation;

namespace LandaLia;

/// <summary>Shows the exact files considered by the archive rules before the job runs or is queued.</summary>
internal sealed class CodingArchivePreviewWindow : Window
{
    public CodingArchivePreviewWindow(string[] folders, CodingArchiveOptions options, bool confirm)
    {
        Title = "Archive content preview";
        // Caps the size at 880 by 620 but keeps 30 pixels clear of the work area on small screens;
        // for example, an 800-wide work area gives a width of 770.
        Width = Math.Min(880, SystemParameters.WorkArea.Width - 30);
        Height = Math.Min(620, SystemParameters.WorkArea.Height - 30);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        ShowInTaskbar = false;
        FontSize = 14;
        CustomWindowTheme.Apply(this);

        var root = new DockPanel { Margin = new Thickness(14) };
        TextBlock summary = new()
        {
            Text = "Inspecting files...",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        };
        DockPanel.SetDock(summary, Dock.Top);
        root.Children.Add(summary);

        StackPanel actions = new() { Orientation = WpfOrientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        Button cancel = new() { Content = "Close", IsCancel = true, Padding = new Thickness(15, 6, 15, 6), Margin = new Thickness(6) };
        // Starts disabled so nothing can be accepted from an empty or failed preview; confirm only
        // changes the label.
        Button accept = new() { Content = confirm ? "Add to queue" : "OK", IsEnabled = false, IsDefault = true, Padding = new Thickness(15, 6, 15, 6), Margin = new Thickness(6) };
        cancel.Click += (_, _) => Close();
        // Setting DialogResult on a window opened with ShowDialog closes it and returns true to
        // the caller.
        accept.Click += (_, _) => DialogResult = true;
        actions.Children.Add(cancel);
        actions.Children.Add(accept);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);

        DataGrid grid = new()
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserAddRows = false,
            Foreground = Brushes.Black, Background = Brushes.WhiteSmoke,
            EnableRowVirtualization = true
        };
        grid.Columns.Add(new DataGridTextColumn { Header = "Path", Binding = new Binding("Path"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Bytes", Binding = new Binding("Bytes") { StringFormat = "N0" }, Width = 110 });
        grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), Width = 110 });
        // Added last, so the DockPanel's default last-child fill gives the grid the space between
        // the summary and the buttons.
        root.Children.Add(grid);
        Content = root;

        CancellationTokenSource cancellation = new();
        bool inspecting = true;
        // Cancels only while the analysis is still running, because the finally block clears the
        // flag before it disposes the source.
        Closed += (_, _) => { if (inspecting) cancellation.Cancel(); };
        Loaded += async (_, _) =>
        {
            try
            {
                CodingArchivePlan plan = await CodingArchivePlan.AnalyzeAsync(folders, options, cancellation.Token);
                // Catches a close that arrived after the analysis returned, so a closed window's
                // controls are not updated.
                if (cancellation.IsCancellationRequested) return;
                grid.ItemsSource = plan.Files;
                summary.Text = $"Included: {plan.IncludedFiles:N0} files, {CodingArchivePlan.FormatBytes(plan.IncludedBytes)}  |  Excluded / skipped: {plan.ExcludedFiles:N0}\n" +
                    $"Conservative space estimate: {CodingArchivePlan.FormatBytes(plan.RequiredSpace)}. Files are checked again when the job starts.";
                accept.IsEnabled = true;
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Any other failure leaves the accept button disabled and the grid empty.
                summary.Text = "Unable to inspect all files. Check folder permissions and access before archiving.";
            }
            finally
            {
                inspecting = false;
                cancellation.Dispose();
            }
        };
    }
}
