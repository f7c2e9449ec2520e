/*
 * Records bursts of demodulated 16-bit little-endian PCM into separate MP3 files by piping the
 * audio into an external ffmpeg process, one process per recording. Callers feed blocks through
 * ProcessAudioBlock with a signal flag. A flagged block starts a recording if none is running and
 * is written to ffmpeg's stdin, while an unflagged block only schedules a delayed stop on a
 * background task. One lock guards all mutable state and is shared by the public methods and that
 * stop task. Start, write and stop failures go to the RecordingError event and are not thrown to
 * the caller. Each recording is encoded into a temporary ".recording" file, which is renamed to
 * its final ".mp3" path, or deleted if too short, after ffmpeg has finished.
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
    /// Rejestrator transmisji dla RTL-SDR.
    ///
    /// Zapisuje każdą transmisję jako osobny plik:
    /// RtlSdrRecordings/{MHz} MHz/yyyy-MM-dd_HH-mm-ss.mp3
    ///
    /// Ta wersja zapisuje MP3 bezpośrednio przez ffmpeg po stronie C#.
    /// Nie używa środowiska Python.
    /// </summary>
    public sealed class RtlSdrTransmissionRecorder : IDisposable
    {
        /// <summary>
        /// Guards every recording field below, including when the delayed-stop task runs on a
        /// thread-pool thread, so that task and the caller's audio thread never change state at the
        /// same time.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// Non-null only between a successful start and the next stop, abort or failed-start
        /// cleanup; the input stream is that process's redirected stdin.
        /// </summary>
        private Process? _ffmpegProcess;
        private Stream? _ffmpegInputStream;

        /// <summary>
        /// The temporary path is the final path plus ".recording"; ffmpeg writes there, and the
        /// stop step renames it to the final path or deletes it.
        /// </summary>
        private string? _currentTemporaryFilePath;
        private string? _currentFinalFilePath;
        private string? _currentFrequencyFolder;

        /// <summary>
        /// Wall-clock start in UTC, used only for the MaximumRecordingDuration check; it is reset
        /// to DateTime.MinValue when no recording is active.
        /// </summary>
        private DateTime _recordingStartedUtc;
        /// <summary>
        /// Refreshed by every signal block; the delayed stop measures silence from this moment, not
        /// from when the stop was scheduled.
        /// </summary>
        private DateTime _lastSignalUtc;
        /// <summary>
        /// Counts bytes actually written to ffmpeg, so the reported duration is the length of the
        /// recorded audio: at 48000 Hz mono, 96000 bytes is one second.
        /// </summary>
        private long _writtenPcmBytes;

        private bool _isRecording;
        private bool _disposed;

        /// <summary>
        /// Non-null while a delayed stop is pending; cancelling it is how a returning signal keeps
        /// the current recording open.
        /// </summary>
        private CancellationTokenSource? _stopDelayCancellation;

        /// <summary>
        /// Both default paths sit under the user's local application data folder; either can be
        /// replaced before the first recording, because ValidateSettings reads them anew on each
        /// start.
        /// </summary>
        public RtlSdrTransmissionRecorder()
        {
            string appDataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LandaLia");

            RecordingsDirectory = Path.Combine(appDataDirectory, "RtlSdrRecordings");
            FfmpegPath = Path.Combine(appDataDirectory, "Tools", "ffmpeg.exe");
        }

        // ==========================================================
        // Ustawienia
        // ==========================================================

        /// <summary>
        /// Główny folder nagrań.
        /// </summary>
        public string RecordingsDirectory { get; set; }

        /// <summary>
        /// Ścieżka do ffmpeg.exe.
        ///
        /// Przykład:
        /// C:\Users\User\AppData\Local\LandaLia\Tools\ffmpeg.exe
        /// </summary>
        public string FfmpegPath { get; set; }

        /// <summary>
        /// Surowy PCM z RTL-SDR.
        ///
        /// Domyślnie 48000 Hz.
        /// </summary>
        public int InputSampleRate { get; set; } = 48000;

        /// <summary>
        /// Liczba kanałów wejściowych, domyślnie mono.
        /// </summary>
        public int InputChannels { get; set; } = 1;

        /// <summary>
        /// Bitrate MP3 w kb/s (-b:a).
        /// </summary>
        public int Mp3BitrateKbps { get; set; } = 32;

        /// <summary>
        /// Po ciszy recorder nie kończy nagrania natychmiast,
        /// tylko po tym czasie.
        ///
        /// Unika to dzielenia jednej transmisji na wiele plików.
        /// </summary>
        public TimeSpan StopDelay { get; set; } = TimeSpan.FromMilliseconds(900);

        /// <summary>
        /// Bardzo krótkie nagrania są usuwane.
        /// </summary>
        public TimeSpan MinimumRecordingDuration { get; set; } = TimeSpan.FromMilliseconds(700);

        /// <summary>
        /// Bezpiecznik przed bardzo długim nagraniem.
        /// </summary>
        public TimeSpan MaximumRecordingDuration { get; set; } = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Do nazwy pliku dopisuj tryb odbioru.
        /// </summary>
        public bool IncludeModeInFileName { get; set; } = false;

        /// <summary>
        /// Bardzo krótkie nagrania usuwaj.
        /// </summary>
        public bool DeleteShortRecordings { get; set; } = true;

        /// <summary>
        /// Do nazwy pliku dopisuj nazwę zapisanego kanału.
        /// </summary>
        public bool IncludeChannelNameInFileName { get; set; } = true;

        /// <summary>
        /// Czy recorder faktycznie nagrywa.
        /// </summary>
        public bool IsRecording
        {
            // Each getter takes the lock so a caller on another thread sees a value consistent
            // with the last completed start or stop.
            get
            {
                lock (_syncRoot)
                {
                    return _isRecording;
                }
            }
        }

        /// <summary>
        /// Aktualny końcowy plik nagrania.
        /// </summary>
        public string? CurrentFilePath
        {
            get
            {
                lock (_syncRoot)
                {
                    return _currentFinalFilePath;
                }
            }
        }

        /// <summary>
        /// UTC startu aktualnego nagrania.
        /// </summary>
        public DateTime RecordingStartedUtc
        {
            get
            {
                lock (_syncRoot)
                {
                    return _recordingStartedUtc;
                }
            }
        }

        // ==========================================================
        // Eventy
        // ==========================================================

        public event EventHandler<TransmissionRecordingStartedEventArgs>? RecordingStarted;
        /// <summary>
        /// Raised while the lock is held, after the file has been kept or deleted; the arguments
        /// report whether a kept file exists and its size.
        /// </summary>
        public event EventHandler<TransmissionRecordingStoppedEventArgs>? RecordingStopped;
        /// <summary>
        /// Start, write and stop failures are reported here instead of being thrown; a failing
        /// handler is swallowed and the error is still traced.
        /// </summary>
        public event EventHandler<TransmissionRecordingErrorEventArgs>? RecordingError;

        // ==========================================================
        // Przetwarzanie audio
        // ==========================================================

        /// <summary>
        /// Najczęstsza metoda.
        ///
        /// Jeżeli signalDetected == true, recorder automatycznie startuje i zapisuje audio.
        ///
        /// Jeżeli signalDetected == false, recorder zatrzymuje nagranie po StopDelay.
        /// </summary>
        public void ProcessAudioBlock(
            ReadOnlySpan<byte> pcm16Mono,
            bool signalDetected,
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            // Disposal is checked first, so feeding audio after Dispose throws
            // ObjectDisposedException even though StopRecording would return quietly.
            ThrowIfDisposed();

            // A block with a non-positive frequency is dropped entirely, including a silent one,
            // so it neither starts a recording nor schedules a stop.
            if (frequencyHz <= 0)
            {
                return;
            }

            // Only signal blocks carry audio into the file; the samples of a silent block are
            // never written, so the gaps between transmissions are left out of the MP3.
            if (signalDetected)
            {
                HandleSignalDetected(pcm16Mono, frequencyHz, channelName, mode);
            }
            else
            {
                HandleNoSignal();
            }
        }

        /// <summary>
        /// Wygodniejsza wersja dla byte[].
        /// </summary>
        public void ProcessAudioBlock(
            byte[] pcm16Mono,
            bool signalDetected,
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            if (pcm16Mono is null)
            {
                throw new ArgumentNullException(nameof(pcm16Mono));
            }

            ProcessAudioBlock(
                pcm16Mono.AsSpan(),
                signalDetected,
                frequencyHz,
                channelName,
                mode);
        }

        /// <summary>
        /// Span-over-array overload for callers that reuse one large buffer; offset and count
        /// select the bytes passed on, and a range past the array end is rejected before any state
        /// is touched.
        /// </summary>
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

            if (offset < 0 || count < 0 || offset + count > pcm16Mono.Length)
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
        /// Dostęp do ręcznego start.
        /// </summary>
        public bool StartRecording(
            double frequencyHz,
            string? channelName = null,
            string? mode = null)
        {
            ThrowIfDisposed();

            lock (_syncRoot)
            {
                // Cancelling first means a manual start also keeps an already running recording
                // from being closed by a pending silence timer.
                CancelPendingStopLocked();

                if (_isRecording)
                {
                    // An active recording is kept as it is, so the frequency, channel and mode
                    // passed here are ignored until the next recording.
                    return true;
                }

                return StartRecordingLocked(
                    frequencyHz,
                    channelName,
                    mode);
            }
        }

        /// <summary>
        /// Must be called with the lock held. Builds the paths, launches ffmpeg, and only then
        /// publishes the process and paths into the fields, so a failure before that leaves the
        /// recorder idle and returns false.
        /// </summary>
        private bool StartRecordingLocked(
            double frequencyHz,
            string? channelName,
            string? mode)
        {
            try
            {
                // Settings are checked on every start, so a change to a property affects the next
                // file and never the one being written.
                ValidateSettings();

                Directory.CreateDirectory(RecordingsDirectory);

                // The frequency folder uses six decimal places: 446006250 Hz gives the folder
                // "446.006250 MHz".
                string frequencyMHz = FormatFrequencyMHz(frequencyHz);

                // Np.:
                // 118.800000 MHz
                string frequencyFolderName = frequencyMHz + " MHz";
                frequencyFolderName = SanitizeFileName(frequencyFolderName);

                string frequencyFolder = Path.Combine(
                    RecordingsDirectory,
                    frequencyFolderName);

                Directory.CreateDirectory(frequencyFolder);

                // Local time names the file, while the UTC fields below drive the duration and
                // silence timing.
                DateTime localStart = DateTime.Now;

                string baseFileName = BuildFileName(
                    localStart,
                    channelName,
                    mode);

                // The unique-path check looks at both the final and the temporary name, so two
                // recordings started within the same second on one frequency never share a file.
                string finalFilePath = GetUniqueFilePath(
                    frequencyFolder,
                    baseFileName,
                    ".mp3");

                // ffmpeg writes here under a non-.mp3 name, so the output format is forced with
                // "-f mp3" in the arguments.
                string temporaryFilePath = finalFilePath + ".recording";

                ProcessStartInfo startInfo = BuildFfmpegStartInfo(
                    temporaryFilePath);

                Process process = new()
                {
                    StartInfo = startInfo,
                    EnableRaisingEvents = true
                };

                StringBuilder errorOutput = new();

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

                // Process.Start can also throw, for example when the executable cannot be run;
                // that lands in the catch below like a false result.
                bool started = process.Start();

                if (!started)
                {
                    process.Dispose();
                    throw new InvalidOperationException(
                        "Nie udało się uruchomić ffmpeg.exe.");
                }

                // Reading stderr asynchronously keeps ffmpeg from stalling when its redirected
                // error pipe fills up during a long recording.
                process.BeginErrorReadLine();

                _ffmpegProcess = process;
                _ffmpegInputStream = process.StandardInput.BaseStream;

                _currentTemporaryFilePath = temporaryFilePath;
                _currentFinalFilePath = finalFilePath;
                _currentFrequencyFolder = frequencyFolder;

                // Both timestamps start together, so the silence and maximum-duration checks count
                // from the moment ffmpeg is running.
                _recordingStartedUtc = DateTime.UtcNow;
                _lastSignalUtc = DateTime.UtcNow;
                _writtenPcmBytes = 0;

                _isRecording = true;

                // The handler runs on the caller's thread while the lock is held, so it must not
                // wait on another thread that calls into this recorder.
                RaiseRecordingStarted(
                    new TransmissionRecordingStartedEventArgs(
                        frequencyHz,
                        frequencyMHz,
                        channelName,
                        mode,
                        finalFilePath,
                        localStart));

                return true;
            }
            catch (Exception exception)
            {
                // Undoes any partial start and resets all fields, so the next signal block tries a
                // fresh start instead of writing to a dead pipe.
                CleanupFailedStartLocked();

                RaiseRecordingError(
                    exception,
                    _currentFinalFilePath);

                // The caller sees false; a signal block that triggered the start is then dropped
                // rather than buffered.
                return false;
            }
        }

        /// <summary>
        /// Zapisuje PCM S16LE mono 48 kHz.
        /// </summary>
        public void WritePcm16(ReadOnlySpan<byte> pcm16Mono)
        {
            ThrowIfDisposed();

            // An empty block returns before taking the lock.
            if (pcm16Mono.Length == 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                // Audio arriving while no recording is active is dropped; writing never starts a
                // recording by itself.
                if (!_isRecording || _ffmpegInputStream is null)
                {
                    return;
                }

                WritePcmLocked(pcm16Mono);
            }
        }

        /// <summary>
        /// Array convenience overload; a null array throws instead of being treated as empty.
        /// </summary>
        public void WritePcm16(byte[] pcm16Mono)
        {
            if (pcm16Mono is null)
            {
                throw new ArgumentNullException(nameof(pcm16Mono));
            }

            WritePcm16(pcm16Mono.AsSpan());
        }

        /// <summary>
        /// Must be called with the lock held. Writes to ffmpeg's stdin, counts the bytes, and ends
        /// the recording normally once the maximum wall-clock length is reached.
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
                // Added only after a successful write, so bytes lost to a failed write never count
                // toward the duration.
                _writtenPcmBytes += pcm16Mono.Length;

                // Checked only after a write, so the cap applies to elapsed time, not to audio
                // length; a signal block arriving after the cap stop opens a new file, which
                // splits a very long transmission.
                if (DateTime.UtcNow - _recordingStartedUtc >= MaximumRecordingDuration)
                {
                    StopRecordingLocked();
                }
            }
            catch (IOException exception)
            {
                // An IOException usually means ffmpeg's stdin pipe is gone; the partial temporary
                // file is deleted, not kept.
                RaiseRecordingError(
                    exception,
                    _currentFinalFilePath);

                AbortRecordingLocked();
            }
            catch (ObjectDisposedException)
            {
                // A disposed stream aborts without raising an error event.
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

        // ==========================================================
        // VAD / zatrzymanie
        // ==========================================================

        private void HandleSignalDetected(
            ReadOnlySpan<byte> pcm16Mono,
            double frequencyHz,
            string? channelName,
            string? mode)
        {
            // Lock is taken once for the whole sequence of cancel, start and write, so the stop
            // task cannot slip between starting a recording and writing its first block.
            lock (_syncRoot)
            {
                // A returning signal cancels any pending stop, which is how short pauses shorter
                // than StopDelay stay in one file.
                CancelPendingStopLocked();

                _lastSignalUtc = DateTime.UtcNow;

                if (!_isRecording)
                {
                    bool started = StartRecordingLocked(
                        frequencyHz,
                        channelName,
                        mode);

                    // When ffmpeg cannot be started, the error has already been raised and this
                    // block is discarded; the next signal block tries again.
                    if (!started)
                    {
                        return;
                    }
                }

                if (!pcm16Mono.IsEmpty)
                {
                    WritePcmLocked(pcm16Mono);
                }
            }
        }

        /// <summary>
        /// Only arms the stop timer; the silent audio itself is discarded.
        /// </summary>
        private void HandleNoSignal()
        {
            lock (_syncRoot)
            {
                if (!_isRecording)
                {
                    return;
                }

                // Repeated silent blocks do not restart the timer, because scheduling returns
                // early while one is pending.
                ScheduleDelayedStopLocked();
            }
        }

        /// <summary>
        /// Must be called with the lock held. Arms one background wait, by default StopDelay, after
        /// which the recording stops if no signal has arrived since.
        /// </summary>
        private void ScheduleDelayedStopLocked(TimeSpan? delay = null)
        {
            // At most one pending stop exists; the first silent block after a signal decides when
            // the timer fires.
            if (_stopDelayCancellation is not null)
            {
                return;
            }

            CancellationTokenSource cancellation = new();
            _stopDelayCancellation = cancellation;

            // The wait runs off the caller's thread, so a recording can end even when no further
            // audio blocks arrive.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delay ?? StopDelay, cancellation.Token);

                    lock (_syncRoot)
                    {
                        // The delay may complete just as a signal block cancels it while this task
                        // waits for the lock; this check keeps that block's recording open.
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        // The pending slot is cleared before any rescheduling, because
                        // ScheduleDelayedStopLocked returns early while it is set.
                        _stopDelayCancellation?.Dispose();
                        _stopDelayCancellation = null;

                        // Example with StopDelay 900 ms: last signal at T, first silent block at
                        // T+20 ms, timer fires near T+920 ms, silence is 920 ms and the recording
                        // stops.
                        TimeSpan silence = DateTime.UtcNow - _lastSignalUtc;

                        if (_isRecording && silence >= StopDelay)
                        {
                            StopRecordingLocked();
                        }
                        else if (_isRecording)
                        {
                            // The timer can fire a few milliseconds early; a stop that finds the
                            // silence just short waits the rest of the delay instead of being lost.
                            ScheduleDelayedStopLocked(StopDelay - silence);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // Normalne: sygnał wrócił przed końcem StopDelay.
                }
                catch (OperationCanceledException)
                {
                    // Normalne: sygnał wrócił przed końcem StopDelay.
                }
                catch (Exception exception)
                {
                    // Unexpected failures in the stop path are reported, not rethrown, because
                    // nothing awaits this task.
                    RaiseRecordingError(
                        exception,
                        _currentFinalFilePath);
                }
            });
        }

        /// <summary>
        /// Must be called with the lock held. Cancels and discards the pending stop; a task already
        /// past its delay sees the cancellation flag once it gets the lock.
        /// </summary>
        private void CancelPendingStopLocked()
        {
            if (_stopDelayCancellation is null)
            {
                return;
            }

            try
            {
                _stopDelayCancellation.Cancel();
            }
            catch
            {
                // Ignoruję.
            }

            // Clearing the field lets the next silent block schedule a new stop.
            _stopDelayCancellation.Dispose();
            _stopDelayCancellation = null;
        }

        /// <summary>
        /// Publiczne ręczne zatrzymanie nagrania.
        /// </summary>
        public void StopRecording()
        {
            // After Dispose this returns quietly, unlike the audio methods, which throw.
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
        /// Closes ffmpeg's stdin, waits for the encoder to finish, then keeps or deletes the file.
        /// The recording counts as stopped before any cleanup runs, and the finally block always
        /// resets the state. So a failure here never leaves the recorder stuck in the recording
        /// state. The duration is the length of the audio written, which is what the file holds, so
        /// the trailing StopDelay of silence and the encoder wait do not count.
        /// </summary>
        private void StopRecordingLocked()
        {
            // Stopping when idle does nothing, so repeated stop calls and the Dispose path are
            // harmless.
            if (!_isRecording)
            {
                return;
            }

            // Prevents a pending stop task from running this again once the current recording has
            // ended.
            CancelPendingStopLocked();

            // Paths and byte count are copied first because the finally block clears the fields
            // before the event handlers could read them.
            string? temporaryFilePath = _currentTemporaryFilePath;
            string? finalFilePath = _currentFinalFilePath;

            long writtenPcmBytes = _writtenPcmBytes;

            _isRecording = false;

            try
            {
                try
                {
                    // Najważniejsze:
                    // zamykamy STDIN ffmpeg, żeby ffmpeg dokończył i zamknął MP3.
                    _ffmpegInputStream?.Flush();
                }
                catch
                {
                    // Nie wywracamy zapisu, jeśli flush da wyjątek.
                }

                try
                {
                    // Disposing the stream closes ffmpeg's stdin; ffmpeg sees end of input, writes
                    // the last MP3 frames and exits.
                    _ffmpegInputStream?.Dispose();
                }
                catch
                {
                    // Ignoruję.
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
                            // Waits up to five seconds for ffmpeg to finish the file; this blocks
                            // while the lock is held.
                            bool exited = process.WaitForExit(5000);

                            if (!exited)
                            {
                                try
                                {
                                    // A hung encoder is killed, and the one-second wait below
                                    // gives it time to release the file before the move or delete.
                                    process.Kill(entireProcessTree: true);
                                }
                                catch
                                {
                                    // Ignoruję.
                                }

                                process.WaitForExit(1000);
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while checking or waiting also kills the process, so it
                        // never outlives the recording.
                        try
                        {
                            process.Kill(entireProcessTree: true);
                        }
                        catch
                        {
                            // Ignoruję.
                        }
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }

                // Duration is bytes divided by bytes per second: at 48000 Hz mono, 2 × 48000 × 1 =
                // 96000 B/s, so 60000 bytes is 0.625 s, below the default 700 ms, and the file is
                // deleted.
                TimeSpan duration = TimeSpan.FromSeconds(
                    writtenPcmBytes / (2.0 * InputSampleRate * InputChannels));

                bool deleted = DeleteShortRecordings &&
                               duration < MinimumRecordingDuration;

                // A recording with no audio written is always deleted, even when
                // DeleteShortRecordings is off.
                if (writtenPcmBytes <= 0)
                {
                    deleted = true;
                }

                // No temporary file, for example when ffmpeg wrote nothing, skips both the delete
                // and the move.
                if (!string.IsNullOrWhiteSpace(temporaryFilePath) &&
                    File.Exists(temporaryFilePath))
                {
                    if (deleted)
                    {
                        SafeDeleteFile(temporaryFilePath);
                    }
                    else if (!string.IsNullOrWhiteSpace(finalFilePath))
                    {
                        // The move replaces any file already at the final path.
                        MoveTemporaryFile(
                            temporaryFilePath,
                            finalFilePath);
                    }
                }

                long fileSizeBytes = 0;
                bool keptFileExists = false;

                // Size is read only for a kept file that exists after the move; a deleted
                // recording reports zero and no kept file.
                if (!deleted && !string.IsNullOrWhiteSpace(finalFilePath) && File.Exists(finalFilePath))
                {
                    keptFileExists = true;

                    try
                    {
                        fileSizeBytes = new FileInfo(finalFilePath).Length;
                    }
                    catch
                    {
                        fileSizeBytes = 0;
                    }
                }

                // The event also reports the measured duration when the file was deleted, so
                // listeners can see why it was dropped.
                RaiseRecordingStopped(
                    new TransmissionRecordingStoppedEventArgs(
                        finalFilePath,
                        duration,
                        fileSizeBytes,
                        keptFileExists,
                        deleted));
            }
            catch (Exception exception)
            {
                // If moving or checking the file fails, the temporary file is removed instead of
                // being left as a stray ".recording" file.
                SafeDeleteFile(temporaryFilePath);

                RaiseRecordingError(
                    exception,
                    finalFilePath);
            }
            finally
            {
                // Runs in all cases, so the next signal block always starts a fresh recording.
                ResetRecordingStateLocked();
            }
        }

        /// <summary>
        /// Must be called with the lock held. Ends the recording without letting ffmpeg finish,
        /// deletes the partial file and raises no stopped event.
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
                // Ignoruję.
            }

            _ffmpegInputStream = null;

            if (_ffmpegProcess is not null)
            {
                try
                {
                    if (!_ffmpegProcess.HasExited)
                    {
                        _ffmpegProcess.Kill(entireProcessTree: true);
                        // The file can be deleted only once ffmpeg has let it go.
                        _ffmpegProcess.WaitForExit(1000);
                    }
                }
                catch
                {
                    // Ignoruję.
                }

                try
                {
                    _ffmpegProcess.Dispose();
                }
                catch
                {
                    // Ignoruję.
                }

                _ffmpegProcess = null;
            }

            // The temporary file is deleted after the kill and wait above, so ffmpeg no longer
            // holds it.
            SafeDeleteFile(_currentTemporaryFilePath);

            ResetRecordingStateLocked();
        }

        /// <summary>
        /// Must be called with the lock held. Disposes whatever a failed start left in the fields,
        /// deletes the temporary file and resets state; unlike the abort path it does not wait
        /// after killing.
        /// </summary>
        private void CleanupFailedStartLocked()
        {
            try
            {
                _ffmpegInputStream?.Dispose();
            }
            catch
            {
                // Ignoruję.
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
                    // Ignoruję.
                }

                try
                {
                    _ffmpegProcess.Dispose();
                }
                catch
                {
                    // Ignoruję.
                }

                _ffmpegProcess = null;
            }

            SafeDeleteFile(_currentTemporaryFilePath);

            ResetRecordingStateLocked();
        }

        /// <summary>
        /// Clears fields only; it disposes nothing, so callers must close the stream and process
        /// first. The pending-stop token is left to CancelPendingStopLocked.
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

        // ==========================================================
        // ffmpeg
        // ==========================================================

        private ProcessStartInfo BuildFfmpegStartInfo(
            string outputFilePath)
        {
            // Raw signed 16-bit little-endian input at the configured rate and channel count is
            // read from stdin (pipe:0). Output is mono MP3 at the same rate and bitrate. "-y"
            // overwrites the temporary file if one exists.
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

            // Only stdin and stderr are redirected; stdout stays unredirected because the MP3 goes
            // to a file. The working directory is ffmpeg's own folder, or the application base
            // directory when no folder can be taken from the path.
            return new ProcessStartInfo
            {
                FileName = FfmpegPath,
                Arguments = arguments,

                UseShellExecute = false,
                CreateNoWindow = true,

                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = false,

                WorkingDirectory =
                    Path.GetDirectoryName(FfmpegPath) ??
                    AppDomain.CurrentDomain.BaseDirectory,

                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        /// <summary>
        /// Throws on the first bad setting; StartRecordingLocked turns this into an error event and
        /// a false result.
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

        // ==========================================================
        // Nazwy plików
        // ==========================================================

        private string BuildFileName(
            DateTime localStartTime,
            string? channelName,
            string? mode)
        {
            // Format:
            // yyyy-MM-dd_HH-mm-ss.mp3

            StringBuilder builder = new();

            // The timestamp comes first, so files in one frequency folder sort by start time.
            builder.Append(
                localStartTime.ToString(
                    "yyyy-MM-dd_HH-mm-ss",
                    CultureInfo.InvariantCulture));

            // Channel and mode are each trimmed and sanitized on their own; a value that cleans
            // down to nothing is left out instead of adding a bare underscore.
            if (IncludeChannelNameInFileName &&
                !string.IsNullOrWhiteSpace(channelName))
            {
                string cleanedChannel = SanitizeFileName(channelName.Trim());

                if (!string.IsNullOrWhiteSpace(cleanedChannel))
                {
                    builder.Append('_');
                    builder.Append(cleanedChannel);
                }
            }

            if (IncludeModeInFileName &&
                !string.IsNullOrWhiteSpace(mode))
            {
                string cleanedMode = SanitizeFileName(mode.Trim());

                if (!string.IsNullOrWhiteSpace(cleanedMode))
                {
                    builder.Append('_');
                    builder.Append(cleanedMode);
                }
            }

            // A final pass over the joined name also collapses any double underscores formed at
            // the joins.
            return SanitizeFileName(builder.ToString());
        }

        /// <summary>
        /// Fixed six decimals in the invariant culture, so folder names use a period and stay the
        /// same for one frequency on any machine locale.
        /// </summary>
        private static string FormatFrequencyMHz(double frequencyHz)
        {
            double megaHertz = frequencyHz / 1_000_000.0;

            return megaHertz.ToString(
                "0.000000",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name on the current platform with '_',
        /// trims, then collapses runs of underscores: "a//b" becomes "a__b" and then "a_b". Empty
        /// or whitespace input gives "Unknown".
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            char[] invalidCharacters = Path.GetInvalidFileNameChars();

            StringBuilder builder = new(value.Length);

            foreach (char character in value)
            {
                bool invalid = false;

                foreach (char invalidCharacter in invalidCharacters)
                {
                    if (character == invalidCharacter)
                    {
                        invalid = true;
                        break;
                    }
                }

                builder.Append(invalid ? '_' : character);
            }

            string cleaned = builder.ToString().Trim();

            // Replacing repeatedly is needed because one pass turns "___" into "__", not "_".
            while (cleaned.Contains("__", StringComparison.Ordinal))
            {
                cleaned = cleaned.Replace("__", "_", StringComparison.Ordinal);
            }

            return string.IsNullOrWhiteSpace(cleaned) ? "Unknown" : cleaned;
        }

        /// <summary>
        /// Tries the plain name, then name_002 up to name_9999, each checked against both the final
        /// and the ".recording" file; when all are taken, a GUID suffix is used without checking.
        /// </summary>
        private static string GetUniqueFilePath(
            string directory,
            string baseFileName,
            string extension)
        {
            string candidate = Path.Combine(
                directory,
                baseFileName + extension);

            if (!File.Exists(candidate) &&
                !File.Exists(candidate + ".recording"))
            {
                return candidate;
            }

            for (int index = 2; index < 10_000; index++)
            {
                candidate = Path.Combine(
                    directory,
                    baseFileName + "_" +
                    index.ToString("000", CultureInfo.InvariantCulture) +
                    extension);

                if (!File.Exists(candidate) &&
                    !File.Exists(candidate + ".recording"))
                {
                    return candidate;
                }
            }

            return Path.Combine(
                directory,
                baseFileName + "_" +
                Guid.NewGuid().ToString("N") +
                extension);
        }

        /// <summary>
        /// The directory is created again in case the folder was removed during the recording. An
        /// existing final file is deleted first because File.Move with two arguments throws when
        /// the target exists.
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
        /// Best-effort delete: a missing path, a missing file or a failed delete are all ignored.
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
                // Ignoruję.
            }
        }

        // ==========================================================
        // Eventy
        // ==========================================================

        private void RaiseRecordingStarted(
            TransmissionRecordingStartedEventArgs eventArgs)
        {
            // Exceptions from handlers are swallowed so a failing subscriber cannot leave the
            // recorder half-started while it holds the lock.
            try
            {
                RecordingStarted?.Invoke(this, eventArgs);
            }
            catch
            {
                // Event subscriber nie może zabić recorder.
            }
        }

        private void RaiseRecordingStopped(
            TransmissionRecordingStoppedEventArgs eventArgs)
        {
            try
            {
                RecordingStopped?.Invoke(this, eventArgs);
            }
            catch
            {
                // Event subscriber nie może zabić recorder.
            }
        }

        /// <summary>
        /// Raised from inside locked paths and from the stop task; the handler gets the exception
        /// and the file path passed in.
        /// </summary>
        private void RaiseRecordingError(
            Exception exception,
            string? filePath)
        {
            try
            {
                RecordingError?.Invoke(
                    this,
                    new TransmissionRecordingErrorEventArgs(
                        exception,
                        filePath));
            }
            catch
            {
                // Ignoruję.
            }

            // The trace line is written after the handler, even when there is no subscriber or the
            // handler throws.
            Trace.WriteLine(
                "RTL-SDR recording error: " +
                exception);
        }

        private void ThrowIfDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// Stops gracefully, so Dispose can block for several seconds while ffmpeg finishes, then
        /// marks the recorder disposed under the same lock.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            lock (_syncRoot)
            {
                // Checked again under the lock because two threads may both pass the first check.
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
                    // Falls back to killing ffmpeg and deleting the partial file if the graceful
                    // stop throws.
                    AbortRecordingLocked();
                }

                _disposed = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
