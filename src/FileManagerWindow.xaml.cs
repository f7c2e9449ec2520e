/*
 * Builds the file manager's code-only dialogs and runs its long operations on local items. The
 * rename dialog renames a file or folder and, for files, rewrites attributes and timestamps.
 * Uploads and moves send items to the FTP folder shown in the right panel, and a move deletes each
 * local item after it uploads. Deletes either recycle or remove items in batches, and the search
 * dialog walks a folder tree on a worker thread. These methods share the active panel, the two
 * panel paths, the FTP client and the current search's cancellation source. Each long operation
 * shows a progress window and, once done, closes it and refreshes the panels in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using FluentFTP;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataObject = System.Windows.DataObject;
using DatePicker = System.Windows.Controls.DatePicker;
using DataFormats = System.Windows.Forms.DataFormats;
using Grid = System.Windows.Controls.Grid;
using GridLength = System.Windows.GridLength;
using GridUnitType = System.Windows.GridUnitType;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;
using Mouse = System.Windows.Input.Mouse;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using DragDrop = System.Windows.DragDrop;
using FileAttributes = System.IO.FileAttributes;
using FileMode = System.IO.FileMode;
using FileSystemEventArgs = System.IO.FileSystemEventArgs;
using FileSystemEventHandler = System.IO.FileSystemEventHandler;
using FileSystemWatcher = System.IO.FileSystemWatcher;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using SearchOption = System.IO.SearchOption;
using Stopwatch = System.Diagnostics.Stopwatch;
using TextBlock = System.Windows.Controls.TextBlock;
using UIElement = System.Windows.UIElement;

namespace LandaLia
{
    public partial class FileManagerWindow : Window
    {
        // =================================================
        // RENAME / EDIT FILE DIALOG
        // =================================================
        private void ShowRenameDialog(FileItem item)
        {
            // The ".." row is only for navigation and is not a real item, so it gets no dialog.
            if (item.Name == "..")
                return;
            // Read once, because both the layout and the Apply handler branch on it, and folders
            // only get the name row.
            bool isDir = item.IsDirectory;
            var win = new Window
            {
                Title = "Change File Attributes",
                Width = 360,
                Height = 540,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(24, 255, 255, 255))
            };

            // The path is kept before any rename, so Apply always starts from where the item was
            // when the dialog opened, even though it later rewrites item.FullPath.
            string originalPath = item.FullPath;
            var grid = new Grid { Margin = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The rows in use are name (0), section header (1), two rows of attribute boxes (2–3),
            // created (4), modified (5), and the button in the last row.
            for (int i = 0; i < 7; i++) grid.RowDefinitions.Add(new RowDefinition());

            grid.Children.Add(new TextBlock { Text = "Name", Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center });
            // Filled in with the current name. Apply renames only when the trimmed text is
            // non-empty and differs from item.Name.
            var nameBox = new TextBox { Text = item.Name, Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetColumn(nameBox, 1);
            grid.Children.Add(nameBox);

            // Files get the attribute check boxes and the created/modified rows that Apply reads.
            if (!isDir)
            {
                // Attributes and times are read from disk when the dialog is built, so the
                // controls show the file's state at that moment.
                var info = new FileInfo(originalPath);
                // This header is the first StackPanel added to the grid. Apply finds the date
                // groups by their position among StackPanels, so the header must stay ahead of
                // them.
                var header = new StackPanel { Children = { new TextBlock { Text = "❯ Attributes and dates", FontWeight = FontWeights.Bold } } };
                Grid.SetRow(header, 1);
                Grid.SetColumnSpan(header, 2);
                grid.Children.Add(header);
                // Each label carries its letter in parentheses. Apply maps boxes back to flags by
                // looking for "(A)", "(R)", "(H)" or "(S)" in the content, so the labels and those
                // markers must stay in step.
                var letters = new[] { ("Archive (A)", FileAttributes.Archive), ("Read-only (R)", FileAttributes.ReadOnly), ("Hidden (H)", FileAttributes.Hidden), ("System (S)", FileAttributes.System) };
                for (int i = 0; i < letters.Length; i++)
                {
                    var check = new CheckBox { Content = letters[i].Item1, IsChecked = info.Attributes.HasFlag(letters[i].Item2), Margin = new Thickness(0, 0, 0, 6) };
                    // Two boxes per row: i/2 picks the row and i%2 the column. Archive and
                    // Read-only land in row 2, Hidden and System in row 3 (for example i=3 gives
                    // row 3, column 1).
                    Grid.SetRow(check, 2 + i / 2);
                    Grid.SetColumn(check, i % 2);
                    grid.Children.Add(check);
                }
                // Created is added before Modified, so they become StackPanels 1 and 2 among the
                // grid's children, which is what Apply's ElementAt(1) and ElementAt(2) rely on.
                foreach (var (row, label, time) in new[] { (4, "Created", info.CreationTime), (5, "Modified", info.LastWriteTime) })
                {
                    var group = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                    group.Children.Add(new DatePicker { SelectedDate = time.Date, Width = 130 });
                    // The time of day is shown as 24-hour text, such as "14:05:09". Apply parses
                    // it back with TimeSpan.TryParse and adds it to the picked date.
                    group.Children.Add(new TextBox { Text = time.ToString("HH:mm:ss"), Width = 70, Margin = new Thickness(6, 0, 0, 0) });
                    AddRow(grid, row, label, group);
                }
            }

            var saveBtn = new Button { Content = "💾 Apply", Width = 140, Height = 36 };
            saveBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            saveBtn.ToolTip = "Save changes to the selected file";
            // The grid defines only seven rows. WPF places an element whose row index is past the
            // end in the last defined row, so the button sits in row 6.
            Grid.SetRow(saveBtn, 16);
            Grid.SetColumn(saveBtn, 1);
            grid.Children.Add(saveBtn);

            saveBtn.Click += (_, __) =>
            {
                try
                {
                    // Surrounding spaces are dropped, and an empty result means the name is kept.
                    string finalName = nameBox.Text.Trim();
                    string targetFullPath = originalPath;
                    if (!string.IsNullOrEmpty(finalName) && finalName != item.Name)
                    {
                        // The new name is combined with the original item's parent folder, so a
                        // plain name keeps the item in the same folder.
                        string parent = IOPath.GetDirectoryName(originalPath) ?? "";
                        string targetPath = IOPath.Combine(parent, finalName);
                        if (isDir)
                        {
                            // Folders are renamed through ShellRename, which reports failure as
                            // false. The dialog then stays open and nothing else is applied.
                            if (!ShellRename(originalPath, targetPath))
                            {
                                MessageBox.Show("❌ Cannot rename folder. It may be open.");
                                return;
                            }
                        }
                        else
                        {
                            // File.Move throws when the target already exists. The catch below
                            // shows the error and leaves the dialog open.
                            File.Move(originalPath, targetPath);
                        }
                        // Every later step works on the new path, because after a rename the
                        // original path no longer exists.
                        targetFullPath = targetPath;
                    }

                    // Files only: attributes + timestamps. Folders only get renamed (done above).
                    if (!isDir)
                    {
                        // The file's current attributes are the starting point, so flags without a
                        // box here carry over. Each box's state is handed to SetBit together with
                        // its flag.
                        var targetAttr = File.GetAttributes(targetFullPath);
                        // For files, the four attribute boxes are the only CheckBoxes that are
                        // direct children of the grid, so this loop sees exactly them.
                        foreach (var check in grid.Children.OfType<CheckBox>())
                        {
                            if (check.Content.ToString()!.Contains("(A)")) SetBit(FileAttributes.Archive, check.IsChecked == true, ref targetAttr);
                            if (check.Content.ToString()!.Contains("(R)")) SetBit(FileAttributes.ReadOnly, check.IsChecked == true, ref targetAttr);
                            if (check.Content.ToString()!.Contains("(H)")) SetBit(FileAttributes.Hidden, check.IsChecked == true, ref targetAttr);
                            if (check.Content.ToString()!.Contains("(S)")) SetBit(FileAttributes.System, check.IsChecked == true, ref targetAttr);
                        }
                        // A single write applies all four attribute choices together.
                        File.SetAttributes(targetFullPath, targetAttr);

                        // Index 1 skips the header StackPanel at index 0; the order in which the
                        // panels were added fixes this mapping.
                        var createGroup = grid.Children.OfType<StackPanel>().ElementAt(1);
                        var cDate = createGroup.Children[0] as DatePicker;
                        var cTime = createGroup.Children[1] as TextBox;
                        var modGroup = grid.Children.OfType<StackPanel>().ElementAt(2);
                        var mDate = modGroup.Children[0] as DatePicker;
                        var mTime = modGroup.Children[1] as TextBox;

                        // A timestamp is left unchanged when no date is picked or the time text
                        // does not parse, such as "abc". Text "9:30" parses to 09:30:00, so a pick
                        // of 6 Jun sets 6 Jun 09:30:00.
                        if (cDate != null && cDate.SelectedDate.HasValue && TimeSpan.TryParse(cTime?.Text, out var cSpan))
                            File.SetCreationTime(targetFullPath, cDate.SelectedDate.Value.Date + cSpan);
                        if (mDate != null && mDate.SelectedDate.HasValue && TimeSpan.TryParse(mTime?.Text, out var mSpan))
                            File.SetLastWriteTime(targetFullPath, mDate.SelectedDate.Value.Date + mSpan);
                    }

                    // The in-memory item is kept in step with the disk, so the name and path stay
                    // correct until the panel reloads. An empty name renamed nothing, so the item
                    // keeps its name.
                    if (targetFullPath != originalPath)
                    {
                        item.Name = finalName;
                        item.FullPath = targetFullPath;
                    }

                    // The active panel's path is read now, so the reload lists whatever folder
                    // that panel shows when Apply is pressed.
                    var currentPath = _activePanel == LeftPanel ? _leftPath : _rightPath;
                    LoadDirectory(_activePanel, currentPath);
                    // The window closes only after every step succeeded. Any exception skips this
                    // line and keeps the dialog up for another attempt.
                    win.Close();
                }
                catch (Exception ex)
                {
                    // Work done before the error stays done; for example, a rename that succeeded
                    // before a failing attribute write is not undone.
                    MessageBox.Show("Error:\n" + ex.Message);
                }
            };

            win.Content = grid;
            // ShowDialog blocks until the window closes, whether through Apply or by the user.
            win.ShowDialog();
        }


        /// <summary>
        /// Uploads local items into the remote folder of the right panel with one shared progress
        /// window. It returns true only when the loop ran through without a cancel or an exception.
        /// </summary>
        private async Task<bool> UploadItemsAsync(List<FileItem> items)
        {
            // The client is read into a local once, so the whole run uses the same connection even
            // if _ftp is replaced meanwhile.
            var ftp = _ftp;
            if (items == null || items.Count == 0 || ftp == null)
                return false;

            var progressWindow = new CopyProgressWindow
            {
                Owner = this
            };
            progressWindow.Show();

            try
            {
                // Sizes are summed on a worker thread, item by item, before any transfer, so the
                // progress total is fixed up front and large trees are measured without freezing
                // the UI.
                long totalWork = 0;
                foreach (var item in items)
                    totalWork += await Task.Run(() => GetLocalTransferSize(item));

                long completedWork = 0;

                foreach (var item in items)
                {
                    // The right panel is the remote side. Each item keeps its local name under
                    // _rightPath, joined by CombineFtpPath.
                    string remotePath = CombineFtpPath(_rightPath, item.Name);
                    progressWindow.SetCurrentFile(item.Name);

                    async Task UploadCurrentAsync(bool resume)
                    {
                        // completedWork is passed by value when the progress reporter is created,
                        // so this item's reports start from the work the earlier items finished.
                        IProgress<FtpProgress> progress = CreateFtpProgress(progressWindow, item.Name, item.SizeBytes, completedWork, totalWork);
                        if (item.IsDirectory)
                        {
                            // Mirror mode makes the remote folder match the local one; in
                            // FluentFTP it also deletes remote files that have no local
                            // counterpart.
                            await ftp!.UploadDirectory(
                                item.FullPath,
                                remotePath,
                                FtpFolderSyncMode.Mirror,
                                resume ? FtpRemoteExists.AddToEnd : FtpRemoteExists.Overwrite,
                                FtpVerify.None,
                                null,
                                progress,
                                progressWindow.CancellationToken);
                            return;
                        }

                        await ftp!.UploadFile(
                            item.FullPath,
                            remotePath,
                            resume ? FtpRemoteExists.AddToEnd : FtpRemoteExists.Overwrite,
                            createRemoteDir: true,
                            token: progressWindow.CancellationToken,
                            verifyOptions: FtpVerify.None,
                            progress: progress);
                    }

                    // Called with resume false, so existing remote files are overwritten rather
                    // than appended to.
                    await UploadCurrentAsync(resume: false);
                    // Measured again after the transfer and added to the running total that the
                    // next item's progress starts from.
                    completedWork += GetLocalTransferSize(item);

                    // Cancel is checked only between items here. A cancel during a transfer
                    // reaches FluentFTP through the token and surfaces as
                    // OperationCanceledException, which returns false.
                    if (progressWindow.CancelRequested)
                        break;
                }

                // A cancel requested during the last item still yields false.
                return !progressWindow.CancelRequested;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Upload failed: " + ex.Message);
                return false;
            }
            finally
            {
                progressWindow.Close();
                // Runs on every exit path, so the panels show what reached the server even after
                // an error or a cancel.
                RefreshPanels();
            }
        }

        /// <summary>
        /// Same flow as the upload, but each local item is deleted once its upload is confirmed. It
        /// returns true only if the loop completed without a cancel or an exception.
        /// </summary>
        private async Task<bool> MoveItemsToRemoteAsync(List<FileItem> items)
        {
            var ftp = _ftp;
            if (items == null || items.Count == 0 || ftp == null)
                return false;

            var progressWindow = new CopyProgressWindow
            {
                Owner = this
            };
            progressWindow.Show();

            try
            {
                long totalWork = 0;
                foreach (var item in items)
                    totalWork += await Task.Run(() => GetLocalTransferSize(item));

                long completedWork = 0;

                foreach (var item in items)
                {
                    string remotePath = CombineFtpPath(_rightPath, item.Name);
                    progressWindow.SetCurrentFile(item.Name);

                    async Task MoveCurrentAsync(bool resume)
                    {
                        IProgress<FtpProgress> progress = CreateFtpProgress(progressWindow, item.Name, item.SizeBytes, completedWork, totalWork);
                        if (item.IsDirectory)
                        {
                            // The per-file results are kept so that a partial folder failure can
                            // stop the local delete below.
                            var results = await ftp!.UploadDirectory(
                                item.FullPath,
                                remotePath,
                                FtpFolderSyncMode.Mirror,
                                resume ? FtpRemoteExists.AddToEnd : FtpRemoteExists.Overwrite,
                                FtpVerify.None,
                                null,
                                progress,
                                progressWindow.CancellationToken);
                            // Cancel is checked before the results, so a canceled folder is never
                            // deleted locally, even if every file sent so far succeeded.
                            if (progressWindow.CancelRequested)
                                throw new OperationCanceledException();
                            if (results.Any(result => result.IsFailed))
                                throw new IOException($"Upload failed: {item.Name}");
                            // The recursive delete removes the whole local tree only after every
                            // result of the mirror upload succeeded.
                            Directory.Delete(item.FullPath, true);
                            return;
                        }

                        var status = await ftp!.UploadFile(
                            item.FullPath,
                            remotePath,
                            resume ? FtpRemoteExists.AddToEnd : FtpRemoteExists.Overwrite,
                            createRemoteDir: true,
                            token: progressWindow.CancellationToken,
                            verifyOptions: FtpVerify.None,
                            progress: progress);
                        // The same guard applies to files: the local copy is deleted only after an
                        // uninterrupted upload that did not fail.
                        if (progressWindow.CancelRequested)
                            throw new OperationCanceledException();
                        if (status == FtpStatus.Failed)
                            throw new IOException($"Upload failed: {item.Name}");
                        File.Delete(item.FullPath);
                    }

                    // Measured before the move deletes the item.
                    long itemWork = GetLocalTransferSize(item);
                    await MoveCurrentAsync(resume: false);
                    // Adds the size taken before the move, because after the move the local item
                    // is gone and can no longer be measured.
                    completedWork += itemWork;

                    if (progressWindow.CancelRequested)
                        break;
                }

                return !progressWindow.CancelRequested;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Items moved before the failure stay moved: they are on the server and gone
                // locally. The failing item is kept locally.
                MessageBox.Show("Move failed: " + ex.Message);
                return false;
            }
            finally
            {
                progressWindow.Close();
                RefreshPanels();
            }
        }

        // =================================================
        // DELETE / RECYCLE
        // =================================================
        private async Task DeleteItemsAsync(List<FileItem> items, bool recycle, bool continueOnError)
        {
            // A null or empty list returns at once without opening a progress window.
            if (items == null || items.Count == 0)
                return;

            var win = new DeleteProgressWindow
            {
                Owner = this
            };
            win.Show();

            long deleted = 0;
            try
            {
                // Chunk cuts the list into batches of at most 100; for example, 250 items give
                // 100, 100 and 50. On the recycle path, cancel is checked only here, between
                // batches.
                foreach (FileItem[] batch in items.Chunk(100))
                {
                    if (win.CancelRequested)
                        break;

                    if (recycle)
                    {
                        // The window handle is read on the UI thread, because a WPF window may not
                        // be accessed from the worker thread that makes the shell call. The shell
                        // uses it as the owner of its own dialogs.
                        nint recycleOwner = new WindowInteropHelper(this).Handle;
                        await Task.Run(() =>
                        {
                            // pFrom must hold null-terminated paths followed by one extra null.
                            // Joining with "\0" and adding "\0\0" builds that list; for two items
                            // it is "a\0b\0\0".
                            var op = new SHFILEOPSTRUCT
                            {
                                hwnd = recycleOwner,
                                wFunc = 3, // FO_DELETE
                                pFrom = string.Join("\0", batch.Select(i => i.FullPath)) + "\0\0",
                                fFlags = 0x0040 | 0x0010 | 0x4000, // FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_WANTNUKEWARNING
                                lpszProgressTitle = "Move to Recycle Bin"
                            };
                            int result = SHFileOperation(ref op);
                            // If the user aborts in the shell's own UI, the whole delete ends as a
                            // cancel, which the catch below ignores without a message.
                            if (op.fAnyOperationsAborted)
                                throw new OperationCanceledException();
                            // A nonzero result ends the loop with a message. Batches recycled
                            // earlier stay in the Recycle Bin.
                            if (result != 0)
                                throw new IOException($"Windows could not recycle all selected items (code {result}).");
                        });
                        // The whole batch is counted, since the shell call gives no per-item
                        // count.
                        deleted += batch.Length;
                    }
                    else
                    {
                        // The count before this batch turns the per-item callback into a running
                        // total: on the second batch before is 100, so a callback count of 5 is
                        // shown as 105.
                        long before = deleted;
                        await Task.Run(() => CommanderFileOperations.Delete(
                            batch.Select(i => i.FullPath),
                            continueOnError,
                            () =>
                            {
                                // This callback runs on the worker thread, so waiting out a pause
                                // blocks only that thread and not the UI. Its return value tells
                                // the delete routine whether to stop.
                                if (win.PauseRequested)
                                    win.WaitWhilePausedAsync().GetAwaiter().GetResult();
                                return win.CancelRequested;
                            },
                            (name, count) => win.UpdateDeleted(name, before + count),
                            win.ConsumeSkipCurrent));
                        deleted += batch.Length;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                MessageBox.Show("Delete failed: " + ex.Message);
            }
            finally
            {
                win.Close();
                // Panels reload in every case, so items already removed disappear from both lists.
                RefreshPanels();
            }
        }

        /// <summary>
        /// Places the control in column 1 of the given row and a plain label in column 0 of the
        /// same row.
        /// </summary>
        private void AddRow(Grid grid, int row, string label, UIElement control)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);

            var labelBlock = new TextBlock { Text = label, Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center };

            Grid.SetRow(labelBlock, row);
            grid.Children.Add(labelBlock);
        }

        // =================================================
        // SEARCH FILES WINDOW
        // =================================================
        private void ShowSearchDialog()
        {
            // Builds the search dialog in code, wires its buttons and keys to StartSearch, and
            // blocks with ShowDialog until it closes.
            var dlg = new Window
            {
                Title = "🔍 Search Files",
                Width = 720,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this
            };

            var root = new Grid { Margin = new Thickness(10) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rows size to their content except row 9, the results grid, which takes the remaining
            // height as the window grows.
            for (int i = 0; i < 11; i++) root.RowDefinitions.Add(new RowDefinition { Height = i == 9 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

            root.Children.Add(new TextBlock { Text = "Search for", Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center });
            var searchBox = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            Grid.SetColumn(searchBox, 1);
            root.Children.Add(searchBox);

            // Limit file types row
            var extBox = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
            // Takes a comma-separated list of extensions, such as "txt, .log", which StartSearch
            // normalizes.
            AddRow(root, 1, "Limit to files", extBox);

            // File/Folder type checkboxes
            var chkFiles = new CheckBox { Content = "Search Files", IsChecked = true, Margin = new Thickness(0, 0, 14, 6), VerticalAlignment = VerticalAlignment.Center };
            var chkDirs = new CheckBox { Content = "Search Directories", IsChecked = true, Margin = new Thickness(0, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var typesPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            typesPanel.Children.Add(chkFiles);
            typesPanel.Children.Add(chkDirs);
            Grid.SetRow(typesPanel, 2);
            Grid.SetColumn(typesPanel, 1);
            root.Children.Add(typesPanel);

            // Grid Header line
            var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
            headerPanel.Children.Add(new TextBlock { Text = "❯ ", FontSize = 11.5, Foreground = System.Windows.Media.Brushes.Green });
            headerPanel.Children.Add(new TextBlock { Text = "Recursively search inside:", FontSize = 11.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetRow(headerPanel, 3);
            Grid.SetColumn(headerPanel, 0);
            Grid.SetColumnSpan(headerPanel, 2);
            root.Children.Add(headerPanel);

            // Create pickers
            DatePicker createdFrom = new DatePicker(), createdTo = new DatePicker();
            // The pickers are created here rather than inside CreateFromToRow, so this method can
            // pass them to StartSearch, which reads their SelectedDate.
            AddRow(root, 4, "Created between\n(Eg. Jun 6, 2025)", CreateFromToRow(createdFrom, createdTo));

            DatePicker modFrom = new DatePicker(), modTo = new DatePicker();
            AddRow(root, 5, "Last modified between", CreateFromToRow(modFrom, modTo));

            var ctrlSize = new Grid();
            ctrlSize.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ctrlSize.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ctrlSize.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ctrlSize.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Both size bounds are typed in megabytes; StartSearch converts them to bytes.
            var sizeFrom = new TextBox { Width = 75, Margin = new Thickness(0, 0, 8, 6) };
            ctrlSize.Children.Add(sizeFrom);

            var sizeFromUnit = new TextBlock { Text = "MB", Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(sizeFromUnit, 1);
            ctrlSize.Children.Add(sizeFromUnit);

            var sizeTo = new TextBox { Width = 75, Margin = new Thickness(0, 0, 8, 6) };
            Grid.SetColumn(sizeTo, 2);
            ctrlSize.Children.Add(sizeTo);

            var sizeToUnit = new TextBlock { Text = "MB", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(sizeToUnit, 3);
            ctrlSize.Children.Add(sizeToUnit);

            AddRow(root, 6, "Size", ctrlSize);

            root.Children.Add(new TextBlock { Text = "Store results in:", Margin = new Thickness(0, 0, 6, 6), VerticalAlignment = VerticalAlignment.Center });
            var resultsBox = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
            resultsBox.Items.Add("Directory System");
            resultsBox.Items.Add("In-Memory");
            resultsBox.SelectedIndex = 0;
            Grid.SetRow(resultsBox, 7);
            Grid.SetColumn(resultsBox, 1);
            root.Children.Add(resultsBox);

            var buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 8) };
            var searchBtn = new Button { Content = "🔍 Start Search", Width = 120, Height = 32, Margin = new Thickness(0, 0, 10, 0) };
            var cancelBtn = new Button { Content = "⏹ Cancel", Width = 90, Height = 32, IsEnabled = false };
            searchBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            cancelBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            buttonPanel.Children.Add(searchBtn);
            buttonPanel.Children.Add(cancelBtn);
            Grid.SetRow(buttonPanel, 8);
            Grid.SetColumn(buttonPanel, 1);
            root.Children.Add(buttonPanel);

            // The collection is bound to the grid, so results added through the dispatcher appear
            // while the search is still running.
            var results = new ObservableCollection<SearchResult>();
            var resultsGrid = new System.Windows.Controls.DataGrid { ItemsSource = results, IsReadOnly = true, MinHeight = 220, Margin = new Thickness(0, 6, 0, 8), AutoGenerateColumns = false, ColumnWidth = System.Windows.Controls.DataGridLength.SizeToCells };
            resultsGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Name", Binding = new System.Windows.Data.Binding("Name") });
            resultsGrid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = "Path", Binding = new System.Windows.Data.Binding("Path") });
            Grid.SetRow(resultsGrid, 9);
            Grid.SetColumn(resultsGrid, 1);
            Grid.SetColumnSpan(resultsGrid, 2);
            root.Children.Add(resultsGrid);

            var statusText = new TextBlock { Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) };
            Grid.SetRow(statusText, 10);
            Grid.SetColumn(statusText, 1);
            Grid.SetColumnSpan(statusText, 2);
            root.Children.Add(statusText);

            // The base path is read at click time, so each search starts in the folder the active
            // panel shows at that moment.
            searchBtn.Click += async (_, __) => await StartSearch(basePath: _activePanel == LeftPanel ? _leftPath : _rightPath, searchBox, extBox, chkFiles, chkDirs, createdFrom, createdTo, modFrom, modTo, sizeFrom, sizeTo, results, statusText, cancelBtn, searchBtn);
            // Canceling signals the current source. The running search notices at its next entry,
            // and its catch writes the final status.
            cancelBtn.Click += (_, __) => { _searchCts?.Cancel(); statusText.Text = "Canceling..."; };

            // Hitting Enter in Search-For box triggers search
            searchBox.KeyDown += async (s, e) => { if (e.Key == Key.Enter) { await StartSearch(basePath: _activePanel == LeftPanel ? _leftPath : _rightPath, searchBox, extBox, chkFiles, chkDirs, createdFrom, createdTo, modFrom, modTo, sizeFrom, sizeTo, results, statusText, cancelBtn, searchBtn); e.Handled = true; } };

            // A double-click on a result closes the dialog and sends the commander to that
            // result's path.
            resultsGrid.PreviewMouseDoubleClick += (s, e) => { if (resultsGrid.SelectedItem is SearchResult sr) { dlg.Close(); NavigateCommanderTo(sr.Path); } };

            // Focus searchbox on load
            dlg.Loaded += (_, __) => { searchBox.Focus(); searchBox.CaretIndex = searchBox.Text.Length; };
            // Enter in the extension box starts a search, the same as Enter in the name box.
            extBox.KeyDown += async (s, e) => { if (e.Key == Key.Enter) { await StartSearch(basePath: _activePanel == LeftPanel ? _leftPath : _rightPath, searchBox, extBox, chkFiles, chkDirs, createdFrom, createdTo, modFrom, modTo, sizeFrom, sizeTo, results, statusText, cancelBtn, searchBtn); e.Handled = true; } };

            dlg.Content = root;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Lays out one row's from and to pickers side by side. The caller keeps its own references
        /// to the pickers, so the returned grid serves only as layout.
        /// </summary>
        private Grid CreateFromToRow(DatePicker from, DatePicker to)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var btn = new Button { Content = "...", FontSize = 10, Width = 28, Height = 20, Margin = new Thickness(0, 0, 6, 6) };
            var chkRelative = new CheckBox { Margin = new Thickness(0, 8, 0, 0), VerticalAlignment = VerticalAlignment.Center };

            Grid.SetColumn(chkRelative, 3);
            grid.Children.Add(chkRelative);
            Grid.SetColumn(btn, 2);
            grid.Children.Add(btn);
            Grid.SetColumn(from, 0);
            grid.Children.Add(from);
            Grid.SetColumn(to, 1);
            grid.Children.Add(to);

            return grid;
        }

        /// <summary>
        /// Runs one recursive search below basePath on a worker thread and streams the matches into
        /// results. It replaces any search already running.
        /// </summary>
        private async Task StartSearch(string basePath, TextBox searchBox, TextBox extBox, CheckBox chkFiles, CheckBox chkDirs, DatePicker? createdFrom, DatePicker? createdTo, DatePicker? modFrom, DatePicker? modTo, TextBox sizeFrom, TextBox sizeTo, ObservableCollection<SearchResult> results, TextBlock statusText, Button cancelBtn, Button searchBtn)
        {
            // We allow blank Search For box if filters (like type, size, date) are set!
            _searchCts?.Cancel();

            // The criteria are read once on the UI thread; the worker sees only these copies,
            // never the controls.
            string text = searchBox.Text.ToLower().Trim();
            string extFilter = extBox.Text.Trim().ToLower();
            bool doFiles = chkFiles.IsChecked == true;
            bool doDirs = chkDirs.IsChecked == true;

            DateTime? cFrom = createdFrom?.SelectedDate, cTo = createdTo?.SelectedDate;
            DateTime? mFrom = modFrom?.SelectedDate, mTo = modTo?.SelectedDate;

            // Megabytes become bytes; for example, "1.5" gives 1.5 × 1024 × 1024 = 1,572,864. Text
            // that does not parse, including an empty box, leaves that bound off, and parsing
            // follows the current culture.
            double? sizeMin = double.TryParse(sizeFrom.Text, out double sf) ? sf * 1024 * 1024 : null;
            double? sizeMax = double.TryParse(sizeTo.Text, out double st) ? st * 1024 * 1024 : null;

            // Any filter makes a blank name acceptable; for example, only a minimum size of 10
            // lists every file of 10 MB or more.
            bool allowEmptyName = !string.IsNullOrWhiteSpace(extFilter) || cFrom.HasValue || cTo.HasValue || mFrom.HasValue || mTo.HasValue || sizeMin.HasValue || sizeMax.HasValue;

            // Nothing starts when both the name and all filters are empty. The previous search was
            // still canceled above, and since no new source replaced it, that search's finally
            // resets the buttons.
            if (string.IsNullOrWhiteSpace(text) && !allowEmptyName)
                return;

            // Each search that passes the checks above gets its own source, so a search that a newer
            // one replaced can tell that it is no longer the current one.
            _searchCts = new CancellationTokenSource();
            var token = _searchCts.Token;

            results.Clear();
            statusText.Text = "Searching...";
            cancelBtn.IsEnabled = true;
            // The start button stays disabled until this search, if it is still the current one,
            // finishes.
            searchBtn.IsEnabled = false;
            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                await Task.Run(() =>
                {
                    // The enumerator handles recursion and skips inaccessible folders instead of
                    // throwing. Entries marked System, and reparse points such as junctions and
                    // symbolic links, are left out, which also keeps the walk from following links
                    // into loops.
                    var options = new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        ReturnSpecialDirectories = false,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
                    };

                    foreach (var path in Directory.EnumerateFileSystemEntries(basePath, "*", options))
                    {
                        // Checked for every entry, so a cancel takes effect on the next entry
                        // enumerated.
                        token.ThrowIfCancellationRequested();

                        try
                        {
                            // The enumerator yields only paths, so each one is checked on disk to
                            // tell folders from files.
                            bool isDir = Directory.Exists(path);
                            if (isDir && !doDirs) continue;
                            if (!isDir && !doFiles) continue;

                            FileInfo? fi = null;
                            if (!isDir)
                            {
                                fi = new FileInfo(path);
                                // The lower bounds compare full times against midnight of the
                                // picked day, so the whole first day is included.
                                if (cFrom.HasValue && fi.CreationTime < cFrom.Value) continue;
                                // SelectedDate has no time of day, so the upper bound compares
                                // days and takes in the whole chosen day.
                                if (cTo.HasValue && fi.CreationTime.Date > cTo.Value) continue;
                                if (mFrom.HasValue && fi.LastWriteTime < mFrom.Value) continue;
                                if (mTo.HasValue && fi.LastWriteTime.Date > mTo.Value) continue;
                                // Both size bounds are inclusive and are compared in bytes against
                                // the file's length.
                                if (sizeMin.HasValue && fi.Length < sizeMin.Value) continue;
                                if (sizeMax.HasValue && fi.Length > sizeMax.Value) continue;
                            }

                            // Only the last path segment is matched, so a matching folder name in
                            // the path does not make every file inside it match.
                            string name = Path.GetFileName(path);
                            if (!allowEmptyName && string.IsNullOrWhiteSpace(text)) continue;
                            // A case-insensitive substring match: "rep" matches "Report.docx".
                            if (!string.IsNullOrWhiteSpace(text) && !name.Contains(text, StringComparison.OrdinalIgnoreCase)) continue;

                            // The extension list applies to files only; folders pass it untouched.
                            if (!string.IsNullOrWhiteSpace(extFilter) && !isDir)
                            {
                                var exts = extFilter.Split(',', StringSplitOptions.RemoveEmptyEntries);
                                bool ok = false;
                                foreach (var ext in exts)
                                {
                                    string e = ext.Trim().ToLower();
                                    // Each entry gets a leading dot, so "txt" and ".TXT" both mean
                                    // ".txt". A file is kept if its name ends with any listed
                                    // entry.
                                    if (!e.StartsWith(".")) e = "." + e;
                                    if (name.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                                    {
                                        ok = true; break;
                                    }
                                }
                                if (!ok) continue;
                            }

                            // Folders get size 0 and their own times. The date and size filters
                            // above apply only to files.
                            var dirInfo = isDir ? new DirectoryInfo(path) : null;
                            var item = isDir
                                ? new SearchResult { Name = name, Path = path, Icon = "📁", IsDirectory = true, Created = dirInfo!.CreationTime.ToString("yyyy-MM-dd HH:mm"), Modified = dirInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), Size = 0 }
                                : new SearchResult { Name = name, Path = path, Icon = "📄", IsDirectory = false, Created = fi!.CreationTime.ToString("yyyy-MM-dd HH:mm"), Modified = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), Size = fi.Length };

                            // The result is added through the dispatcher, because the collection
                            // is bound to the grid and must change on the UI thread. A search that
                            // was canceled or replaced adds nothing more, so its queued results
                            // never mix into a newer search's list.
                            Dispatcher.BeginInvoke(() => { if (!token.IsCancellationRequested) results.Add(item); });
                        }
                        catch { }
                    }
                }, token);
            }
            catch (OperationCanceledException)
            {
                // A search that a newer one replaced leaves the status and buttons to that one.
                if (_searchCts.Token == token)
                    statusText.Text = "Canceled.";
            }
            catch (Exception ex)
            {
                // A base folder that is gone, for example, ends the search with the error.
                MessageBox.Show("Search failed: " + ex.Message);
            }
            finally
            {
                sw.Stop();
                // Only the current search restores the buttons and writes the summary; a search
                // that a newer one replaced leaves both alone.
                if (_searchCts.Token == token)
                {
                    cancelBtn.IsEnabled = false;
                    searchBtn.IsEnabled = true;
                    // A canceled search keeps the "Canceled." status that the catch set.
                    if (!token.IsCancellationRequested)
                        statusText.Text = $"Finished: {results.Count} results, {sw.ElapsedMilliseconds} ms";
                }
            }
        }
    }
}
