/*
 * Uploads the entries selected in the local panel to the FTP location shown in the other panel. It
 * first sizes each item off the UI thread, then shows a confirmation dialog with counts, total
 * file size and up to seven names. After that it opens a progress window, connects with the
 * panel's profile, and goes through the items one by one: it checks for an existing remote copy,
 * settles any clash through the conflict prompt, and uploads through RunFtpTransferItemAsync,
 * measuring progress in bytes. At the end the FTP panel is reloaded, the connection is closed and
 * focus moves back to the local panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using FluentFTP;

namespace LandaLia
{
    public partial class FileManagerWindow : Window
    {
        private async Task CopySelectedFilesToFtpPanelAsync(DataGrid ftpPanel, FileItem[] items)
        {
            // ftpPanel is the destination grid, and the source folder is the path of the opposite
            // panel; for the left FTP panel, files come from _rightPath.
            string profileName = ftpPanel == LeftPanel ? _leftFtpProfileName : _rightFtpProfileName;
            string remoteDir = ftpPanel == LeftPanel ? _leftFtpRemotePath : _rightFtpRemotePath;
            string sourceDir = ftpPanel == LeftPanel ? _rightPath : _leftPath;

            // The parent-folder entry is dropped, and if nothing else remains the method returns
            // without showing any dialog.
            FileItem[] source = items
                .Where(item => item.Name != "..")
                .ToArray();

            if (source.Length == 0)
                return;

            // Sizes are computed on a worker thread one item at a time and stored on the items, so
            // the confirmation dialog and the progress math both use them.
            foreach (FileItem item in source)
                item.SizeBytes = await Task.Run(() => GetLocalTransferSize(item));

            // Each item counts as at least 1 unit, as in the loop below, so the work done never
            // passes the total; e.g. a selection of three empty files gives totalWork 3.
            long totalWork = Math.Max(1L, source.Sum(item => Math.Max(1L, item.SizeBytes)));
            // The dialog lists at most seven names; for example, ten items show seven names plus a
            // line counting the other three.
            List<string> names = source.Take(7).Select(item => item.Name).ToList();
            if (source.Length > 7)
                names.Add($"… (+{source.Length - 7} next)");

            // Directory and file counts are passed separately, and the size shown adds up plain
            // files only.
            CopyConfirmWindow confirm = new CopyConfirmWindow(
                sourceDir,
                $"FTP://{profileName}{remoteDir}",
                source.Count(item => item.IsDirectory),
                source.Count(item => !item.IsDirectory),
                FormatBytesNice(source.Where(item => !item.IsDirectory).Sum(item => item.SizeBytes)),
                names.ToArray())
            {
                Owner = this,
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // Anything but an explicit OK, including closing the dialog, stops here before any
            // connection is made.
            if (confirm.ShowDialog() != true)
                return;

            AsyncFtpClient? ftp = null;
            CopyProgressWindow progressWindow = new CopyProgressWindow
            {
                Owner = this,
                Topmost = true,
                ShowActivated = true,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            try
            {
                progressWindow.Show();
                // A null client from the manager is turned into an exception, which the general
                // catch below reports in a message box.
                ftp = await MyApp.FtpConnectionManager.ConnectProfileAsync(profileName) ??
                      throw new InvalidOperationException("The selected FTP profile was not found.");

                long completedWork = 0;
                // These flags hold the user's "for all" choices for the remaining items of this
                // run only.
                bool overwriteAll = false;
                bool skipAll = false;

                foreach (FileItem item in source)
                {
                    // Cancel is checked between items; an upload that is already running is
                    // stopped through the token instead.
                    if (progressWindow.CancelRequested)
                        break;

                    long itemWork = Math.Max(1L, item.SizeBytes);
                    // The percentage uses integer math on the running totals; for example, 50 of
                    // 200 work units shows 25.
                    progressWindow.UpdateUI(item.Name, 0, itemWork, 0, completedWork, totalWork,
                        (int)(completedWork * 100 / totalWork));

                    string remotePath = CombineFtpPath(remoteDir, item.Name);
                    bool exists = item.IsDirectory
                        ? await ftp.DirectoryExists(remotePath)
                        : await ftp.FileExists(remotePath);

                    // A plain Overwrite decision, or an earlier OverwriteAll, falls through to the
                    // upload below, which replaces the remote item.
                    if (exists)
                    {
                        if (skipAll)
                            continue;
                        if (!overwriteAll)
                        {
                            TransferConflictDecision decision = AskTransferConflict(
                                item.FullPath, $"FTP://{profileName}{remotePath}", item.IsDirectory);
                            if (decision == TransferConflictDecision.Cancel)
                                break;
                            if (decision == TransferConflictDecision.Skip)
                                continue;
                            if (decision == TransferConflictDecision.SkipAll)
                            {
                                skipAll = true;
                                continue;
                            }
                            if (decision == TransferConflictDecision.OverwriteAll)
                                overwriteAll = true;
                        }
                    }

                    // The token is captured before the upload so that, afterwards, it shows
                    // whether this item's transfer was cancelled.
                    CancellationToken itemToken = progressWindow.CancellationToken;
                    bool transferred = await RunFtpTransferItemAsync(progressWindow, async token =>
                    {
                        if (item.IsDirectory)
                        {
                            // Directories are uploaded recursively in overwrite mode, while files
                            // use createRemoteDir false, so the remote folder is expected to exist
                            // already.
                            await ftp.UploadDirectory(item.FullPath, remotePath,
                                existsMode: FtpRemoteExists.Overwrite, token: token);
                        }
                        else
                        {
                            await ftp.UploadFile(item.FullPath, remotePath,
                                FtpRemoteExists.Overwrite, createRemoteDir: false, token: token);
                        }
                    });

                    if (!transferred)
                    {
                        // Only a cancel of the whole run ends the loop; otherwise the item is left
                        // out of completedWork and the next one is tried.
                        if (progressWindow.CancelRequested)
                            break;
                        // A skipped upload leaves the control connection out of step, so the next
                        // item goes over a fresh one.
                        if (itemToken.IsCancellationRequested)
                        {
                            await ftp.Disconnect();
                            await ftp.Connect();
                        }
                        continue;
                    }

                    completedWork += itemWork;
                    progressWindow.UpdateUI(item.Name, itemWork, itemWork, 100, completedWork, totalWork,
                        (int)(completedWork * 100 / totalWork));
                }

                // The listing is refreshed only when the loop finishes without an exception.
                await LoadFtpDirectoryAsync(ftp, ftpPanel);
            }
            catch (OperationCanceledException)
            {
                // Transfer aborted by user.
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    $"FTP upload failed.\n\n{ex.Message}",
                    "FTP Upload",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                progressWindow.Close();
                if (ftp is not null)
                {
                    // Disconnect errors are swallowed so that closing cannot throw a second error
                    // out of the finally block.
                    try { await ftp.Disconnect(); } catch { }
                    ftp.Dispose();
                }

                // Focus goes back to the source panel whatever the outcome.
                SetActivePanel(ftpPanel == LeftPanel ? RightPanel : LeftPanel);
            }
        }

        /// <summary>
        /// Sequential layout with CharSet.Unicode makes the string fields marshal as wide-character
        /// pointers, in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SERVER_INFO_101
        {
            public int sv101_platform_id;
            public string? sv101_name;
            public int sv101_version_major;
            public int sv101_version_minor;
            public int sv101_type;
            public string? sv101_comment;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string? pFrom;
            public string? pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string? lpszProgressTitle;
        }
    }
}
