using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using FluentFTP;
using IOPath = System.IO.Path;

namespace LandaLia
{
    /// <summary>
    /// The two panels of the file manager: each shows a local folder (or, with a profile name set,
    /// an FTP folder), the active one is highlighted, and the keys and buttons run the jobs on the
    /// active panel's selection.
    /// </summary>
    public partial class FileManagerWindow : Window
    {
        private static readonly SolidColorBrush ActiveBorder = new(Color.FromRgb(0x3D, 0x7E, 0xFF));
        private static readonly SolidColorBrush InactiveBorder = new(Color.FromRgb(0xC8, 0xCC, 0xD2));

        private DataGrid _activePanel;
        private string _leftPath;
        private string _rightPath;
        private ObservableCollection<FileItem> _leftItems = new();
        private ObservableCollection<FileItem> _rightItems = new();
        // Bumped by every listing of a panel, so a slower, older FTP listing is dropped.
        private int _leftNavigationVersion;
        private int _rightNavigationVersion;
        /// <summary>
        /// One sort per panel, kept across that panel's later listings.
        /// </summary>
        private readonly Dictionary<DataGrid, (string Member, ListSortDirection Direction)> _savedSorts = new();
        private CancellationTokenSource? _searchCts;
        private bool _commanderClosed;

        // The FTP side: a panel with a profile name lists that profile's remote path ("/" is the root).
        // _ftp is the one shared client of the older transfer code (UploadItemsAsync, MoveItemsToRemoteAsync);
        // F5 and F6 use the fuller code, which connects the panel's profile, so nothing sets it.
        private AsyncFtpClient? _ftp;
        private string? _leftFtpProfileName;
        private string? _rightFtpProfileName;
        private string _leftFtpRemotePath = "/";
        private string _rightFtpRemotePath = "/";
        private CancellationTokenSource? _leftListingCancellation;
        private CancellationTokenSource? _rightListingCancellation;

        public FileManagerWindow()
        {
            InitializeComponent();
            // Both panels start in the user profile folder.
            _leftPath = _rightPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _activePanel = LeftPanel;
            LoadDirectory(LeftPanel, _leftPath);
            LoadDirectory(RightPanel, _rightPath);
            // The constructor's loads skip focusing because IsLoaded is still false; focus is set
            // once the window is loaded.
            Loaded += (_, _) => SetActivePanel(LeftPanel);
        }

        /// <summary>
        /// A panel is in FTP mode exactly when its profile name is non-null.
        /// </summary>
        private bool IsFtpPanel(DataGrid panel) =>
            (ReferenceEquals(panel, LeftPanel) ? _leftFtpProfileName : _rightFtpProfileName) != null;

        /// <summary>
        /// The ".." entry is dropped, so commands never act on the parent entry.
        /// </summary>
        private List<FileItem> SelectedItems(DataGrid panel) =>
            panel.SelectedItems.OfType<FileItem>().Where(item => item.Name != "..").ToList();

