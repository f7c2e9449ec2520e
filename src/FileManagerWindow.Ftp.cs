using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FluentFTP;

namespace LandaLia
{
    /// <summary>
    /// The FTP side of the file manager: a panel lists a profile's remote folder over a connection
    /// of its own, and transfers run item by item in a CopyProgressWindow.
    /// </summary>
    public partial class FileManagerWindow : Window
    {
        /// <summary>Connects the active panel to a profile chosen in FtpConnectionSelectorWindow.</summary>
        private async void ConnectFtp_Click(object sender, RoutedEventArgs e)
        {
            var panel = _activePanel;
            var selector = new FtpConnectionSelectorWindow { Owner = this };
            if (selector.ShowDialog() != true || selector.SelectedProfileName is not { } profileName)
                return;

            var isLeft = ReferenceEquals(panel, LeftPanel);
            if (isLeft) _leftFtpProfileName = profileName;
            else _rightFtpProfileName = profileName;
            SetFtpRemotePath(isLeft, "/");
            // A profile that does not connect leaves the panel on its local folder.
            if (!await ShowFtpFolderAsync(panel))
                LoadDirectory(panel, isLeft ? _leftPath : _rightPath);
        }

        /// <summary>Takes the active panel from FTP back to its last local folder.</summary>
        private void Local_Click(object sender, RoutedEventArgs e)
        {
            if (IsFtpPanel(_activePanel))
                LoadDirectory(_activePanel, ReferenceEquals(_activePanel, LeftPanel) ? _leftPath : _rightPath);
        }

        private async void Copy_Click(object sender, RoutedEventArgs e) => await TransferToFtpAsync(move: false);

        private async void Move_Click(object sender, RoutedEventArgs e) => await TransferToFtpAsync(move: true);

        /// <summary>F5 and F6 send the active local panel's selection to the FTP panel beside it.</summary>
        private async Task TransferToFtpAsync(bool move)
        {
            var target = ReferenceEquals(_activePanel, LeftPanel) ? RightPanel : LeftPanel;
            if (IsFtpPanel(_activePanel) || !IsFtpPanel(target))
            {
                MessageBox.Show(this, "Copy and move send the selection of a local panel to an FTP panel: connect the other panel to FTP first.",
                    "Files", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var items = SelectedItems(_activePanel).ToArray();
            if (move) await MoveLocalItemsToFtpAsync(target, items);
            else await CopySelectedFilesToFtpPanelAsync(target, items);
        }

        private bool IsCurrentNetworkLoad(DataGrid panel, int navigationVersion) =>
            navigationVersion == (ReferenceEquals(panel, LeftPanel) ? _leftNavigationVersion : _rightNavigationVersion);

        /// <summary>Lists another remote folder in an FTP panel; on failure the panel keeps its folder.</summary>
        private async Task OpenFtpFolderAsync(DataGrid panel, string remotePath)
        {
            var isLeft = ReferenceEquals(panel, LeftPanel);
            var previous = isLeft ? _leftFtpRemotePath : _rightFtpRemotePath;
            SetFtpRemotePath(isLeft, remotePath);
            if (!await ShowFtpFolderAsync(panel))
                SetFtpRemotePath(isLeft, previous);
        }

        private void SetFtpRemotePath(bool isLeft, string remotePath)
        {
            if (isLeft) _leftFtpRemotePath = remotePath;
            else _rightFtpRemotePath = remotePath;
        }

        /// <summary>
        /// Connects the panel's profile and lists its remote path. False when that failed (the
        /// error is shown); a listing that a newer one of the panel replaced just ends.
        /// </summary>
        private async Task<bool> ShowFtpFolderAsync(DataGrid panel)
        {
            var isLeft = ReferenceEquals(panel, LeftPanel);
            var profileName = (isLeft ? _leftFtpProfileName : _rightFtpProfileName)!;
            var listing = new CancellationTokenSource();
            AsyncFtpClient? ftp = null;
            try
            {
                ftp = await MyApp.FtpConnectionManager.ConnectProfileAsync(profileName) ??
                      throw new InvalidOperationException("The FTP profile was not found.");
                // The panel may have gone back to the local disk while this connected.
                if ((isLeft ? _leftFtpProfileName : _rightFtpProfileName) != profileName)
                    return true;
                // LoadFtpDirectoryAsync cancels the panel's earlier listing before its first await,
                // so this listing's source is stored after that.
                var load = LoadFtpDirectoryAsync(ftp, panel);
                if (isLeft) _leftListingCancellation = listing;
                else _rightListingCancellation = listing;
                await load.WaitAsync(listing.Token);
                if (ReferenceEquals(panel, _activePanel))
                    FocusSelectedRow(panel);
                return true;
            }
            catch (OperationCanceledException) when (listing.IsCancellationRequested)
            {
                return true;
            }
            catch (Exception ex)
            {
                if (!_commanderClosed)
                    MessageBox.Show(this, "FTP listing failed.\n\n" + ex.Message, "FTP", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                ftp?.Dispose();
            }
        }

        /// <summary>
        /// Runs one item's transfer with the progress window's token. False when the item was not
        /// transferred: skipped, cancelled or failed (a failure is shown).
        /// </summary>
        private async Task<bool> RunFtpTransferItemAsync(CopyProgressWindow progressWindow, Func<CancellationToken, Task> transfer)
        {
            var token = progressWindow.CancellationToken;
            try
            {
                await transfer(token);
                return true;
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(progressWindow, ex.Message, "FTP transfer", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private TransferConflictDecision AskTransferConflict(string source, string target, bool isDirectory)
        {
            var window = new TransferConflictWindow(source, target, isDirectory) { Owner = this, Topmost = true };
            window.ShowDialog();
            return window.Decision;
        }

        private static string CombineFtpPath(string directory, string name) => directory.TrimEnd('/') + "/" + name;

        private static string GetFtpParentPath(string path)
        {
            var trimmed = path.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            return slash <= 0 ? "/" : trimmed[..slash];
        }

        /// <summary>Reports an item's upload in the progress window, on top of the work done before it.</summary>
        private static IProgress<FtpProgress> CreateFtpProgress(CopyProgressWindow progressWindow, string name, long itemSize,
            long completedBase, long totalWork) =>
            new Progress<FtpProgress>(progress =>
            {
                var itemDone = Math.Min(itemSize, progress.TransferredBytes);
                var completed = completedBase + itemDone;
                progressWindow.UpdateUI(name, itemDone, itemSize, (int)Math.Max(0, progress.Progress), completed, totalWork,
                    totalWork > 0 ? (int)(completed * 100 / totalWork) : 0);
            });
    }
}
