/*
 * Turns a stream of 16-bit PCM blocks into MP3 files by piping them into an external ffmpeg
 * process. A recording starts on the first block flagged as carrying a signal and stops once
 * silence has lasted StopDelay. Callers feed blocks through ProcessAudioBlock: signal blocks go to
 * HandleSignalDetected, which starts a recording if idle and then writes the block, and silent
 * blocks go to HandleNoSignal, which schedules a delayed stop on a thread-pool task. The process,
 * its input stream, the file paths, the timestamps and the pending-stop token are shared state
 * guarded by _syncRoot, and the delayed-stop task also takes that lock. ffmpeg writes to a
 * ".recording" file that StopRecordingLocked either renames to the final .mp3 or deletes when the
 * recording is empty or too short.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia
{
    /// <summary>
    /// Nagrywa audio z natywnego SdrPlayFeatureScanner do MP3 za pomocą ffmpeg.exe.
    ///
    /// Wejście PCM: signed 16-bit little-endian, mono, sample rate zgodny z SdrPlayFeatureScanner.
    /// Wyjście: MP3, w strukturze:
    ///
    /// RecordingsDirectory/
    ///     103.200000 MHz/
    ///         2026-05-20_21-05-33_Radio ZET_FM.mp3
    /// </summary>
    public sealed class SdrPlaySdrTransmissionRecorder : IDisposable
    {
        /// <summary>
        /// Guards every recording field. The events are raised from inside this lock, so a handler
        /// that blocks holds up all audio processing and the delayed-stop task until it returns.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// Non-null only between a successful start and the following stop or abort;
        /// ResetRecordingStateLocked clears it without disposing it, so the process is disposed
        /// before each reset.
        /// </summary>
        private Process? _ffmpegProcess;
        /// <summary>
        /// The process's standard input base stream, which ffmpeg reads as pipe:0; raw PCM bytes
        /// are written to it directly.
        /// </summary>
        private Stream? _ffmpegInputStream;
        /// <summary>
        /// Always the final path plus ".recording"; ffmpeg writes here and the file is renamed only
        /// when the recording is kept.
        /// </summary>
        private string? _currentTemporaryFilePath;
        private string? _currentFinalFilePath;
        private string? _currentFrequencyFolder;

        /// <summary>
        /// Wall-clock start time, used only for the MaximumRecordingDuration check;
        /// DateTime.MinValue while idle.
        /// </summary>
        private DateTime _recordingStartedUtc;
        /// <summary>
        /// Refreshed on every signal block; the delayed stop measures silence from this moment, not
        /// from the first silent block.
        /// </summary>
        private DateTime _lastSignalUtc;
        /// <summary>
        /// Counts the bytes handed to ffmpeg; at stop it becomes the duration that decides whether
        /// the file is kept.
        /// </summary>
        private long _writtenPcmBytes;

        private bool _isRecording;
        private bool _disposed;

        /// <summary>
        /// Non-null while a delayed stop is pending; its presence stops a second one from being
        /// scheduled.
        /// </summary>
        private CancellationTokenSource? _stopDelayCancellation;

        public string RecordingsDirectory { get; set; }

        public string FfmpegPath { get; set; }

        /// <summary>
        /// Used for both the input and output -ar of ffmpeg, and read again at stop to turn the
        /// byte count into seconds; validated to be at least 8000 at start.
        /// </summary>
        public int InputSampleRate { get; set; } = 48000;

        /// <summary>
        /// Must be 1 or 2; the encoder is always told to write mono (-ac 1), so stereo input is
        /// downmixed.
        /// </summary>
        public int InputChannels { get; set; } = 1;

        /// <summary>
        /// Passed as "-b:a {value}k" and validated to the range 16–320.
        /// </summary>
        public int Mp3BitrateKbps { get; set; } = 32;

        /// <summary>
        /// Minimum run of silence that ends a recording; with the default, a recording closes
        /// roughly 900 ms after the last signal block.
        /// </summary>
        public TimeSpan StopDelay { get; set; } = TimeSpan.FromMilliseconds(900);

        /// <summary>
        /// Compared with the audio length derived from written bytes, not with wall-clock time, so
        /// silence gaps and the stop delay do not count toward it.
        /// </summary>
        public TimeSpan MinimumRecordingDuration { get; set; } = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// Checked only after a write, so a recording closes on the first block written after this
        /// much wall-clock time has passed; the next signal block then opens a new file.
        /// </summary>
        public TimeSpan MaximumRecordingDuration { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// When false, short recordings are kept, but a recording with no bytes written is still
        /// deleted.
        /// </summary>
        public bool DeleteShortRecordings { get; set; } = true;

        public bool IncludeModeInFileName { get; set; }

        /// <summary>
        /// Mode is left out of the name by default, while the channel name is included.
        /// </summary>
        public bool IncludeChannelNameInFileName { get; set; } = true;

        /// <summary>
        /// Czy aktualnie trwa nagrywanie.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                // The lock makes the read consistent with the delayed-stop task, which clears this
                // flag from a thread-pool thread.
                lock (_syncRoot)
                {
                    return _isRecording;
                }
            }
        }

        /// <summary>
        /// Pełna ścieżka aktualnie nagrywanego lub ostatnio ukończonego pliku finalnego.
        /// </summary>
        public string? CurrentFilePath
        {
            get
            {
                // Returns null once a recording has stopped or aborted, because the reset clears
                // this field; the kept path is reported through RecordingStopped instead.
                lock (_syncRoot)
                {
                    return _currentFinalFilePath;
                }
            }
        }

        /// <summary>
        /// Czas rozpoczęcia aktualnego nagrania.
        /// </summary>
        public DateTime RecordingStartedUtc
        {
            get
            {
                // DateTime.MinValue whenever no recording is active.
                lock (_syncRoot)
                {
                    return _recordingStartedUtc;
                }
            }
        }

        /// <summary>
        /// Raised synchronously on the thread that started the recording, while _syncRoot is held;
        /// handler exceptions are swallowed.
        /// </summary>
        public event EventHandler<SdrPlayTransmissionRecordingStartedEventArgs>? RecordingStarted;

        /// <summary>
        /// Raised for every stop that completes, including recordings deleted as too short or
        /// empty, from the caller's thread or from the delayed-stop task.
        /// </summary>
        public event EventHandler<SdrPlayTransmissionRecordingStoppedEventArgs>? RecordingStopped;

        /// <summary>
        /// Raised for failed starts, failed writes, failed stops and failures inside the
        /// delayed-stop task, always alongside a Trace line.
        /// </summary>
        public event EventHandler<SdrPlayTransmissionRecordingErrorEventArgs>? RecordingError;

        public SdrPlaySdrTransmissionRecorder()
        {
            // Only paths are built here; the recordings folder is created at the first start, and
            // the ffmpeg file must already exist there or validation fails.
            string appDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LandaLia");

            RecordingsDirectory = Path.Combine(
                appDataDirectory,
                "SdrPlaySdrRecordings");

            FfmpegPath = Path.Combine(
                appDataDirectory,
                "Tools",
                "ffmpeg.exe");
        }

        /// <summary>
        /// Przekazuje blok PCM do recordera.
        /// Jeżeli signalDetected=true, recorder sam uruchamia nagranie, jeżeli ono jeszcze nie trwa.
        /// </summary>
        public void ProcessAudioBlock(
            ReadOnlySpan<byte> pcm16Mono,
            bool signalDetected,
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            // Disposal is checked before the frequency, so a disposed recorder throws even for
            // blocks it would otherwise ignore.
            ThrowIfDisposed();

            // A block with a non-positive frequency changes nothing: it neither starts a recording
            // nor schedules a stop, so it also does not keep a pending stop alive.
            if (frequencyHz <= 0)
            {
                return;
            }

            if (signalDetected)
            {
                // Only signal blocks reach ffmpeg, so the file contains the transmissions with the
                // silent stretches removed rather than recorded.
                HandleSignalDetected(
                    pcm16Mono,
                    frequencyHz,
                    channelName,
                    mode);
            }
            else
            {
                // The PCM of a silent block is discarded; it only arms the delayed stop.
                HandleNoSignal();
            }
        }

        public void ProcessAudioBlock(
            byte[] pcm16Mono,
            bool signalDetected,
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            if (pcm16Mono is null)
            {
                // The span overloads cannot receive null, so array callers are checked here before
                // conversion.
                throw new ArgumentNullException(nameof(pcm16Mono));
            }

            ProcessAudioBlock(
                pcm16Mono.AsSpan(),
                signalDetected,
                frequencyHz,
                channelName,
                mode);
        }

        public void ProcessAudioBlock(
            byte[] pcm16Mono,
            int offset,
            int count,
            bool signalDetected,
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            if (pcm16Mono is null)
            {
                throw new ArgumentNullException(nameof(pcm16Mono));
            }

            // Example: with a 100-byte array, offset 90 and count 20 give 110 > 100 and throw;
            // offset 90 and count 10 pass and forward the last ten bytes.
            if (offset < 0 ||
                count < 0 ||
                offset + count > pcm16Mono.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            ProcessAudioBlock(
                pcm16Mono.AsSpan(offset, count),
                signalDetected,
                frequencyHz,
                channelName,
                mode);
        }

        /// <summary>
        /// Wymusza start nagrania, niezależnie od sygnału.
        /// Przydatne do testów.
        /// </summary>
        public bool StartRecording(
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            // Unlike ProcessAudioBlock, this starts a file even with no signal; the next silent
            // block still stops it after StopDelay.
            ThrowIfDisposed();

            lock (_syncRoot)
            {
                // A pending stop is cancelled even when a recording is already running, so a
                // forced start keeps the current file open. _lastSignalUtc is not refreshed,
                // however.
                CancelPendingStopLocked();

                if (_isRecording)
                {
                    // An already running recording keeps its original frequency folder and name;
                    // the arguments are ignored.
                    return true;
                }

                return StartRecordingLocked(
                    frequencyHz,
                    channelName,
                    mode);
            }
        }

        /// <summary>
        /// Validates the settings, builds the folder and file paths, launches ffmpeg and publishes
        /// the new state. Any exception is turned into a RecordingError event and a false return,
        /// so callers never see the exception. Callers must hold _syncRoot and must have checked
        /// that no recording is active, because the fields are overwritten without being disposed.
        /// </summary>
        private bool StartRecordingLocked(
            double frequencyHz,
            string? channelName,
            string? mode)
        {
            try
            {
                // Validation runs before anything touches the disk, so bad settings fail without
                // creating folders.
                ValidateSettings();

                Directory.CreateDirectory(RecordingsDirectory);

                // Example: 103200000 Hz becomes "103.200000", giving a folder named "103.200000
                // MHz".
                string frequencyMHzText = FormatFrequencyMHz(frequencyHz);

                string frequencyFolderName = frequencyMHzText + " MHz";
                frequencyFolderName = SanitizeFileName(frequencyFolderName);

                string frequencyDirectory = Path.Combine(
                    RecordingsDirectory,
                    frequencyFolderName);

                Directory.CreateDirectory(frequencyDirectory);

                // Local time names the file for people reading it, while the timing fields below
                // use UTC so clock changes do not affect duration checks.
                DateTime localStartTime = DateTime.Now;

                string baseFileName = BuildFileName(
                    localStartTime,
                    channelName,
                    mode);

                // The uniqueness check also looks for in-progress ".recording" files, so two
                // starts within the same second on one frequency get different names.
                string finalFilePath = GetUniqueFilePath(
                    frequencyDirectory,
                    baseFileName,
                    ".mp3");

                string temporaryFilePath = finalFilePath + ".recording";

                ProcessStartInfo startInfo = BuildFfmpegStartInfo(
                    temporaryFilePath);

                // The options built in BuildFfmpegStartInfo redirect standard input and standard
                // error, so the process can only be reached through these pipes.
                Process process = new()
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                StringBuilder errorOutput = new();

                // Only non-blank stderr lines are kept. The buffer is locked because these
                // callbacks run on a reader thread, not under _syncRoot.
                process.ErrorDataReceived += (_, eventArgs) =>
                {
                    if (!string.IsNullOrWhiteSpace(eventArgs.Data))
                    {
                        lock (errorOutput)
                        {
                            errorOutput.AppendLine(eventArgs.Data);
                        }
                    }
                };

                bool started = process.Start();

                if (!started)
                {
                    process.Dispose();
                    throw new InvalidOperationException(
                        "Nie udało się uruchomić ffmpeg.exe.");
                }

                // Standard error is redirected, so it must be drained. Without this asynchronous
                // read, a full stderr pipe could stall ffmpeg and, in turn, the writes to its
                // stdin.
                process.BeginErrorReadLine();

                _ffmpegProcess = process;
                // The base stream is used instead of the StreamWriter, so bytes pass through
                // without text encoding.
                _ffmpegInputStream = process.StandardInput.BaseStream;

                _currentTemporaryFilePath = temporaryFilePath;
                _currentFinalFilePath = finalFilePath;
                _currentFrequencyFolder = frequencyDirectory;

                // Both timestamps start at the same instant, so silence is measured from the start
                // until the first block is written.
                _recordingStartedUtc = DateTime.UtcNow;
                _lastSignalUtc = DateTime.UtcNow;
                _writtenPcmBytes = 0;

                _isRecording = true;

                // The event fires only after every field is set, so a handler that reads
                // IsRecording or CurrentFilePath sees the new recording.
                RaiseRecordingStarted(new SdrPlayTransmissionRecordingStartedEventArgs(
                    frequencyHz,
                    frequencyMHzText,
                    channelName,
                    mode,
                    finalFilePath,
                    localStartTime));

                return true;
            }
            catch (Exception exception)
            {
                // Cleanup runs first and resets the state, so the error event below carries a null
                // file path.
                CleanupFailedStartLocked();

                RaiseRecordingError(
                    exception,
                    _currentFinalFilePath);

                return false;
            }
        }

        /// <summary>
        /// Zapisuje PCM bez sterowania logiką start/stop na podstawie sygnału.
        /// </summary>
        public void WritePcm16(ReadOnlySpan<byte> pcm16Mono)
        {
            // Writes only into an active recording. It neither starts one nor refreshes
            // _lastSignalUtc, so it does not hold off a pending delayed stop.
            ThrowIfDisposed();

            if (pcm16Mono.Length == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (!_isRecording || _ffmpegInputStream is null)
                {
                    return;
                }

                WritePcmLocked(pcm16Mono);
            }
        }

        public void WritePcm16(byte[] pcm16Mono)
        {
            if (pcm16Mono is null)
            {
                throw new ArgumentNullException(nameof(pcm16Mono));
            }

            WritePcm16(pcm16Mono.AsSpan());
        }

        /// <summary>
        /// Writes one block into ffmpeg's stdin and enforces the maximum duration. The write is
        /// synchronous and happens under _syncRoot, so a slow encoder blocks the caller and every
        /// other locked operation.
        /// </summary>
        private void WritePcmLocked(ReadOnlySpan<byte> pcm16Mono)
        {
            try
            {
                if (_ffmpegInputStream is null)
                {
                    return;
                }

                _ffmpegInputStream.Write(pcm16Mono);

                _writtenPcmBytes += pcm16Mono.Length;

                // The check runs after the write, so the block that crosses the limit is still
                // included in the file it closes.
                if ((DateTime.UtcNow - _recordingStartedUtc) >= MaximumRecordingDuration)
                {
                    StopRecordingLocked();
                }
            }
            catch (IOException exception)
            {
                RaiseRecordingError(
                    exception,
                    _currentFinalFilePath);

                AbortRecordingLocked();
            }
            catch (ObjectDisposedException)
            {
                AbortRecordingLocked();
            }
            catch (Exception exception)
            {
                RaiseRecordingError(
                    exception,
                    _currentFinalFilePath);

                AbortRecordingLocked();
            }
        }

        /// <summary>
        /// Handles a signal block: it cancels any pending stop, starts a recording if none is
        /// running, then writes the block.
        /// </summary>
        private void HandleSignalDetected(
            ReadOnlySpan<byte> pcm16Mono,
            double frequencyHz,
            string? channelName,
            string? mode)
        {
            lock (_syncRoot)
            {
                // Cancelling first means a stop task that is already waiting on its delay sees the
                // cancellation when it takes the lock.
                CancelPendingStopLocked();

                // The timestamp is refreshed even if the start below fails, but it is also cleared
                // again by the failed start's reset.
                _lastSignalUtc = DateTime.UtcNow;

                if (!_isRecording)
                {
                    bool recordingStarted = StartRecordingLocked(
                        frequencyHz,
                        channelName,
                        mode);

                    // When the start fails, the block is dropped. The next signal block tries
                    // again, re-running validation and possibly raising another RecordingError.
                    if (!recordingStarted)
                    {
                        return;
                    }
                }

                // An empty signal block still counts: it cancels the stop and can open a file
                // without writing to it.
                if (pcm16Mono.Length > 0)
                {
                    WritePcmLocked(pcm16Mono);
                }
            }
        }

        /// <summary>
        /// Silent blocks while idle do nothing, so silence never schedules a task unless a file is
        /// open.
        /// </summary>
        private void HandleNoSignal()
        {
            lock (_syncRoot)
            {
                if (!_isRecording)
                {
                    return;
                }

                ScheduleDelayedStopLocked();
            }
        }

        /// <summary>
        /// Arms at most one delayed stop. While one is pending, later silent blocks return early
        /// and do not push the deadline back. The optional delay is used only when rescheduling the
        /// remainder of a stop that fired slightly early.
        /// </summary>
        private void ScheduleDelayedStopLocked(TimeSpan? delay = null)
        {
            if (_stopDelayCancellation is not null)
            {
                return;
            }

            CancellationTokenSource cancellation = new();
            _stopDelayCancellation = cancellation;
            // The token is taken now: a signal block may cancel and dispose the source before
            // the task first runs.
            CancellationToken token = cancellation.Token;

            // The task runs on its own and is not awaited. It takes _syncRoot only after the
            // delay, so the audio thread is not blocked while it waits.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay ?? StopDelay, token);

                    lock (_syncRoot)
                    {
                        // A signal block can cancel between the end of the delay and this lock.
                        // Returning here also avoids disposing a newer source that may have
                        // replaced this one.
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        // The field is cleared before stopping, so the reschedule below and later
                        // silent blocks can create a fresh source.
                        _stopDelayCancellation?.Dispose();
                        _stopDelayCancellation = null;

                        // Example: the last signal block arrives at t0 and a silent block at
                        // t0+100 ms arms a 900 ms delay. At t0+1000 the silence is 1000 ms, which
                        // is at least 900, so the recording stops. If the last signal and the
                        // silent block both come at t0 and the timer fires at t0+895, 5 ms are
                        // rescheduled.
                        TimeSpan silenceDuration = DateTime.UtcNow - _lastSignalUtc;

                        if (_isRecording &&
                            silenceDuration >= StopDelay)
                        {
                            StopRecordingLocked();
                        }
                        else if (_isRecording)
                        {
                            // The timer can fire a few milliseconds early; a stop that finds the
                            // silence just short waits the rest of the delay instead of being lost.
                            ScheduleDelayedStopLocked(StopDelay - silenceDuration);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Sygnał wrócił, zaplanowane zatrzymanie zostało anulowane.
                }
                catch (Exception exception)
                {
                    // Reported on the thread-pool thread, because no caller is waiting on this
                    // task.
                    RaiseRecordingError(
                        exception,
                        _currentFinalFilePath);
                }
            });
        }

        /// <summary>
        /// Cancelling makes the awaited Task.Delay throw OperationCanceledException through the
        /// token captured at scheduling. The source is then disposed and cleared, so the next
        /// silent block can arm a new stop.
        /// </summary>
        private void CancelPendingStopLocked()
        {
            if (_stopDelayCancellation is null)
            {
                return;
            }

            try
            {
                // Failures here are ignored, so the dispose and clear below always run.
                _stopDelayCancellation.Cancel();
            }
            catch
            {
            }

            _stopDelayCancellation.Dispose();
            _stopDelayCancellation = null;
        }

        public void StopRecording()
        {
            // After disposal this is a silent no-op rather than a throw, unlike the write and
            // start methods.
            if (_disposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                StopRecordingLocked();
            }
        }

        /// <summary>
        /// Ends a recording in a fixed order. It closes stdin so ffmpeg reaches end of input and
        /// finishes the MP3, waits for the process, works out the audio length, then keeps or
        /// deletes the file, raises RecordingStopped and resets the state. A no-op when nothing is
        /// recording.
        /// </summary>
        private void StopRecordingLocked()
        {
            if (!_isRecording)
            {
                return;
            }

            // Any pending stop is cancelled, so a delayed task cannot run a second stop later.
            CancelPendingStopLocked();

            // These values are copied before the reset in the finally block clears the fields.
            string? temporaryFilePath = _currentTemporaryFilePath;
            string? finalFilePath = _currentFinalFilePath;
            long writtenPcmBytes = _writtenPcmBytes;

            _isRecording = false;

            try
            {
                try
                {
                    _ffmpegInputStream?.Flush();
                }
                catch
                {
                }

                try
                {
                    // Closing the pipe signals end of input; until then ffmpeg keeps waiting for
                    // more audio and never exits.
                    _ffmpegInputStream?.Dispose();
                }
                catch
                {
                }

                _ffmpegInputStream = null;

                Process? process = _ffmpegProcess;
                _ffmpegProcess = null;

                if (process is not null)
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            // Waits up to 5 seconds for the encoder to finish, then kills it and
                            // waits one more second. A file from a killed process is still renamed
                            // below if it exists and is long enough.
                            bool exited = process.WaitForExit(5000);

                            if (!exited)
                            {
                                try
                                {
                                    process.Kill(entireProcessTree: true);
                                }
                                catch
                                {
                                }

                                process.WaitForExit(1000);
                            }
                        }
                    }
                    catch
                    {
                        try
                        {
                            process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // The process is disposed on every path, so its handle does not outlive
                        // the recording.
                        process.Dispose();
                    }
                }

                // The length of the audio written, which is what the file holds: the trailing
                // StopDelay and the encoder wait do not count.
                TimeSpan recordingDuration = TimeSpan.FromSeconds(
                    writtenPcmBytes / (2.0 * InputSampleRate * InputChannels));

                // Example: at 48000 Hz mono, one second is 2 × 48000 = 96000 bytes. 57600 bytes
                // give 0.6 s, which is below the 0.7 s minimum, so the file is deleted.
                bool deleted =
                    DeleteShortRecordings &&
                    recordingDuration < MinimumRecordingDuration;

                // A recording with no bytes written is always discarded, even when
                // DeleteShortRecordings is false.
                if (writtenPcmBytes <= 0)
                {
                    deleted = true;
                }

                // If ffmpeg produced no temporary file, nothing is moved and the stopped event
                // below reports that no output file exists.
                if (!string.IsNullOrWhiteSpace(temporaryFilePath) &&
                    File.Exists(temporaryFilePath))
                {
                    if (deleted)
                    {
                        SafeDeleteFile(temporaryFilePath);
                    }
                    else if (!string.IsNullOrWhiteSpace(finalFilePath))
                    {
                        // A failure here falls to the outer catch, which deletes the temporary
                        // file and raises RecordingError instead of RecordingStopped.
                        MoveTemporaryFile(
                            temporaryFilePath,
                            finalFilePath);
                    }
                }

                long outputFileSizeBytes = 0;
                // Reflects what is actually on disk after the move, not just the keep-or-delete
                // decision.
                bool outputFileExists =
                    !deleted &&
                    !string.IsNullOrWhiteSpace(finalFilePath) &&
                    File.Exists(finalFilePath);

                if (outputFileExists && finalFilePath is not null)
                {
                    try
                    {
                        outputFileSizeBytes = new FileInfo(finalFilePath).Length;
                    }
                    catch
                    {
                        outputFileSizeBytes = 0;
                    }
                }

                // Also raised for deleted recordings; the path then names a file that was never
                // created, with the deleted flag set.
                RaiseRecordingStopped(new SdrPlayTransmissionRecordingStoppedEventArgs(
                    finalFilePath,
                    recordingDuration,
                    outputFileSizeBytes,
                    outputFileExists,
                    deleted));
            }
            catch (Exception exception)
            {
                SafeDeleteFile(temporaryFilePath);

                RaiseRecordingError(
                    exception,
                    finalFilePath);
            }
            finally
            {
                // Runs even when the stop failed, so the next signal block can always start a
                // fresh recording.
                ResetRecordingStateLocked();
            }
        }

        /// <summary>
        /// Used after a write failure. It kills ffmpeg at once instead of letting it finish,
        /// deletes the partial temporary file and raises no RecordingStopped event.
        /// </summary>
        private void AbortRecordingLocked()
        {
            CancelPendingStopLocked();

            _isRecording = false;

            try
            {
                _ffmpegInputStream?.Dispose();
            }
            catch
            {
            }

            _ffmpegInputStream = null;

            if (_ffmpegProcess is not null)
            {
                try
                {
                    if (!_ffmpegProcess.HasExited)
                    {
                        _ffmpegProcess.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                try
                {
                    _ffmpegProcess.Dispose();
                }
                catch
                {
                }

                _ffmpegProcess = null;
            }

            SafeDeleteFile(_currentTemporaryFilePath);

            ResetRecordingStateLocked();
        }

        /// <summary>
        /// Undoes a start that threw. The fields are assigned near the end of the start, so they
        /// are usually still null here, and the cleanup then mostly deletes any temporary file and
        /// resets the state.
        /// </summary>
        private void CleanupFailedStartLocked()
        {
            try
            {
                _ffmpegInputStream?.Dispose();
            }
            catch
            {
            }

            _ffmpegInputStream = null;

            if (_ffmpegProcess is not null)
            {
                try
                {
                    if (!_ffmpegProcess.HasExited)
                    {
                        _ffmpegProcess.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                try
                {
                    _ffmpegProcess.Dispose();
                }
                catch
                {
                }

                _ffmpegProcess = null;
            }

            SafeDeleteFile(_currentTemporaryFilePath);

            ResetRecordingStateLocked();
        }

        /// <summary>
        /// Only clears references and does not dispose them, so callers dispose the process and
        /// stream first. _stopDelayCancellation is left to CancelPendingStopLocked.
        /// </summary>
        private void ResetRecordingStateLocked()
        {
            _isRecording = false;
            _ffmpegInputStream = null;
            _ffmpegProcess = null;
            _currentTemporaryFilePath = null;
            _currentFinalFilePath = null;
            _currentFrequencyFolder = null;
            _recordingStartedUtc = DateTime.MinValue;
            _lastSignalUtc = DateTime.MinValue;
            _writtenPcmBytes = 0;
        }

        /// <summary>
        /// Example with the defaults: "-f s16le -ar 48000 -ac 1 -i pipe:0 … -b:a 32k -ac 1 -ar
        /// 48000 -f mp3 -y" followed by the quoted ".mp3.recording" path. "-f mp3" is required
        /// because that output extension does not tell ffmpeg the format, and "-y" overwrites
        /// without prompting.
        /// </summary>
        private ProcessStartInfo BuildFfmpegStartInfo(
            string outputFilePath)
        {
            string arguments =
                "-hide_banner " +
                "-loglevel warning " +
                "-f s16le " +
                "-ar " + InputSampleRate.ToString(CultureInfo.InvariantCulture) + " " +
                "-ac " + InputChannels.ToString(CultureInfo.InvariantCulture) + " " +
                "-i pipe:0 " +
                "-vn " +
                "-codec:a libmp3lame " +
                "-b:a " + Mp3BitrateKbps.ToString(CultureInfo.InvariantCulture) + "k " +
                "-ac 1 " +
                "-ar " + InputSampleRate.ToString(CultureInfo.InvariantCulture) + " " +
                "-f mp3 " +
                "-y " +
                "\"" + outputFilePath + "\"";

            // Standard output is not redirected because ffmpeg writes the file itself. The working
            // directory is ffmpeg's own folder, falling back to the application base directory.
            return new ProcessStartInfo
            {
                FileName = FfmpegPath,
                Arguments = arguments,

                UseShellExecute = false,
                CreateNoWindow = true,

                RedirectStandardInput = true,
                RedirectStandardError = true,

                RedirectStandardOutput = false,

                WorkingDirectory = Path.GetDirectoryName(FfmpegPath)
                    ?? AppDomain.CurrentDomain.BaseDirectory,

                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        /// <summary>
        /// Throws on the first bad setting. StartRecordingLocked turns the exception into a
        /// RecordingError event and a failed start.
        /// </summary>
        private void ValidateSettings()
        {
            if (string.IsNullOrWhiteSpace(FfmpegPath))
            {
                throw new InvalidOperationException(
                    "Nie ustawiono ścieżki do ffmpeg.exe.");
            }

            if (!File.Exists(FfmpegPath))
            {
                throw new FileNotFoundException(
                    "Nie znaleziono ffmpeg.exe.",
                    FfmpegPath);
            }

            if (string.IsNullOrWhiteSpace(RecordingsDirectory))
            {
                throw new InvalidOperationException(
                    "Nie ustawiono folderu nagrań.");
            }

            if (InputSampleRate < 8000)
            {
                throw new InvalidOperationException(
                    "Nieprawidłowa częstotliwość próbkowania audio.");
            }

            if (InputChannels is < 1 or > 2)
            {
                throw new InvalidOperationException(
                    "InputChannels musi wynosić 1 lub 2.");
            }

            if (Mp3BitrateKbps is < 16 or > 320)
            {
                throw new InvalidOperationException(
                    "Nieprawidłowy bitrate MP3.");
            }
        }

        /// <summary>
        /// Builds the timestamp first, then optionally the channel and mode, each sanitized and
        /// joined with '_'. Example: channel "Radio ZET" with the mode enabled and "FM" gives
        /// "yyyy-MM-dd_HH-mm-ss_Radio ZET_FM", with the placeholders filled by the start time.
        /// </summary>
        private string BuildFileName(
            DateTime localStartTime,
            string? channelName,
            string? mode)
        {
            StringBuilder builder = new();

            builder.Append(localStartTime.ToString(
                "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture));

            if (IncludeChannelNameInFileName &&
                !string.IsNullOrWhiteSpace(channelName))
            {
                string safeChannelName = SanitizeFileName(channelName.Trim());

                if (!string.IsNullOrWhiteSpace(safeChannelName))
                {
                    builder.Append('_');
                    builder.Append(safeChannelName);
                }
            }

            if (IncludeModeInFileName &&
                !string.IsNullOrWhiteSpace(mode))
            {
                string safeMode = SanitizeFileName(mode.Trim());

                if (!string.IsNullOrWhiteSpace(safeMode))
                {
                    builder.Append('_');
                    builder.Append(safeMode);
                }
            }

            // The final pass collapses doubled underscores created at the joins, for example when
            // a sanitized part starts with '_'.
            return SanitizeFileName(builder.ToString());
        }

        /// <summary>
        /// InvariantCulture keeps '.' as the decimal separator whatever the system locale, so
        /// folder names stay the same across machines.
        /// </summary>
        private static string FormatFrequencyMHz(double frequencyHz)
        {
            return (frequencyHz / 1_000_000.0)
                .ToString(
                    "0.000000",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces every invalid file-name character with '_', trims, and collapses runs of
        /// underscores. The result is never empty; blank input or output becomes "Unknown".
        /// Example: "a//b" becomes "a__b" and then "a_b".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

            StringBuilder builder = new(value.Length);

            foreach (char character in value)
            {
                bool isInvalid = false;

                foreach (char invalidCharacter in invalidFileNameChars)
                {
                    if (character == invalidCharacter)
                    {
                        isInvalid = true;
                        break;
                    }
                }

                if (isInvalid)
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(character);
                }
            }

            string result = builder.ToString().Trim();

            // A single Replace does not collapse every run: "____" becomes "__", so the loop
            // repeats until no doubled underscore remains.
            while (result.Contains("__", StringComparison.Ordinal))
            {
                result = result.Replace("__", "_", StringComparison.Ordinal);
            }

            if (string.IsNullOrWhiteSpace(result))
            {
                return "Unknown";
            }

            return result;
        }

        /// <summary>
        /// Tries "base.mp3" first, then "base_002.mp3" through "base_9999.mp3", skipping any
        /// candidate whose final or ".recording" file exists. Only after all of those does it fall
        /// back to a GUID suffix, which is not checked against the disk.
        /// </summary>
        private static string GetUniqueFilePath(
            string directory,
            string baseFileName,
            string extension)
        {
            string candidatePath = Path.Combine(
                directory,
                baseFileName + extension);

            if (!File.Exists(candidatePath) &&
                !File.Exists(candidatePath + ".recording"))
            {
                return candidatePath;
            }

            for (int i = 2; i < 10000; i++)
            {
                candidatePath = Path.Combine(
                    directory,
                    baseFileName +
                    "_" +
                    i.ToString("000", CultureInfo.InvariantCulture) +
                    extension);

                if (!File.Exists(candidatePath) &&
                    !File.Exists(candidatePath + ".recording"))
                {
                    return candidatePath;
                }
            }

            return Path.Combine(
                directory,
                baseFileName +
                "_" +
                Guid.NewGuid().ToString("N") +
                extension);
        }

        /// <summary>
        /// The folder is recreated in case it was removed during the recording. An existing final
        /// file is deleted first, because File.Move without the overwrite flag throws when the
        /// destination exists.
        /// </summary>
        private static void MoveTemporaryFile(
            string temporaryFilePath,
            string finalFilePath)
        {
            string? finalDirectory = Path.GetDirectoryName(finalFilePath);

            if (!string.IsNullOrWhiteSpace(finalDirectory))
            {
                Directory.CreateDirectory(finalDirectory);
            }

            if (File.Exists(finalFilePath))
            {
                File.Delete(finalFilePath);
            }

            File.Move(
                temporaryFilePath,
                finalFilePath);
        }

        /// <summary>
        /// Errors are swallowed because this runs on cleanup paths that must not throw.
        /// </summary>
        private static void SafeDeleteFile(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handler exceptions are swallowed so a subscriber cannot interrupt a start after the
        /// state has been set.
        /// </summary>
        private void RaiseRecordingStarted(
            SdrPlayTransmissionRecordingStartedEventArgs eventArgs)
        {
            try
            {
                RecordingStarted?.Invoke(this, eventArgs);
            }
            catch
            {
            }
        }

        private void RaiseRecordingStopped(
            SdrPlayTransmissionRecordingStoppedEventArgs eventArgs)
        {
            try
            {
                RecordingStopped?.Invoke(this, eventArgs);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Trace line is written even with no subscribers and even if a handler throws.
        /// </summary>
        private void RaiseRecordingError(
            Exception exception,
            string? filePath)
        {
            try
            {
                RecordingError?.Invoke(
                    this,
                    new SdrPlayTransmissionRecordingErrorEventArgs(
                        exception,
                        filePath));
            }
            catch
            {
            }

            Trace.WriteLine("SDRplay recording error: " + exception);
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// _disposed is checked both outside and inside the lock, so concurrent calls dispose only
        /// once. A running recording is stopped normally and raises RecordingStopped; if that
        /// throws, it is aborted instead.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    StopRecordingLocked();
                }
                catch
                {
                    AbortRecordingLocked();
                }

                // Set after the final stop, so from now on the write and start methods throw and
                // StopRecording returns immediately.
                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