        /// <summary>
        /// Lists a local folder in the panel, which leaves FTP mode. A folder that is gone gives
        /// way to its nearest parent that exists.
        /// </summary>
        private void LoadDirectory(DataGrid panel, string path)
        {
            // Walks up until a folder exists. If C:\a\b is gone but C:\a exists, C:\a is listed.
            // At a root GetDirectoryName returns null and the loop stops.
            while (!Directory.Exists(path) && IOPath.GetDirectoryName(path) is { } parent)
                path = parent;

            var folder = new DirectoryInfo(path);
            var items = new ObservableCollection<FileItem>();
            try
            {
                if (folder.Parent != null)
                {
                    items.Add(new FileItem
                    {
                        Name = "..",
                        Extension = "<DIR>",
                        FullPath = folder.Parent.FullName,
                        IsDirectory = true,
                        Attributes = FileAttributes.Directory
                    });
                }

                // False sorts before true, so folders come first, then names in ordinal
                // case-insensitive order.
                foreach (var entry in folder.EnumerateFileSystemInfos()
                             .OrderBy(entry => entry is FileInfo)
                             .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var file = entry as FileInfo;
                    items.Add(new FileItem
                    {
                        Name = entry.Name,
                        Extension = file == null ? "<DIR>" : file.Extension,
                        Size = file?.Length.ToString() ?? "",
                        SizeBytes = file?.Length ?? 0,
                        Created = entry.CreationTime.ToString("yyyy-MM-dd HH:mm"),
                        FullPath = entry.FullName,
                        IsDirectory = file == null,
                        Attributes = entry.Attributes
                    });
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, ex.Message, "Files", MessageBoxButton.OK, MessageBoxImage.Warning);
                // On failure the panel keeps its previous path, listing and mode.
                return;
            }

            if (ReferenceEquals(panel, LeftPanel))
            {
                _leftPath = folder.FullName;
                // Clearing the profile name is what takes the panel out of FTP mode.
                _leftFtpProfileName = null;
                _leftItems = items;
                // Bumping the version makes any FTP listing still pending for this panel stale, so
                // it cannot overwrite this local listing.
                ++_leftNavigationVersion;
            }
            else
            {
                _rightPath = folder.FullName;
                _rightFtpProfileName = null;
                _rightItems = items;
                ++_rightNavigationVersion;
            }

            panel.ItemsSource = items;
            ApplySavedSort(panel);
            if (panel.Items.Count > 0) panel.SelectedIndex = 0;
            HighlightActivePanel();
            UpdateSummaries();
            // Focus moves only for the active panel, and only once the window is loaded.
            if (ReferenceEquals(panel, _activePanel) && IsLoaded)
                FocusSelectedRow(panel);
        }

        private void RefreshPanels()
        {
            foreach (var panel in new[] { LeftPanel, RightPanel })
            {
                // Not awaited, so the local panel reloads without waiting for the remote one.
                if (IsFtpPanel(panel))
                    _ = ShowFtpFolderAsync(panel);
                else
                    LoadDirectory(panel, ReferenceEquals(panel, LeftPanel) ? _leftPath : _rightPath);
            }
        }

        private void SetActivePanel(DataGrid panel)
        {
            _activePanel = panel;
            HighlightActivePanel();
            // Skipped when focus is already inside the panel. Otherwise a click would jump to the
            // selected row, and Panel_GotFocus would focus again.
            if (!panel.IsKeyboardFocusWithin)
                FocusSelectedRow(panel);
        }

        /// <summary>Focuses the selected row, so the arrow keys move through the panel at once.</summary>
        private static void FocusSelectedRow(DataGrid panel)
        {
            if (panel.SelectedItem != null)
            {
                panel.ScrollIntoView(panel.SelectedItem);
                // With row virtualization the row may not exist until layout runs; without this
                // ContainerFromItem can return null.
                panel.UpdateLayout();
            }
            // Moving focus Next from the row puts it on a cell. Without a row container the grid
            // itself takes focus.
            if (panel.SelectedItem != null && panel.ItemContainerGenerator.ContainerFromItem(panel.SelectedItem) is DataGridRow row)
                row.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            else
                panel.Focus();
        }

        private void HighlightActivePanel()
        {
            LeftPanel.BorderBrush = ReferenceEquals(_activePanel, LeftPanel) ? ActiveBorder : InactiveBorder;
            RightPanel.BorderBrush = ReferenceEquals(_activePanel, RightPanel) ? ActiveBorder : InactiveBorder;
        }

        private void UpdateSummaries()
        {
            LeftSummary.Text = Summarize(_leftItems, _leftFtpProfileName == null ? _leftPath : "FTP://" + _leftFtpProfileName + _leftFtpRemotePath);
            RightSummary.Text = Summarize(_rightItems, _rightFtpProfileName == null ? _rightPath : "FTP://" + _rightFtpProfileName + _rightFtpRemotePath);
        }

