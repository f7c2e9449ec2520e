/*
 * Moves the chosen local files and folders from the panel opposite an FTP panel into that panel's
 * remote directory, then refreshes both panels. MoveLocalItemsToFtpAsync measures sizes, asks for
 * confirmation and opens one connection for the whole batch. For each item it settles name
 * conflicts, uploads the item and deletes the local copy only once the upload has succeeded.
 * LoadFtpDirectoryAsync then lists the remote directory into the panel, dropping the result if a
 * newer load of that panel has begun. Both methods pick per-side fields (profile, paths, items,
 * navigation counters) by comparing the panel with LeftPanel.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FluentFTP;

namespace LandaLia
{
    public partial class FileManagerWindow : Window
    {
        /// <summary>
        /// ftpPanel is the destination. The items come from the other panel, whose local path is
        /// the source directory.
        /// </summary>
        private async Task MoveLocalItemsToFtpAsync(DataGrid ftpPanel, FileItem[] items)
        {
            var profileName = ReferenceEquals(ftpPanel, LeftPanel) ? _leftFtpProfileName : _rightFtpProfileName;
            var remoteDirectory = ReferenceEquals(ftpPanel, LeftPanel) ? _leftFtpRemotePath : _rightFtpRemotePath;
            var sourceDirectory = ReferenceEquals(ftpPanel, LeftPanel) ? _rightPath : _leftPath;
            // The ".." parent row is never moved. A selection made only of it returns before any
            // dialog or connection.
            var selected = items.Where(item => item.Name != "..").ToArray();
            if (selected.Length == 0) return;

            // Sizes are measured off the UI thread and written back to each item, because the
            // totals and progress below read SizeBytes.
            foreach (var item in selected)
                item.SizeBytes = await Task.Run(() => GetLocalTransferSize(item));

            // Each item counts as at least one unit, as in the loop below, so the work done never
            // passes the total; Max(1, …) keeps the percentage division from dividing by zero.
            var totalWork = Math.Max(1L, selected.Sum(item => Math.Max(1L, item.SizeBytes)));
            // At most seven names are listed. With ten items the list holds seven names plus "…
            // (+3 next)".
            var names = selected.Take(7).Select(item => item.Name).ToList();
            if (selected.Length > 7) names.Add($"… (+{selected.Length - 7} next)");

            // Folders and files are counted apart, and the byte figure sums only the files, though
            // folder sizes were measured too.
            var confirm = new MoveConfirmWindow(
                sourceDirectory,
                "FTP://" + profileName + remoteDirectory,
                selected.Count(item => item.IsDirectory),
                selected.Count(item => !item.IsDirectory),
                FormatBytesNice(selected.Where(item => !item.IsDirectory).Sum(item => item.SizeBytes)),
                names.ToArray())
            {
                Owner = this,
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Only an explicit true result goes on. Closing or cancelling the dialog ends the
            // method before a connection is made.
            if (confirm.ShowDialog() != true) return;

            var otherPanel = ReferenceEquals(ftpPanel, LeftPanel) ? RightPanel : LeftPanel;
            // It stays null until a connection exists, so the finally block knows whether there is
            // anything to close.
            AsyncFtpClient ftp = null;
            var progressWindow = new CopyProgressWindow
            {
                Owner = this,
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            try
            {
                // Errors from the batch are reported inside. The outer finally always closes the
                // progress window and the connection and hands focus back, whatever happened.
                try
                {
                    progressWindow.Show();
                    ftp = await MyApp.FtpConnectionManager.ConnectProfileAsync(profileName);
                    // An unknown profile becomes an error shown in the failure message box.
                    if (ftp == null) throw new InvalidOperationException("FTP profile was not found.");

                    long completedWork = 0;
                    // Sticky choices from the conflict dialog that apply to every later conflict
                    // in this batch.
                    var overwriteAll = false;
                    var skipAll = false;
                    foreach (var item in selected)
                    {
                        // Cancellation is checked before each item. Items already moved stay
                        // moved, and the panels are still reloaded after the loop.
                        if (progressWindow.CancelRequested) break;

                        // Each item counts as at least one unit of work, so empty files and
                        // folders still advance the bar. With sizes 0 and 500, totalWork is 501
                        // and the two items add 1 and 500.
                        var itemSize = Math.Max(1L, item.SizeBytes);
                        // The percentage uses integer math. With 250 of 1000 units done it shows
                        // 25.
                        progressWindow.UpdateUI(item.Name, 0, itemSize, 0, completedWork, totalWork, (int)(completedWork * 100 / totalWork));
                        var remotePath = CombineFtpPath(remoteDirectory, item.Name);
                        var exists = item.IsDirectory
                            ? await ftp.DirectoryExists(remotePath)
                            : await ftp.FileExists(remotePath);

                        // A conflict is only looked for at the exact remote name, as a folder or a
                        // file to match the item.
                        if (exists)
                        {
                            if (skipAll) continue;
                            if (!overwriteAll)
                            {
                                var decision = AskTransferConflict(item.FullPath, "FTP://" + profileName + remotePath, item.IsDirectory);
                                if (decision == TransferConflictDecision.Cancel) break;
                                if (decision == TransferConflictDecision.Skip) continue;
                                if (decision == TransferConflictDecision.SkipAll)
                                {
                                    skipAll = true;
                                    continue;
                                }
                                // A single Overwrite falls through to the upload without setting
                                // overwriteAll, so the next conflict asks again.
                                if (decision == TransferConflictDecision.OverwriteAll) overwriteAll = true;
                            }
                        }

                        // The token is read before the transfer, so the check after a failed item
                        // looks at the token this item ran with.
                        var itemToken = progressWindow.CancellationToken;
                        // The local delete sits inside the transfer, after the upload result is
                        // checked, so a failed upload throws first and the local copy is kept.
                        var moved = await RunFtpTransferItemAsync(progressWindow, async token =>
                        {
                            if (item.IsDirectory)
                            {
                                // Every file result is checked. A single failed entry throws
                                // before Directory.Delete, leaving the whole local tree in place.
                                var results = await ftp.UploadDirectory(item.FullPath, remotePath, FtpFolderSyncMode.Update, FtpRemoteExists.Overwrite, token: token);
                                if (results.Any(result => result.IsFailed))
                                    throw new IOException($"Upload failed: {item.Name}");
                                Directory.Delete(item.FullPath, true);
                            }
                            else
                            {
                                // The true argument lets FluentFTP create missing remote folders
                                // for the target path.
                                var status = await ftp.UploadFile(item.FullPath, remotePath, FtpRemoteExists.Overwrite, true, token: token);
                                if (status == FtpStatus.Failed)
                                    throw new IOException($"Upload failed: {item.Name}");
                                File.Delete(item.FullPath);
                            }
                        });

                        // An item that was not moved adds nothing to completedWork, so a batch
                        // with skips ends short of 100 percent.
                        if (!moved)
                        {
                            if (progressWindow.CancelRequested) break;
                            // A skipped upload leaves the control connection out of step, so the
                            // next item goes over a fresh one.
                            if (itemToken.IsCancellationRequested) { await ftp.Disconnect(); await ftp.Connect(); }
                            continue;
                        }

                        // Work grows only after a move succeeds, by the same minimum-one size used
                        // in totalWork.
                        completedWork += itemSize;
                        progressWindow.UpdateUI(item.Name, itemSize, itemSize, 100, completedWork, totalWork, (int)(completedWork * 100 / totalWork));
                    }

                    // Both panels are refreshed even after a Cancel choice or a cancel request
                    // breaks the loop.
                    await LoadFtpDirectoryAsync(ftp, ftpPanel);
                    LoadDirectory(otherPanel, sourceDirectory);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other error ends the batch at that item. Items before it are already
                    // uploaded and deleted locally.
                    MessageBox.Show(this, "FTP move failed.\n\n" + ex.Message, "FTP Move", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                progressWindow.Close();
                if (ftp != null)
                {
                    // Disconnect errors are swallowed so that Dispose and the panel switch still
                    // run.
                    try { await ftp.Disconnect(); }
                    catch { }
                    ftp.Dispose();
                }
                // Focus goes to the local source panel.
                SetActivePanel(otherPanel);
            }
        }

        /// <summary>
        /// Lists the panel's current remote path through the given client and puts the result in as
        /// the panel's items.
        /// </summary>
        private async Task LoadFtpDirectoryAsync(AsyncFtpClient ftp, DataGrid panel)
        {
            var isLeft = ReferenceEquals(panel, LeftPanel);
            // Taking a new version marks this as the latest load of the panel. An older listing
            // still in flight is cancelled next.
            var navigationVersion = isLeft ? ++_leftNavigationVersion : ++_rightNavigationVersion;
            var previousListingCancellation = isLeft ? _leftListingCancellation : _rightListingCancellation;
            previousListingCancellation?.Cancel();
            panel.IsEnabled = true;
            panel.Cursor = null;
            var remotePath = isLeft ? _leftFtpRemotePath : _rightFtpRemotePath;
            var items = new ObservableCollection<FileItem>();
            var listing = await ftp.GetListing(remotePath);
            // The version taken above lets a listing that a newer navigation has overtaken, or one
            // that arrives after the window closed, be dropped unused.
            if (_commanderClosed || !IsCurrentNetworkLoad(panel, navigationVersion)) return;

            // The root has no parent row. Any other path gets a ".." row pointing at its parent.
            if (remotePath != "/")
            {
                items.Add(new FileItem
                {
                    Name = "..",
                    Extension = "<DIR>",
                    FullPath = GetFtpParentPath(remotePath),
                    IsDirectory = true,
                    Attributes = FileAttributes.Directory
                });
            }

            foreach (var entry in listing)
            {
                // Only files carry a size. Folders and other entry types show an empty size and
                // count as 0 bytes.
                items.Add(new FileItem
                {
                    Name = entry.Name,
                    Extension = entry.Type == FtpObjectType.Directory ? "<DIR>" : Path.GetExtension(entry.Name),
                    Size = entry.Type == FtpObjectType.File ? entry.Size.ToString() : "",
                    SizeBytes = entry.Type == FtpObjectType.File ? entry.Size : 0,
                    Created = entry.Modified.ToString("yyyy-MM-dd HH:mm"),
                    FullPath = entry.FullName,
                    IsDirectory = entry.Type == FtpObjectType.Directory,
                    Attributes = entry.Type == FtpObjectType.Directory ? FileAttributes.Directory : FileAttributes.Normal
                });
            }

            // The per-side collection is replaced, not updated, so code that reads _leftItems or
            // _rightItems sees the new listing.
            if (isLeft) _leftItems = items;
            else _rightItems = items;
            panel.ItemsSource = items;
            ApplySavedSort(panel);
            // The first row is selected only when the listing produced rows.
            if (panel.Items.Count > 0) panel.SelectedIndex = 0;
            HighlightActivePanel();
            UpdateSummaries();
        }
    }
}
