/*
 * Runs a WPF window that collects an ordered list of media files and lets the user pick an
 * operation: convert, extract audio, cut, merge, split or remove audio. It also takes format and
 * codec settings and hands the work to a MediaConverterService. Choosing an operation rebuilds the
 * visible settings panels and the output format list, and that list's selection then picks default
 * codecs. The Start button validates input, creates a fresh cancellation source, dispatches to one
 * Run method per operation and reports success, cancellation or failure. Single-file operations
 * read only the first list entry, while merges use the whole list in displayed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace LandaLia.MediaTools
{
    public partial class MediaConverterWindow : Window
    {
        /// <summary>
        /// One service instance serves the window's whole lifetime; its events are subscribed in
        /// the constructor and removed again when the window closes.
        /// </summary>
        private readonly MediaConverterService _mediaConverter;
        /// <summary>
        /// Bound to the list box, so adding, removing or reordering here updates the UI directly.
        /// Index 0 is the input for every single-file operation, and the order is the join order
        /// for merges.
        /// </summary>
        private readonly ObservableCollection<string> _inputFiles = new();

        /// <summary>
        /// Replaced for each started operation and cancelled from the Cancel button or on window
        /// close; null until the first operation starts.
        /// </summary>
        private CancellationTokenSource? _operationCancellation;
        private MediaFileInfo? _selectedMediaInfo;

        /// <summary>
        /// Set and cleared only by SetOperationRunning; it makes a second Start click while an
        /// operation runs do nothing.
        /// </summary>
        private bool _operationRunning;

        public MediaConverterWindow()
        {
            InitializeComponent();
            CustomWindowTheme.Apply(this);

            _mediaConverter = new MediaConverterService();
            InputFilesListBox.ItemsSource = _inputFiles;

            // Both handlers are removed in the Closed handler so the service no longer calls into
            // a closed window.
            _mediaConverter.ProgressChanged += MediaConverter_ProgressChanged;
            _mediaConverter.LogReceived += MediaConverter_LogReceived;

            Loaded += MediaConverterWindow_Loaded;
            Closed += MediaConverterWindow_Closed;
        }

        /// <summary>
        /// Performs setup that needs the loaded visual tree: selects the first operation, restyles
        /// every combo box, sets a default output folder and builds the operation-specific
        /// interface.
        /// </summary>
        private void MediaConverterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The SelectionChanged handler may ignore changes that arrive before loading, so
                // UpdateOperationInterface is also called explicitly below to make sure the panels
                // match this first selection.
                OperationComboBox.SelectedIndex = 0;

                // The visual tree is only populated once the window is loaded, which is why this
                // search runs here and not in the constructor.
                foreach (var comboBox in FindVisualChildren<ComboBox>(this))
                {
                    comboBox.IsEditable = false;
                    comboBox.Foreground = new SolidColorBrush(Color.FromRgb(231, 235, 240));
                    comboBox.Background = new SolidColorBrush(Color.FromRgb(36, 42, 51));
                    // Setting the inherited TextElement.Foreground as well makes text inside the
                    // combo box's content use the same light colour as the control's own
                    // Foreground.
                    comboBox.SetValue(TextElement.ForegroundProperty, comboBox.Foreground);
                }

                // Default output folder is the user's Videos folder; adding an input file later
                // replaces it with the input's own directory.
                OutputFolderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                UpdateOperationInterface();
            }
            catch (Exception exception)
            {
                ShowError("Initialization error", exception);
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first, yielding each descendant of type T in pre-order; the
        /// root itself is never yielded. Results are produced lazily, so the tree is read while the
        /// caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? root)
            where T : DependencyObject
        {
            if (root == null)
            {
                yield break;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (T descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Stops any running operation both through the token and through the service, then
        /// detaches the event handlers and releases the cancellation source.
        /// </summary>
        private void MediaConverterWindow_Closed(object? sender, EventArgs e)
        {
            try
            {
                _operationCancellation?.Cancel();
                _mediaConverter.CancelCurrentOperation();

                _mediaConverter.ProgressChanged -= MediaConverter_ProgressChanged;
                _mediaConverter.LogReceived -= MediaConverter_LogReceived;

                _operationCancellation?.Dispose();
                _operationCancellation = null;
            }
            catch
            {
                // Closing the window must not fail.
            }
        }

        /// <summary>
        /// Selection changes raised before the window has loaded are ignored; the Loaded handler
        /// builds the interface itself once the controls are ready.
        /// </summary>
        private void OperationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            UpdateOperationInterface();
        }

        /// <summary>
        /// Shows or hides each settings panel for the chosen operation and then rebuilds the output
        /// format list, which in turn resets the codec defaults.
        /// </summary>
        private void UpdateOperationInterface()
        {
            string operation = GetSelectedOperation();

            // The video panel appears for the four video operations; RemoveAudio is not among
            // them, so it gets neither video nor audio settings.
            bool isVideoOperation =
                operation == "ConvertVideo" ||
                operation == "CutMedia" ||
                operation == "MergeVideo" ||
                operation == "SplitMedia";

            bool needsAudioSettings =
                operation != "RemoveAudio";

            VideoSettingsBorder.Visibility = isVideoOperation
                ? Visibility.Visible
                : Visibility.Collapsed;

            AudioSettingsBorder.Visibility = needsAudioSettings
                ? Visibility.Visible
                : Visibility.Collapsed;

            CutSettingsBorder.Visibility = operation == "CutMedia"
                ? Visibility.Visible
                : Visibility.Collapsed;

            SplitSettingsBorder.Visibility = operation == "SplitMedia"
                ? Visibility.Visible
                : Visibility.Collapsed;

            MergeSettingsBorder.Visibility = operation == "MergeVideo" || operation == "MergeAudio"
                ? Visibility.Visible
                : Visibility.Collapsed;

            ConfigureOutputFormats(operation);
            UpdateInputButtonsDescription();
        }

        /// <summary>
        /// Rebuilds the format list for three groups: audio-only outputs, the three containers
        /// offered for RemoveAudio, and the full video list for every other operation. Setting
        /// SelectedIndex to 0 raises OutputFormatComboBox_SelectionChanged, so the codec defaults
        /// follow the first format of the new list.
        /// </summary>
        private void ConfigureOutputFormats(string operation)
        {
            OutputFormatComboBox.Items.Clear();

            if (operation == "ConvertAudio" ||
                operation == "ExtractAudio" ||
                operation == "MergeAudio")
            {
                AddOutputFormat("MP3 Audio", ".mp3");
                AddOutputFormat("WAV Audio", ".wav");
                AddOutputFormat("FLAC Audio", ".flac");
                AddOutputFormat("AAC Audio", ".aac");
                AddOutputFormat("M4A Audio", ".m4a");
                AddOutputFormat("OGG Vorbis", ".ogg");
                AddOutputFormat("Opus Audio", ".opus");
                AddOutputFormat("Windows Media Audio", ".wma");
                AddOutputFormat("AIFF Audio", ".aiff");

                OutputFormatComboBox.SelectedIndex = 0;
                return;
            }

            if (operation == "RemoveAudio")
            {
                AddOutputFormat("MP4 Video", ".mp4");
                AddOutputFormat("Matroska Video", ".mkv");
                AddOutputFormat("QuickTime Video", ".mov");

                OutputFormatComboBox.SelectedIndex = 0;
                return;
            }

            AddOutputFormat("MP4 Video", ".mp4");
            AddOutputFormat("Matroska Video", ".mkv");
            AddOutputFormat("AVI Video", ".avi");
            AddOutputFormat("QuickTime MOV", ".mov");
            AddOutputFormat("WebM Video", ".webm");
            AddOutputFormat("Windows Media Video", ".wmv");
            AddOutputFormat("MPEG Video", ".mpeg");
            AddOutputFormat("MPEG Transport Stream", ".ts");
            AddOutputFormat("Mobile 3GP", ".3gp");
            AddOutputFormat("Ogg Video", ".ogv");

            OutputFormatComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// The Tag holds the bare extension, such as ".mp4", which GetSelectedOutputExtension later
        /// reads; the Content shows the name and extension together.
        /// </summary>
        private void AddOutputFormat(string name, string extension)
        {
            var item = new ComboBoxItem
            {
                Content = $"{name} ({extension})",
                Tag = extension
            };

            OutputFormatComboBox.Items.Add(item);
        }

        private void UpdateInputButtonsDescription()
        {
            string operation = GetSelectedOperation();

            InputInformationText.Text = operation switch
            {
                "MergeVideo" => "Add two or more video files. The files will be joined in the displayed order.",
                "MergeAudio" => "Add two or more audio files. The files will be joined in the displayed order.",
                "SplitMedia" => "Add one video or audio file to split into parts.",
                _ => "Add one input file."
            };
        }

        /// <summary>
        /// Single-file operations replace the current list with the chosen file, while merge
        /// operations append to it.
        /// </summary>
        private void AddFileButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dialog = CreateInputOpenFileDialog(false);

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                if (!AllowsMultipleFiles())
                {
                    _inputFiles.Clear();
                }

                AddInputFile(dialog.FileName);
            }
            catch (Exception exception)
            {
                ShowError("Cannot add file", exception);
            }
        }

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dialog = CreateInputOpenFileDialog(true);

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                // In single-file mode only the first file chosen in the multi-select dialog is
                // kept, after clearing the list.
                if (!AllowsMultipleFiles())
                {
                    _inputFiles.Clear();

                    if (dialog.FileNames.Length > 0)
                    {
                        AddInputFile(dialog.FileNames[0]);
                    }

                    return;
                }

                foreach (string file in dialog.FileNames)
                {
                    AddInputFile(file);
                }
            }
            catch (Exception exception)
            {
                ShowError("Cannot add files", exception);
            }
        }

        private OpenFileDialog CreateInputOpenFileDialog(bool allowMultiple)
        {
            return new OpenFileDialog
            {
                Title = "Select media file",
                Multiselect = allowMultiple,
                CheckFileExists = true,
                Filter =
                    "All supported media|*.mp4;*.mkv;*.avi;*.mov;*.m4v;*.webm;*.wmv;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts;*.flv;*.3gp;*.ogv;*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.wma;*.aiff;*.aif;*.ac3|" +
                    "Video files|*.mp4;*.mkv;*.avi;*.mov;*.m4v;*.webm;*.wmv;*.mpg;*.mpeg;*.ts;*.mts;*.m2ts;*.flv;*.3gp;*.ogv|" +
                    "Audio files|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.wma;*.aiff;*.aif;*.ac3|" +
                    "All files|*.*"
            };
        }

        /// <summary>
        /// Ignores blank or missing paths and paths already in the list. Otherwise it appends the
        /// file, selects it, shows its media details and then proposes an output name and folder
        /// from it.
        /// </summary>
        private async void AddInputFile(string file)
        {
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                return;
            }

            // The comparison ignores case, matching how Windows treats file paths, so "Clip.mp4"
            // and "clip.MP4" count as the same file.
            if (_inputFiles.Any(existing => string.Equals(existing, file, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _inputFiles.Add(file);
            InputFilesListBox.SelectedItem = file;

            await DisplayMediaInformationAsync(file);
            // Runs even when reading the details failed, because DisplayMediaInformationAsync
            // catches its own errors.
            SuggestOutputName(file);
        }

        private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied into a list first, because removing items from the source
            // changes SelectedItems while it would be enumerated.
            List<string> selectedFiles = InputFilesListBox.SelectedItems.Cast<string>().ToList();

            foreach (string file in selectedFiles)
            {
                _inputFiles.Remove(file);
            }

            // After removal the details panel shows the first remaining file, or the empty prompt
            // when the list is now empty.
            UpdateMediaInformationAfterListChange();
        }

        private void ClearFilesButton_Click(object sender, RoutedEventArgs e)
        {
            _inputFiles.Clear();
            _selectedMediaInfo = null;

            DetailedMediaInformationText.Text = "Select a file to display detailed information.";
            InputInformationText.Text = "No input file selected.";
        }

        /// <summary>
        /// Swaps the selected file with the one above it and keeps it selected. Index 0 cannot move
        /// up and -1 means nothing is selected, so both return early.
        /// </summary>
        private void MoveFileUpButton_Click(object sender, RoutedEventArgs e)
        {
            int index = InputFilesListBox.SelectedIndex;

            if (index <= 0)
            {
                return;
            }

            string file = _inputFiles[index];
            _inputFiles.RemoveAt(index);
            _inputFiles.Insert(index - 1, file);

            InputFilesListBox.SelectedIndex = index - 1;
        }

        private void MoveFileDownButton_Click(object sender, RoutedEventArgs e)
        {
            int index = InputFilesListBox.SelectedIndex;

            // The last entry (index Count - 1) cannot move further down, and -1 means no
            // selection.
            if (index < 0 || index >= _inputFiles.Count - 1)
            {
                return;
            }

            string file = _inputFiles[index];
            _inputFiles.RemoveAt(index);
            _inputFiles.Insert(index + 1, file);

            InputFilesListBox.SelectedIndex = index + 1;
        }

        private async void InputFilesListBox_MouseDoubleClick(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            if (InputFilesListBox.SelectedItem is not string file)
            {
                return;
            }

            await DisplayMediaInformationAsync(file);
        }

        /// <summary>
        /// Called after files are removed; it starts reading details for the first file without
        /// awaiting, so the click handler returns at once.
        /// </summary>
        private void UpdateMediaInformationAfterListChange()
        {
            if (_inputFiles.Count == 0)
            {
                _selectedMediaInfo = null;
                DetailedMediaInformationText.Text = "Select a file to display detailed information.";
                return;
            }

            _ = DisplayMediaInformationAsync(_inputFiles[0]);
        }

        /// <summary>
        /// Reads the file's streams through the service and writes a multi-line summary into the
        /// details panel. Any failure is shown in that panel as text instead of an error dialog.
        /// </summary>
        private async Task DisplayMediaInformationAsync(string file)
        {
            try
            {
                DetailedMediaInformationText.Text = "Reading media information...";

                MediaFileInfo info = await _mediaConverter.GetMediaInfoAsync(file);
                _selectedMediaInfo = info;

                // Prefers the codec's long name and falls back to the short codec name when the
                // long one is null; the frame rate shows at most two decimals, for example 29.97.
                string videoInfo = info.VideoStream != null
                    ? $"{info.VideoStream.CodecLongName ?? info.VideoStream.Codec} · {info.VideoStream.Width} × {info.VideoStream.Height} · {info.VideoStream.FrameRate:0.##} FPS"
                    : "No video stream";

                string audioInfo = info.AudioStream != null
                    ? $"{info.AudioStream.CodecLongName ?? info.AudioStream.Codec} · {info.AudioStream.SampleRate} Hz · {info.AudioStream.Channels} channels"
                    : "No audio stream";

                DetailedMediaInformationText.Text =
                    $"File: {Path.GetFileName(file)}\n" +
                    $"Format: {info.FormatName ?? "Unknown"}\n" +
                    $"Duration: {info.Duration:hh\\:mm\\:ss}\n" +
                    $"Video: {videoInfo}\n" +
                    $"Audio: {audioInfo}";

                InputInformationText.Text = $"{_inputFiles.Count} file(s) selected.";
            }
            catch (Exception exception)
            {
                DetailedMediaInformationText.Text = "Cannot read media information:\n" + exception.Message;
            }
        }

        /// <summary>
        /// Derives an output name from the input name and the current operation. For example,
        /// "clip.mov" with CutMedia gives "clip_cut", while both merges always give "merged". It
        /// also points the output folder at the input's directory when that directory is known.
        /// </summary>
        private void SuggestOutputName(string inputFile)
        {
            string baseName = Path.GetFileNameWithoutExtension(inputFile);
            string operation = GetSelectedOperation();

            OutputNameTextBox.Text = operation switch
            {
                "CutMedia" => baseName + "_cut",
                "SplitMedia" => baseName + "_part",
                "ExtractAudio" => baseName + "_audio",
                "RemoveAudio" => baseName + "_no_audio",
                "MergeVideo" or "MergeAudio" => "merged",
                _ => baseName + "_converted"
            };

            string? folder = Path.GetDirectoryName(inputFile);

            if (!string.IsNullOrWhiteSpace(folder))
            {
                OutputFolderTextBox.Text = folder;
            }
        }

        /// <summary>
        /// Uses the WinForms folder dialog and only presets its path when the typed folder exists;
        /// cancelling the dialog leaves the text box unchanged.
        /// </summary>
        private void BrowseOutputFolderButton_Click(object sender, RoutedEventArgs e)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Select output folder",
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(OutputFolderTextBox.Text)
                    ? OutputFolderTextBox.Text
                    : string.Empty
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OutputFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        private void OpenOutputFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string folder = OutputFolderTextBox.Text.Trim();

                if (string.IsNullOrWhiteSpace(folder))
                {
                    return;
                }

                // Creating the folder first means a typed path that does not yet exist can still
                // be opened; CreateDirectory does nothing for an existing folder.
                Directory.CreateDirectory(folder);

                // With UseShellExecute a folder path is opened by the shell's default handler,
                // normally File Explorer.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                ShowError("Cannot open output folder", exception);
            }
        }

        private void OutputFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            ApplyFormatDefaults();
        }

        /// <summary>
        /// Picks default video and audio codecs that suit the chosen container, for example VP9 and
        /// Opus for ".webm". Extensions without a case, such as ".wmv", ".ts", ".3gp" and ".wma",
        /// leave the current codec choices unchanged.
        /// </summary>
        private void ApplyFormatDefaults()
        {
            string extension = GetSelectedOutputExtension();

            switch (extension)
            {
                case ".mp4":
                case ".mov":
                case ".mkv":
                    SelectComboBoxByTag(VideoCodecComboBox, "H264");
                    SelectComboBoxByTag(AudioCodecComboBox, "Aac");
                    break;

                case ".avi":
                case ".mpeg":
                    SelectComboBoxByTag(VideoCodecComboBox, "H264");
                    SelectComboBoxByTag(AudioCodecComboBox, "Mp3");
                    break;

                case ".webm":
                    SelectComboBoxByTag(VideoCodecComboBox, "Vp9");
                    SelectComboBoxByTag(AudioCodecComboBox, "Opus");
                    break;

                case ".mp3":
                    SelectComboBoxByTag(AudioCodecComboBox, "Mp3");
                    break;

                case ".wav":
                case ".aiff":
                    SelectComboBoxByTag(AudioCodecComboBox, "Pcm16");
                    break;

                case ".flac":
                    SelectComboBoxByTag(AudioCodecComboBox, "Flac");
                    break;

                case ".aac":
                case ".m4a":
                    SelectComboBoxByTag(AudioCodecComboBox, "Aac");
                    break;

                // ".ogv" shares this case, so only the audio codec is set for it and the video
                // codec keeps its current choice.
                case ".ogg":
                case ".ogv":
                    SelectComboBoxByTag(AudioCodecComboBox, "Vorbis");
                    break;

                case ".opus":
                    SelectComboBoxByTag(AudioCodecComboBox, "Opus");
                    break;
            }
        }

        /// <summary>
        /// Relabels the split value field and resets it to a sample value: a part count of 3 in
        /// Count mode, or a part length of five minutes in every other mode.
        /// </summary>
        private void SplitModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
            {
                return;
            }

            string mode = GetSelectedTag(SplitModeComboBox);

            if (mode == "Count")
            {
                SplitValueLabel.Text = "Number of parts:";
                SplitValueTextBox.Text = "3";
            }
            else
            {
                SplitValueLabel.Text = "Part duration:";
                SplitValueTextBox.Text = "00:05:00";
            }
        }

        /// <summary>
        /// Validates the selection, disables the controls, dispatches to the Run method for the
        /// chosen operation and reports the outcome. The finally block re-enables the controls on
        /// success, cancellation or failure alike.
        /// </summary>
        private async void StartOperationButton_Click(object sender, RoutedEventArgs e)
        {
            if (_operationRunning)
            {
                return;
            }

            try
            {
                // Validation runs before anything is disabled; its exceptions reach the generic
                // catch below, which shows them as an error dialog.
                ValidateUserSelection();

                SetOperationRunning(true);

                // The previous run's source is disposed here, so each operation gets its own token
                // and an old cancellation cannot affect a new run.
                _operationCancellation?.Dispose();
                _operationCancellation = new CancellationTokenSource();

                string operation = GetSelectedOperation();

                switch (operation)
                {
                    case "ConvertVideo":
                        await RunVideoConversionAsync(_operationCancellation.Token);
                        break;

                    case "ConvertAudio":
                    case "ExtractAudio":
                        await RunAudioConversionAsync(_operationCancellation.Token);
                        break;

                    case "CutMedia":
                        await RunCutOperationAsync(_operationCancellation.Token);
                        break;

                    case "MergeVideo":
                        await RunMergeVideoAsync(_operationCancellation.Token);
                        break;

                    case "MergeAudio":
                        await RunMergeAudioAsync(_operationCancellation.Token);
                        break;

                    case "SplitMedia":
                        await RunSplitOperationAsync(_operationCancellation.Token);
                        break;

                    case "RemoveAudio":
                        await RunRemoveAudioAsync(_operationCancellation.Token);
                        break;

                    default:
                        throw new InvalidOperationException("Unknown media operation.");
                }

                ConversionProgressBar.Value = 100;
                StatusTextBlock.Text = "Operation completed successfully.";

                MessageBox.Show(
                    this,
                    "The media operation was completed successfully.",
                    "Custom MC Media Converter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (OperationCanceledException)
            {
                StatusTextBlock.Text = "Operation cancelled.";
            }
            catch (Exception exception)
            {
                StatusTextBlock.Text = "Operation failed.";
                ShowError("Media operation failed", exception);
            }
            finally
            {
                SetOperationRunning(false);
            }
        }

        /// <summary>
        /// Converts the first listed file to the output path using the video settings collected by
        /// CreateVideoOptions.
        /// </summary>
        private async Task RunVideoConversionAsync(CancellationToken cancellationToken)
        {
            string input = _inputFiles[0];
            string output = BuildOutputPath();

            VideoConversionOptions options = CreateVideoOptions();

            await _mediaConverter.ConvertVideoAsync(
                input,
                output,
                options,
                cancellationToken);
        }

        private async Task RunAudioConversionAsync(CancellationToken cancellationToken)
        {
            string input = _inputFiles[0];
            string output = BuildOutputPath();

            AudioConversionOptions options = CreateAudioOptions();

            await _mediaConverter.ConvertAudioAsync(
                input,
                output,
                options,
                cancellationToken);
        }

        /// <summary>
        /// Parses start and end, requires end to be later than start and passes the cut as a start
        /// plus a length. For example, 00:01:30 to 00:02:00 gives a 30-second cut starting at 1 min
        /// 30 s. The fast-cut checkbox is passed through as a flag.
        /// </summary>
        private async Task RunCutOperationAsync(CancellationToken cancellationToken)
        {
            if (!TryParseTime(CutStartTextBox.Text, out TimeSpan start))
            {
                throw new InvalidOperationException("Invalid start time. Use HH:MM:SS.");
            }

            if (!TryParseTime(CutEndTextBox.Text, out TimeSpan end))
            {
                throw new InvalidOperationException("Invalid end time. Use HH:MM:SS.");
            }

            if (end <= start)
            {
                throw new InvalidOperationException("End time must be later than start time.");
            }

            TimeSpan duration = end - start;

            await _mediaConverter.CutMediaAsync(
                _inputFiles[0],
                BuildOutputPath(),
                start,
                duration,
                FastCutCheckBox.IsChecked == true,
                cancellationToken);
        }

        /// <summary>
        /// Both merge paths receive a copy of the list, so the service works on the order as it was
        /// when the operation started.
        /// </summary>
        private async Task RunMergeVideoAsync(CancellationToken cancellationToken)
        {
            string output = BuildOutputPath();

            if (FastMergeCheckBox.IsChecked == true)
            {
                await _mediaConverter.MergeVideoFastAsync(
                    _inputFiles.ToList(),
                    output,
                    cancellationToken);
            }
            else
            {
                await _mediaConverter.MergeVideoReencodeAsync(
                    _inputFiles.ToList(),
                    output,
                    cancellationToken);
            }
        }

        /// <summary>
        /// The fast path takes no audio settings. The re-encode path passes only the codec and
        /// bitrate from CreateAudioOptions, so channel, sample rate and normalisation settings are
        /// not used for merges.
        /// </summary>
        private async Task RunMergeAudioAsync(CancellationToken cancellationToken)
        {
            string output = BuildOutputPath();

            if (FastMergeCheckBox.IsChecked == true)
            {
                await _mediaConverter.MergeAudioFastAsync(
                    _inputFiles.ToList(),
                    output,
                    cancellationToken);
                return;
            }

            AudioConversionOptions options = CreateAudioOptions();

            await _mediaConverter.MergeAudioReencodeAsync(
                _inputFiles.ToList(),
                output,
                options.Codec,
                options.BitrateKbps,
                cancellationToken);
        }

        private async Task RunRemoveAudioAsync(CancellationToken cancellationToken)
        {
            await _mediaConverter.RemoveAudioFromVideoAsync(
                _inputFiles[0],
                BuildOutputPath(),
                cancellationToken);
        }

        /// <summary>
        /// Cuts the first input into numbered parts by running CutMediaAsync once per part, each
        /// starting where the previous one ended. The media duration is read again here, with the
        /// operation's token, so part sizes rest on the actual file.
        /// </summary>
        private async Task RunSplitOperationAsync(CancellationToken cancellationToken)
        {
            string input = _inputFiles[0];

            MediaFileInfo info = await _mediaConverter.GetMediaInfoAsync(input, cancellationToken);

            if (info.Duration <= TimeSpan.Zero)
            {
                throw new InvalidOperationException("Cannot determine media duration.");
            }

            string mode = GetSelectedTag(SplitModeComboBox);

            TimeSpan partDuration;
            int requestedParts = 0;

            if (mode == "Count")
            {
                if (!int.TryParse(
                        SplitValueTextBox.Text,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int parts) ||
                    parts < 2)
                {
                    throw new InvalidOperationException("Number of parts must be at least 2.");
                }

                requestedParts = parts;
                // Count mode divides the duration evenly, for example 10 minutes into 3 parts
                // gives 3 min 20 s each. Integer division of ticks can leave a small remainder,
                // which the last part absorbs.
                partDuration = TimeSpan.FromTicks(info.Duration.Ticks / parts);
            }
            else
            {
                if (!TryParseTime(SplitValueTextBox.Text, out partDuration) ||
                    partDuration <= TimeSpan.Zero)
                {
                    throw new InvalidOperationException("Invalid part duration. Use HH:MM:SS.");
                }
            }

            string folder = OutputFolderTextBox.Text.Trim();
            string baseName = SanitizeFileName(OutputNameTextBox.Text.Trim());
            string extension = GetSelectedOutputExtension();

            // In duration mode the part count is rounded up. For example, 10 min 30 s in 5-minute
            // parts gives ceil(630 / 300) = 3 parts of 5:00, 5:00 and 0:30. Count mode overrides
            // this with the requested number.
            int totalParts = (int)Math.Ceiling(
                info.Duration.TotalMilliseconds / partDuration.TotalMilliseconds);

            if (requestedParts > 0)
            {
                totalParts = requestedParts;
            }

            TimeSpan currentStart = TimeSpan.Zero;

            for (int partIndex = 0; partIndex < totalParts; partIndex++)
            {
                // Checked between parts so a cancel request stops the loop before the next cut
                // begins.
                cancellationToken.ThrowIfCancellationRequested();

                TimeSpan remaining = info.Duration - currentStart;
                // The final part, or any part shorter than the nominal length, takes everything
                // that remains, so the parts together always reach the end of the media.
                TimeSpan currentDuration = remaining < partDuration || partIndex == totalParts - 1
                    ? remaining
                    : partDuration;

                // Parts are numbered from 1 with three digits, for example "video_001.mp4",
                // "video_002.mp4", so they sort in order in a file listing.
                string outputPath = Path.Combine(
                    folder,
                    $"{baseName}_{partIndex + 1:D3}{extension}");

                StatusTextBlock.Text =
                    $"Creating part {partIndex + 1} of {totalParts}...";

                await _mediaConverter.CutMediaAsync(
                    input,
                    outputPath,
                    currentStart,
                    currentDuration,
                    FastSplitCheckBox.IsChecked == true,
                    cancellationToken);

                currentStart += currentDuration;
            }
        }

        /// <summary>
        /// Builds video options from the combo box tags. Enum.Parse throws when a codec or preset
        /// tag is empty or unknown, and that exception ends the operation through the Start
        /// handler's error catch.
        /// </summary>
        private VideoConversionOptions CreateVideoOptions()
        {
            VideoCodec videoCodec = Enum.Parse<VideoCodec>(GetSelectedTag(VideoCodecComboBox));
            AudioCodec audioCodec = Enum.Parse<AudioCodec>(GetSelectedTag(AudioCodecComboBox));

            // Numeric tags that are missing or not integers fall back to the defaults given here,
            // for example quality 22 and 192 kbps audio.
            int crf = GetSelectedIntTag(VideoQualityComboBox, 22);
            int audioBitrate = GetSelectedIntTag(AudioBitrateComboBox, 192);
            int audioChannels = GetSelectedIntTag(AudioChannelsComboBox, 2);
            int sampleRate = GetSelectedIntTag(SampleRateComboBox, 44100);

            VideoPreset preset = Enum.Parse<VideoPreset>(GetSelectedTag(VideoPresetComboBox));

            int? width = null;
            int? height = null;
            double? frameRate = null;

            string resolution = GetSelectedTag(ResolutionComboBox);

            // A resolution tag such as "1280x720" is split at 'x' into width 1280 and height 720;
            // "Original", an empty tag or any tag without exactly one 'x' leaves both null.
            if (resolution != "Original" && !string.IsNullOrWhiteSpace(resolution))
            {
                string[] parts = resolution.Split('x');

                if (parts.Length == 2)
                {
                    width = int.Parse(parts[0], CultureInfo.InvariantCulture);
                    height = int.Parse(parts[1], CultureInfo.InvariantCulture);
                }
            }

            string frameRateTag = GetSelectedTag(FrameRateComboBox);

            if (frameRateTag != "Original" && !string.IsNullOrWhiteSpace(frameRateTag))
            {
                // The frame rate tag is parsed with the invariant culture, so a tag like "29.97"
                // reads the same under every regional setting.
                frameRate = double.Parse(frameRateTag, CultureInfo.InvariantCulture);
            }

            return new VideoConversionOptions
            {
                VideoCodec = videoCodec,
                AudioCodec = audioCodec,
                Quality = crf,
                Preset = preset,
                AudioBitrateKbps = audioBitrate,
                AudioChannels = audioChannels,
                AudioSampleRate = sampleRate,
                Width = width,
                Height = height,
                FrameRate = frameRate,
                KeepAspectRatio = true,
                FastStart = FastStartCheckBox.IsChecked == true,
                PixelFormat = "yuv420p"
            };
        }

        private AudioConversionOptions CreateAudioOptions()
        {
            return new AudioConversionOptions
            {
                Codec = Enum.Parse<AudioCodec>(GetSelectedTag(AudioCodecComboBox)),
                BitrateKbps = GetSelectedIntTag(AudioBitrateComboBox, 192),
                Channels = GetSelectedIntTag(AudioChannelsComboBox, 2),
                SampleRate = GetSelectedIntTag(SampleRateComboBox, 44100),
                NormalizeVolume = NormalizeAudioCheckBox.IsChecked == true
            };
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the window's UI thread, so the handler works
        /// whichever thread the service raises the event on.
        /// </summary>
        private void MediaConverter_ProgressChanged(object? sender, MediaProgressEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ConversionProgressBar.Value = e.Percent;

                StatusTextBlock.Text =
                    $"{e.Percent:0.0}% · {e.CurrentTime:hh\\:mm\\:ss} / {e.TotalDuration:hh\\:mm\\:ss} · " +
                    e.Status;
            });
        }

        private void MediaConverter_LogReceived(object? sender, string message)
        {
        }

        /// <summary>
        /// Cancels both through the token and through the service's own cancel call; the running
        /// operation then ends with OperationCanceledException in the Start handler.
        /// </summary>
        private void CancelOperationButton_Click(object sender, RoutedEventArgs e)
        {
            _operationCancellation?.Cancel();
            _mediaConverter.CancelCurrentOperation();

            StatusTextBlock.Text = "Cancelling operation...";
        }

        /// <summary>
        /// Disables Start, the operation choice and the file list while work runs, and enables
        /// Cancel; the progress bar is reset to zero only when a run begins.
        /// </summary>
        private void SetOperationRunning(bool running)
        {
            _operationRunning = running;

            StartOperationButton.IsEnabled = !running;
            CancelOperationButton.IsEnabled = running;

            OperationComboBox.IsEnabled = !running;
            InputFilesListBox.IsEnabled = !running;

            if (running)
            {
                ConversionProgressBar.Value = 0;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException for the first unmet requirement: a working converter
        /// installation, enough input files (two for merges, one otherwise), an output folder, an
        /// output name and a chosen format. The output folder is created here, so an invalid path
        /// also fails before the operation starts.
        /// </summary>
        private void ValidateUserSelection()
        {
            _mediaConverter.ValidateInstallation();

            string operation = GetSelectedOperation();

            int requiredFiles = operation == "MergeVideo" || operation == "MergeAudio"
                ? 2
                : 1;

            if (_inputFiles.Count < requiredFiles)
            {
                throw new InvalidOperationException(
                    requiredFiles == 1
                        ? "Select an input file."
                        : "Select at least two input files.");
            }

            string folder = OutputFolderTextBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(folder))
            {
                throw new InvalidOperationException("Select an output folder.");
            }

            Directory.CreateDirectory(folder);

            if (string.IsNullOrWhiteSpace(OutputNameTextBox.Text))
            {
                throw new InvalidOperationException("Enter an output file name.");
            }

            if (OutputFormatComboBox.SelectedItem == null)
            {
                throw new InvalidOperationException("Select an output format.");
            }
        }

        /// <summary>
        /// Combines the trimmed folder, the sanitised output name and the selected extension,
        /// creating the folder if needed; for example folder "Out", name "clip_cut" and ".mp4" give
        /// "Out\clip_cut.mp4".
        /// </summary>
        private string BuildOutputPath()
        {
            string folder = OutputFolderTextBox.Text.Trim();

            Directory.CreateDirectory(folder);

            string name = SanitizeFileName(OutputNameTextBox.Text.Trim());
            string extension = GetSelectedOutputExtension();

            return Path.Combine(folder, name + extension);
        }

        private string GetSelectedOutputExtension()
        {
            return GetSelectedTag(OutputFormatComboBox);
        }

        private string GetSelectedOperation()
        {
            return GetSelectedTag(OperationComboBox);
        }

        /// <summary>
        /// Returns the Tag text of the selected ComboBoxItem, or an empty string when nothing is
        /// selected, the item is not a ComboBoxItem or it has no Tag.
        /// </summary>
        private static string GetSelectedTag(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem item && item.Tag != null)
            {
                return item.Tag.ToString() ?? string.Empty;
            }

            return string.Empty;
        }

        private static int GetSelectedIntTag(ComboBox comboBox, int defaultValue)
        {
            string tag = GetSelectedTag(comboBox);

            if (!int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Selects the first item whose Tag matches ignoring case; when none matches, the current
        /// selection is left unchanged.
        /// </summary>
        private static void SelectComboBoxByTag(ComboBox comboBox, string tag)
        {
            foreach (object item in comboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem &&
                    string.Equals(comboBoxItem.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }

        /// <summary>
        /// Only the two merge operations accept more than one input file; every other operation
        /// keeps a single entry.
        /// </summary>
        private bool AllowsMultipleFiles()
        {
            string operation = GetSelectedOperation();

            return operation == "MergeVideo" || operation == "MergeAudio";
        }

        /// <summary>
        /// The exact formats are tried first, so "05:30" is read as 5 minutes 30 seconds through
        /// the mm:ss pattern, and "1:02:03" as 1 hour 2 minutes 3 seconds. Only text matching none
        /// of them falls back to the general TimeSpan parser.
        /// </summary>
        private static bool TryParseTime(string text, out TimeSpan value)
        {
            string[] formats =
            {
                @"hh\:mm\:ss",
                @"h\:mm\:ss",
                @"mm\:ss",
                @"m\:ss",
                @"hh\:mm\:ss\.fff"
            };

            return TimeSpan.TryParseExact(
                text.Trim(),
                formats,
                CultureInfo.InvariantCulture,
                out value)
                || TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Replaces each character Windows forbids in file names with an underscore, so "a/b:c"
        /// becomes "a_b_c". An empty or whitespace-only result becomes "output".
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();

            foreach (char c in invalid)
            {
                fileName = fileName.Replace(c, '_');
            }

            return string.IsNullOrWhiteSpace(fileName)
                ? "output"
                : fileName;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing raises the Closed handler, which cancels any running operation.
            Close();
        }

        /// <summary>
        /// Shows only the exception's message in a modal error box owned by this window.
        /// </summary>
        private void ShowError(string title, Exception exception)
        {
            MessageBox.Show(
                this,
                exception.Message,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