        private static string Summarize(IEnumerable<FileItem> items, string location)
        {
            // Folders carry zero bytes here, so the size total sums files only.
            var entries = items.Where(item => item.Name != "..").ToList();
            return $"{location}    {entries.Count(item => item.IsDirectory)} folders, {entries.Count(item => !item.IsDirectory)} files, " +
                   FormatBytesNice(entries.Sum(item => item.SizeBytes));
        }

        /// <summary>
        /// A click on a column header sorts the panel by it and is kept for the panel's next
        /// listings; folders stay above files.
        /// </summary>
        private void Panel_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marked handled so the DataGrid's own sort does not replace the folder-first order
            // below.
            e.Handled = true;
            var panel = (DataGrid)sender;
            // An unsorted column (null) or a descending one becomes ascending; an ascending one
            // becomes descending.
            var direction = e.Column.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            _savedSorts[panel] = (e.Column.SortMemberPath, direction);
            ApplySavedSort(panel);
        }

        private void ApplySavedSort(DataGrid panel)
        {
            // Until a header is clicked, the order stays as listed.
            if (!_savedSorts.TryGetValue(panel, out var sort) || panel.ItemsSource == null)
                return;
            var view = CollectionViewSource.GetDefaultView(panel.ItemsSource);
            view.SortDescriptions.Clear();
            // Descending on IsDirectory puts true first, so folders stay above files in either
            // direction.
            view.SortDescriptions.Add(new SortDescription(nameof(FileItem.IsDirectory), ListSortDirection.Descending));
            view.SortDescriptions.Add(new SortDescription(sort.Member, sort.Direction));
            // Header arrows are set here because the event was handled.
            foreach (var column in panel.Columns)
                column.SortDirection = column.SortMemberPath == sort.Member ? sort.Direction : null;
        }

        /// <summary>Shows a folder, or a file selected in its folder, in the active panel.</summary>
        private void NavigateCommanderTo(string path)
        {
            // A file path resolves to its folder; a path with no parent and no folder does
            // nothing.
            var folder = Directory.Exists(path) ? path : IOPath.GetDirectoryName(path);
            if (folder == null)
                return;
            LoadDirectory(_activePanel, folder);
            // Matched by exact string; a different case or trailing separator leaves the first row
            // selected.
            var item = _activePanel.Items.OfType<FileItem>().FirstOrDefault(entry => entry.FullPath == path);
            if (item != null)
                _activePanel.SelectedItem = item;
            FocusSelectedRow(_activePanel);
        }

        private void OpenItem(DataGrid panel, FileItem item)
        {
            if (!item.IsDirectory)
                return;
            if (IsFtpPanel(panel))
                _ = OpenFtpFolderAsync(panel, item.FullPath);
            else
                LoadDirectory(panel, item.FullPath);
        }

        private void Panel_GotFocus(object sender, RoutedEventArgs e) => SetActivePanel((DataGrid)sender);

        private void Panel_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var panel = (DataGrid)sender;
            // Double-clicks outside a row, such as on a header, find no row and are ignored.
            if (ItemsControl.ContainerFromElement(panel, e.OriginalSource as DependencyObject) is DataGridRow { Item: FileItem item })
                OpenItem(panel, item);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held WPF reports Key.System and puts the real key in SystemKey; Alt+F7
            // depends on this.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // Handled is set up front and cleared in default, so matched keys such as Tab and
            // Enter never reach the grid.
            e.Handled = true;
            switch (key)
            {
                case Key.Tab:
                    SetActivePanel(ReferenceEquals(_activePanel, LeftPanel) ? RightPanel : LeftPanel);
                    break;
                case Key.Enter when _activePanel.SelectedItem is FileItem item:
                    OpenItem(_activePanel, item);
                    break;
                // At a root there is no ".." entry, so Backspace falls through to default and
                // stays unhandled.
                case Key.Back when _activePanel.Items.OfType<FileItem>().FirstOrDefault(item => item.Name == "..") is { } up:
                    OpenItem(_activePanel, up);
                    break;
                case Key.F2: Rename_Click(sender, e); break;
                case Key.F3: View_Click(sender, e); break;
                case Key.F5: Copy_Click(sender, e); break;
                case Key.F6: Move_Click(sender, e); break;
                case Key.Delete: Delete_Click(sender, e); break;
                // HasFlag also accepts Ctrl with other modifiers, such as Ctrl+Shift+N.
                case Key.N when ctrl: ConnectFtp_Click(sender, e); break;
                case Key.F when ctrl: Search_Click(sender, e); break;
                // Requires Alt alone; Ctrl+Alt+F7 does not match.
                case Key.F7 when Keyboard.Modifiers == ModifierKeys.Alt: Search_Click(sender, e); break;
                case Key.R when ctrl: RefreshPanels(); break;
                default:
                    e.Handled = false;
                    break;
            }
        }

        private void View_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFtpPanel(_activePanel) && _activePanel.SelectedItem is FileItem { IsDirectory: false } item)
                new TextViewerWindow(item.FullPath) { Owner = this }.Show();
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFtpPanel(_activePanel) && _activePanel.SelectedItem is FileItem item)
                ShowRenameDialog(item);
        }

        /// <summary>Delete sends the selection to the Recycle Bin; with Shift it is deleted for good.</summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var items = SelectedItems(_activePanel);
            // Delete does nothing on an FTP panel or with only ".." selected.
            if (IsFtpPanel(_activePanel) || items.Count == 0)
                return;
            var recycle = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            var question = recycle
                ? $"Move {items.Count} item(s) to the Recycle Bin?"
                : $"Delete {items.Count} item(s) permanently?";
            if (MessageBox.Show(this, question, "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                await DeleteItemsAsync(items, recycle, continueOnError: false);
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            if (!IsFtpPanel(_activePanel))
                ShowSearchDialog();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPanels();

        private void Window_Closed(object? sender, EventArgs e)
        {
            // FTP listings check this flag after their await and drop their results.
            _commanderClosed = true;
            _searchCts?.Cancel();
        }

        /// <summary>The size of a file, or of all files under a folder; run off the UI thread.</summary>
        private static long GetLocalTransferSize(FileItem item) =>
            item.IsDirectory
                ? new DirectoryInfo(item.FullPath)
                    .EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Sum(file => file.Length)
                : new FileInfo(item.FullPath).Length;

        internal static string FormatBytesNice(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            var unit = 0;
            // Stops at TB: 1536 gives "1.5 KB", and 2048 TB stays "2048 TB". Negative values stay
            // in bytes.
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Below 1024 the exact integer is printed, e.g. "1023 B".
            return unit == 0 ? $"{bytes} B" : $"{value:0.##} {units[unit]}";
        }

        /// <summary>
        /// Sets or clears only the given bit and keeps the rest.
        /// </summary>
        private static void SetBit(FileAttributes bit, bool on, ref FileAttributes attrs) =>
            attrs = on ? attrs | bit : attrs & ~bit;

        /// <summary>Renames through the shell; false when it failed or was aborted.</summary>
        private bool ShellRename(string from, string to)
        {
            // The shell reads pFrom and pTo as lists ended by an empty entry, hence the double
            // terminator.
            var op = new SHFILEOPSTRUCT
            {
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle,
                wFunc = 4, // FO_RENAME
                pFrom = from + "\0\0",
                pTo = to + "\0\0",
                fFlags = 0x0010 | 0x0400 // FOF_NOCONFIRMATION | FOF_NOERRORUI
            };
            // A zero return alone is not enough; an aborted rename also counts as failure.
            return SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);
    }
}
