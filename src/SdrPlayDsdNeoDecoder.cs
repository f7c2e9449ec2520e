/*
 * Converts raw I/Q blocks into discriminator PCM, feeds that PCM to an external DSD-neo process,
 * and raises its decoded audio as events. ProcessIq runs each block through the shared
 * discriminator and places the bytes in a bounded queue. Prepare starts or restarts the process
 * for the requested mode under _syncRoot. Once the process has started, one task writes queued
 * blocks to its standard input, one receives 8 kHz 16-bit audio datagrams on a loopback UDP port,
 * and one forwards standard-error lines as diagnostics, while standard output is copied away.
 * StopInternal cancels these tasks, ends the process and clears the queue and discriminator state,
 * so the session after a stop or mode change starts fresh.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace LandaLia;

/// <summary>
/// ProcessIq may run on a capture thread while Stop or Dispose run elsewhere. The process, pipe,
/// socket and task fields change only under _syncRoot, while the input queue and its counter rely
/// on concurrent and interlocked operations.
/// </summary>
public sealed class SdrPlayDsdNeoDecoder : IDisposable
{
    /// <summary>
    /// Rate of the PCM written to the decoder, also passed as its -s argument; ProcessIq drops any
    /// block whose source rate is below this.
    /// </summary>
    private const int DecoderInputSampleRate = 48000;
    /// <summary>
    /// Rate stamped on every decoded-audio event; the D-Star voice filter separately assumes the
    /// same 8000 Hz.
    /// </summary>
    private const int DecoderOutputSampleRate = 8000;

    private readonly object _syncRoot = new();
    /// <summary>
    /// The writer task drains this queue; _inputAvailable is released once per enqueue to wake it,
    /// and _queuedBlocks mirrors the queue length for the drop-oldest limit.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _inputQueue = new();
    private readonly SemaphoreSlim _inputAvailable = new(0);
    /// <summary>
    /// Reset on every start and stop so a new session does not carry over state from earlier
    /// blocks.
    /// </summary>
    private readonly SdrPlayDigitalDiscriminator _discriminator = new();

    private CancellationTokenSource? _cancellation;
    private Task? _writerTask;
    private Task? _readerTask;
    private Task? _errorReaderTask;
    private Process? _process;
    private Stream? _processInput;
    private UdpClient? _audioReceiver;
    private Task? _stdoutDrainTask;
    private SdrPlayDsdNeoMode _currentMode;
    private bool _disposed;
    /// <summary>
    /// Earliest time Prepare may attempt another start after a failure; DateTime.MinValue means no
    /// backoff is active.
    /// </summary>
    private DateTime _retryStartUtc = DateTime.MinValue;
    private int _queuedBlocks;

    /// <summary>
    /// Used both as the working directory of the launched process and as the root of the launcher
    /// search.
    /// </summary>
    public string DsdNeoDirectory { get; set; }

    /// <summary>
    /// Maximum number of converted blocks allowed inside the DSD-neo input queue.
    /// Keeping this small is important because old audio must not be decoded after a retune.
    /// </summary>
    public int MaximumQueuedBlocks { get; set; } = 100;

    /// <summary>
    /// Scaled in ConvertIqToDiscriminatorPcm; the default of 10000 gives a discriminator gain of
    /// about 0.636.
    /// </summary>
    public float InputGain { get; set; } = 10000f;

    /// <summary>
    /// Only gates forwarding of the decoder's standard-error lines; start, stop and error messages
    /// are raised regardless.
    /// </summary>
    public bool EnableDiagnostics { get; set; } = true;

    public bool IsRunning
    {
        get
        {
            // Monitor locks are reentrant, so Prepare can read IsRunning while already holding
            // this lock.
            lock (_syncRoot)
                return _process is not null && !_process.HasExited;
        }
    }

    public SdrPlayDsdNeoMode CurrentMode => _currentMode;

    public int InputSampleRate => DecoderInputSampleRate;

    public int OutputSampleRate => DecoderOutputSampleRate;

    public event EventHandler<SdrPlayDsdNeoDecodedAudioEventArgs>? DecodedAudioAvailable;

    public event EventHandler<string>? DiagnosticMessage;

    public event EventHandler<SdrPlayDsdNeoMode>? ModeChanged;

    public SdrPlayDsdNeoDecoder()
    {
        DsdNeoDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LandaLia",
            "Tools",
            "DSDNeo");
    }

    /// <summary>
    /// Convert native RTL-SDR/SDRSharp I/Q and queue it for DSD-neo.
    /// This deliberately always runs the same SDRSharp FM Discriminator code, including DStar.
    /// </summary>
    public void ProcessIq(
        SdrPlayDsdNeoMode mode,
        short[] inputI,
        short[] inputQ,
        double sourceSampleRate,
        double offsetHz = 0)
    {
        // Dispose sets this flag before calling Stop, so blocks arriving during disposal are
        // dropped instead of restarting the process.
        if (_disposed)
            return;
        // Empty or mismatched I/Q arrays are ignored silently, without a diagnostic.
        if (inputI is null || inputQ is null || inputI.Length == 0 || inputI.Length != inputQ.Length)
            return;
        if (sourceSampleRate < DecoderInputSampleRate)
            return;

        try
        {
            // Starts the process on first use or after a mode change; during the retry backoff
            // this returns false and the block is discarded.
            if (!Prepare(mode))
                return;

            var discriminatorPcm = ConvertIqToDiscriminatorPcm(inputI, inputQ, sourceSampleRate, offsetHz);
            if (discriminatorPcm.Length == 0)
                return;

            QueueInput(discriminatorPcm);
        }
        catch (Exception ex)
        {
            // Errors are reported and swallowed so the caller's capture loop keeps running.
            RaiseDiagnostic("DSD-neo ProcessIq error: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes interleaved unsigned 8-bit RTL-SDR I/Q, centred on 127.5, and passes it on as 16-bit
    /// I and Q to the converter above.
    /// </summary>
    public void ProcessIq(SdrPlayDsdNeoMode mode, byte[] iq, int length, uint sampleRate)
    {
        if (iq is null)
            return;

        // A trailing odd byte is ignored: a length of 9 yields 4 I/Q pairs.
        var count = Math.Min(length, iq.Length) / 2;
        var inputI = new short[count];
        var inputQ = new short[count];
        for (var n = 0; n < count; n++)
        {
            // Byte 255 maps to 32640, 0 maps to -32640 and 128 maps to 128, so nearly the full
            // short range is used.
            inputI[n] = (short)((iq[2 * n] - 127.5f) * 256f);
            inputQ[n] = (short)((iq[2 * n + 1] - 127.5f) * 256f);
        }

        // This overload always passes a zero frequency offset.
        ProcessIq(mode, inputI, inputQ, sampleRate);
    }

    /// <summary>Start or restart DSD-neo for the requested mode.</summary>
    public bool Prepare(SdrPlayDsdNeoMode mode)
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return false;
            // During the five-second backoff after a failed start, callers get false and no new
            // attempt is made.
            if (DateTime.UtcNow < _retryStartUtc)
                return false;

            try
            {
                // A live process in the same mode keeps its session; any other case leads to a
                // restart.
                if (IsRunning && _currentMode == mode)
                    return true;

                // Also covers a process that has already exited, so its tasks and pipes are
                // cleaned up before the new one starts.
                if (_process is not null)
                    StopInternal();

                StartInternal(mode);
                return true;
            }
            catch (Exception ex)
            {
                // Clears any partly built state from StartInternal before arming the backoff.
                StopInternal();
                _retryStartUtc = DateTime.UtcNow.AddSeconds(5);
                RaiseDiagnostic("DSD-neo unavailable; scanning continues: " + ex.Message);
                return false;
            }
        }
    }

    private void StartInternal(SdrPlayDsdNeoMode mode)
    {
        // The launcher is located first so a missing install throws before any socket or process
        // exists.
        var launcher = FindDsdNeoLauncher();
        ResetDiscriminator();
        ClearQueue();
        _currentMode = mode;

        var demodArg = mode switch
        {
            SdrPlayDsdNeoMode.DStar => "-fd -mg",
            SdrPlayDsdNeoMode.Ysf => "-fy -mc",
            _ => "-fa"
        };

        // Binding to port 0 lets the operating system pick a free loopback port, which is read
        // back and given to the decoder as its UDP output target.
        var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        receiver.Client.ReceiveBufferSize = 1024 * 1024;
        var outputPort = ((IPEndPoint)receiver.Client.LocalEndPoint!).Port;
        var arguments =
            $"{demodArg} -i - -s {DecoderInputSampleRate} " +
            $"-o udp:127.0.0.1:{outputPort} " +
            "--frontend none";
        var startInfo = BuildProcessStartInfo(launcher, arguments);

        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        process.Exited += Process_Exited;

        bool started;
        try
        {
            started = process.Start();
        }
        catch
        {
            // The receiver and process are not stored in fields yet, so they are disposed here;
            // the rethrown exception reaches Prepare, which arms the backoff.
            receiver.Dispose();
            process.Dispose();
            throw;
        }

        if (!started)
        {
            receiver.Dispose();
            process.Dispose();
            throw new InvalidOperationException("Cannot start DSD-neo.");
        }

        // Fields are assigned only after a successful start, so StopInternal never sees a
        // half-started session.
        _process = process;
        // The raw base stream is used because the data written is binary PCM, not text.
        _processInput = process.StandardInput.BaseStream;
        _audioReceiver = receiver;
        _cancellation = new CancellationTokenSource();

        var token = _cancellation.Token;
        var input = _processInput;
        // DSD-neo also writes diagnostics/PCM to stdout. Do not leave this pipe undrained.
        _stdoutDrainTask = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, token);
        // Each loop receives the stream, receiver or process captured now rather than reading the
        // fields, which StopInternal sets to null.
        _writerTask = Task.Run(() => InputWriterLoopAsync(input, token));
        _readerTask = Task.Run(() => OutputReaderLoopAsync(receiver, token));
        _errorReaderTask = Task.Run(() => ErrorReaderLoopAsync(process, token));

        RaiseDiagnostic("DSD-neo started. Mode: " + mode);
        // Handler exceptions are swallowed so they cannot fail the start and trigger the retry
        // backoff.
        try { ModeChanged?.Invoke(this, mode); } catch { }
    }

    /// <summary>
    /// Batch files cannot be started directly when UseShellExecute is false, so they run through
    /// the command interpreter; both branches redirect all three standard streams and set
    /// DSD_NEO_NO_BOOTSTRAP.
    /// </summary>
    private ProcessStartInfo BuildProcessStartInfo(string launcher, string arguments)
    {
        var extension = Path.GetExtension(launcher);
        if (string.Equals(extension, ".bat", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(extension, ".cmd", StringComparison.OrdinalIgnoreCase))
        {
            // With /s, cmd strips only the outermost pair of quotes from the /c text, leaving the
            // launcher path quoted even if it contains spaces; /d skips AutoRun commands.
            var info = new ProcessStartInfo
            {
                FileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe",
                Arguments = "/d /s /c \"\"" + launcher + "\" " + arguments + "\"",
                WorkingDirectory = DsdNeoDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // run-dsd-neo.bat can inspect files and run an installer when components
            // are missing. SDR Port must show a localized failure instead.
            info.Environment["DSD_NEO_NO_BOOTSTRAP"] = "1";
            return info;
        }

        var processInfo = new ProcessStartInfo
        {
            FileName = launcher,
            Arguments = arguments,
            WorkingDirectory = DsdNeoDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        processInfo.Environment["DSD_NEO_NO_BOOTSTRAP"] = "1";
        return processInfo;
    }

    /// <summary>
    /// Fixed names in the top directory win; otherwise the first .exe, then the first .bat, found
    /// anywhere below whose file name contains dsd, in the file system's enumeration order.
    /// </summary>
    private string FindDsdNeoLauncher()
    {
        if (!Directory.Exists(DsdNeoDirectory))
            throw new DirectoryNotFoundException("DSD-neo directory not found:\n" + DsdNeoDirectory);

        string[] exactNames =
        {
            "dsd-neo.exe",
            "dsdneo.exe",
            "dsd-neo.bat",
            "run-dsd-neo.bat",
            "dsdneo.bat"
        };
        foreach (var name in exactNames)
        {
            var path = Path.Combine(DsdNeoDirectory, name);
            if (File.Exists(path))
                return path;
        }

        var executable = Directory.GetFiles(DsdNeoDirectory, "*.exe", SearchOption.AllDirectories)
            .FirstOrDefault(path => Path.GetFileName(path).Contains("dsd", StringComparison.OrdinalIgnoreCase));
        if (executable is not null)
            return executable;

        var script = Directory.GetFiles(DsdNeoDirectory, "*.bat", SearchOption.AllDirectories)
            .FirstOrDefault(path => Path.GetFileName(path).Contains("dsd", StringComparison.OrdinalIgnoreCase));
        if (script is not null)
            return script;

        throw new FileNotFoundException(
            "Cannot find DSD-neo executable or launcher in:\n" + DsdNeoDirectory);
    }

    /// <summary>
    /// Returns 16-bit little-endian PCM after SDRSharp's FM IQ Digital Discriminator
    /// and Gain. This is intentionally identical for all DSD-neo modes, including DStar.
    /// </summary>
    internal byte[] ConvertIqToDiscriminatorPcm(
        short[] inputI,
        short[] inputQ,
        double rate,
        double offsetHz)
    {
        // With InputGain at 10000 this is 10000 / 32768 * 2.0833333, about 0.636.
        var gain = InputGain / 32768f * 2.0833333f;

        // Output samples are scaled by 32768 below and clamped, so values beyond -1 to 1 saturate.
        var samples = _discriminator.Process(
            inputI,
            inputQ,
            rate,
            false,
            gain,
            offsetHz,
            2500.0);
        // Two bytes per sample, low byte first: -2 (0xFFFE) is written as 0xFE then 0xFF.
        var pcm = new byte[samples.Length * 2];
        for (var i = 0; i < samples.Length; i++)
        {
            // Without the clamp a sample of 1.0 would give 32768, which does not fit; it becomes
            // 32767.
            var value = (short)Math.Clamp(
                samples[i] * 32768f,
                short.MinValue,
                short.MaxValue);
            pcm[i * 2] = (byte)value;
            pcm[i * 2 + 1] = (byte)(value >> 8);
        }
        return pcm;
    }

    /// <summary>
    /// Drop-oldest bound: with MaximumQueuedBlocks at 100 and 100 blocks waiting, one old block is
    /// removed before the new one is added, so the writer sends the most recent audio.
    /// </summary>
    private void QueueInput(byte[] pcm)
    {
        while (Volatile.Read(ref _queuedBlocks) >= MaximumQueuedBlocks)
        {
            // An empty queue ends the loop even if the counter disagrees, so a limit of zero or
            // less still lets one block through.
            if (!_inputQueue.TryDequeue(out _))
                break;
            Interlocked.Decrement(ref _queuedBlocks);
        }

        _inputQueue.Enqueue(pcm);
        Interlocked.Increment(ref _queuedBlocks);
        try
        {
            _inputAvailable.Release();
        }
        catch
        {
            // Decoder is being stopped.
        }
    }

    /// <summary>
    /// One semaphore signal can drain several blocks, so later waits may wake with nothing queued;
    /// that only loops back to the wait.
    /// </summary>
    private async Task InputWriterLoopAsync(Stream stream, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await _inputAvailable.WaitAsync(cancellationToken);

                while (_inputQueue.TryDequeue(out var block))
                {
                    Interlocked.Decrement(ref _queuedBlocks);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (stream is null)
                        return;
                    await stream.WriteAsync(block, cancellationToken);
                    // Flushing after each block hands the audio to the decoder at once instead of
                    // leaving it in the pipe buffer.
                    await stream.FlushAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any write error, such as a broken pipe after the process exits, ends this loop;
                // the next Prepare call then sees a dead process and restarts everything.
                RaiseDiagnostic("DSD-neo input error: " + ex.Message);
                break;
            }
        }
    }

    /// <summary>
    /// Each datagram is read as little-endian 16-bit PCM; empty or odd-length datagrams are
    /// skipped.
    /// </summary>
    private async Task OutputReaderLoopAsync(UdpClient receiver, CancellationToken cancellationToken)
    {
        // Created per session so the filter history starts at zero after every restart.
        var voiceFilter = new SdrPlayDStarVoiceFilter();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var result = await receiver.ReceiveAsync(cancellationToken);
                var bytes = result.Buffer;
                if (bytes.Length == 0 || bytes.Length % 2 != 0)
                    continue;

                var samples = new float[bytes.Length / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = (short)(bytes[i * 2] | (bytes[i * 2 + 1] << 8)) / 32768f;

                // Filtered in place, so the event carries the filtered array and its RMS and peak
                // describe the filtered audio.
                if (_currentMode == SdrPlayDsdNeoMode.DStar)
                    voiceFilter.Process(samples);

                try
                {
                    DecodedAudioAvailable?.Invoke(this, new SdrPlayDsdNeoDecodedAudioEventArgs(
                        samples,
                        DecoderOutputSampleRate,
                        CalculateRms(samples),
                        CalculatePeak(samples),
                        _currentMode));
                }
                catch
                {
                    // Audio output must never stop the decoder thread.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            RaiseDiagnostic("DSD-neo audio receive error: " + ex.Message);
        }
    }

    private async Task ErrorReaderLoopAsync(Process? process, CancellationToken cancellationToken)
    {
        if (process is null)
            return;

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The token is not passed here; the loop ends when the stream reports end of
                // output by returning null, or when the read throws.
                var line = await process.StandardError.ReadLineAsync();
                if (line is null)
                    break;
                if (EnableDiagnostics)
                    RaiseDiagnostic("DSD-neo: " + line);
            }
        }
        catch
        {
        }
    }

    public void Stop()
    {
        lock (_syncRoot)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Order matters: cancel first, wake the writer, then close stdin so the decoder sees end of
    /// input, and wait up to one second before killing the process tree.
    /// </summary>
    private void StopInternal()
    {
        try
        {
            _cancellation?.Cancel();
            try
            {
                _inputAvailable.Release();
            }
            catch
            {
            }

            try { _processInput?.Close(); } catch { }

            var process = _process;
            _process = null;
            if (process is not null)
            {
                try
                {
                    // Detaching the handler first keeps a deliberate stop from raising the exit
                    // diagnostic.
                    process.Exited -= Process_Exited;
                    if (!process.HasExited && !process.WaitForExit(1000))
                        process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                process.Dispose();
            }
        }
        finally
        {
            // Waits at most 1.5 s in total for the loops; disposing the receiver afterwards also
            // ends a pending receive.
            try { Task.WaitAll(new[] { _writerTask, _readerTask, _errorReaderTask, _stdoutDrainTask }.Cast<Task>().Where(t => t is not null).ToArray(), 1500); }
            catch { }
            _processInput = null;
            _audioReceiver?.Dispose();
            _audioReceiver = null;
            _stdoutDrainTask = null;
            _writerTask = null;
            _readerTask = null;
            _errorReaderTask = null;
            _cancellation?.Dispose();
            _cancellation = null;
            // Cleared after the writer has been stopped so no block from the old session reaches a
            // new process.
            ClearQueue();
            ResetDiscriminator();
        }
    }

    private void Process_Exited(object? sender, EventArgs e)
    {
        RaiseDiagnostic("DSD-neo process stopped.");
    }

    /// <summary>
    /// Stopping is enough: the next ProcessIq call restarts the process with a reset discriminator
    /// and an empty queue.
    /// </summary>
    public void ResetSignal()
    {
        Stop();
    }

    private void ResetDiscriminator()
    {
        _discriminator.Reset();
    }

    private void ClearQueue()
    {
        while (_inputQueue.TryDequeue(out _))
        {
        }
        Interlocked.Exchange(ref _queuedBlocks, 0);
    }

    /// <summary>
    /// For samples 0.5 and -0.5 the result is 0.5; an empty array returns 0 instead of dividing by
    /// zero.
    /// </summary>
    private static float CalculateRms(float[] samples)
    {
        if (samples.Length == 0)
            return 0f;
        double sum = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            double value = samples[i];
            sum += value * value;
        }
        return (float)Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// Largest absolute sample value; an empty array gives 0.
    /// </summary>
    private static float CalculatePeak(float[] samples)
    {
        float peak = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            var value = Math.Abs(samples[i]);
            if (value > peak)
                peak = value;
        }
        return peak;
    }

    /// <summary>
    /// Always written to Trace, even with no subscribers; subscriber exceptions are swallowed
    /// because this also runs on background tasks.
    /// </summary>
    private void RaiseDiagnostic(string message)
    {
        Trace.WriteLine("[DSD-neo] " + message);
        try { DiagnosticMessage?.Invoke(this, message); } catch { }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        Stop();
        // Disposed only after Stop has cancelled the writer and waited for it.
        _inputAvailable.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Samples is the array built by the reader loop and is passed without copying, so all handlers
/// share it.
/// </summary>
public sealed class SdrPlayDsdNeoDecodedAudioEventArgs : EventArgs
{
    public SdrPlayDsdNeoDecodedAudioEventArgs(
        float[] samples,
        int sampleRate,
        float rms,
        float peak,
        SdrPlayDsdNeoMode mode)
    {
        Samples = samples;
        SampleRate = sampleRate;
        Rms = rms;
        Peak = peak;
        Mode = mode;
    }

    public float[] Samples { get; }
    public int SampleRate { get; }
    public float Rms { get; }
    public float Peak { get; }
    public SdrPlayDsdNeoMode Mode { get; }
}

/// <summary>
/// Second-order low-pass filter applied to decoded DStar voice audio.
/// </summary>
internal sealed class SdrPlayDStarVoiceFilter
{
    private readonly double _b0;
    private readonly double _b1;
    private readonly double _b2;
    private readonly double _a1;
    private readonly double _a2;
    /// <summary>
    /// Filter state carried from one Process call to the next, so datagram boundaries do not
    /// restart the filter.
    /// </summary>
    private double _z1;
    private double _z2;

    /// <summary>
    /// With 3000 Hz at 8000 Hz, omega is 0.75π, cos about -0.707 and alpha 0.5, so a0 is 1.5, b0
    /// about 0.569, b1 about 1.138, a1 about 0.943 and a2 about 0.333; the gain at DC works out to
    /// 1.
    /// </summary>
    public SdrPlayDStarVoiceFilter()
    {
        const double cutoffHz = 3000.0;
        const double sampleRateHz = 8000.0;
        const double q = 0.7071067811865476;
        var omega = 2 * Math.PI * cutoffHz / sampleRateHz;
        var cos = Math.Cos(omega);
        var alpha = Math.Sin(omega) / (2 * q);
        var a0 = 1 + alpha;
        _b0 = ((1 - cos) / 2) / a0;
        _b1 = (1 - cos) / a0;
        _b2 = _b0;
        _a1 = (-2 * cos) / a0;
        _a2 = (1 - alpha) / a0;
    }

    public void Process(float[] samples)
    {
        for (var i = 0; i < samples.Length; i++)
        {
            var x = samples[i];
            // Transposed direct form II: y uses the stored state, then both state terms are
            // updated from x and y for the next sample.
            var y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            samples[i] = (float)y;
        }
    }
}

/// <summary>Auto lets DSD-neo detect the protocol itself ("-fa").</summary>
public enum SdrPlayDsdNeoMode
{
    Auto,
    DStar,
    Ysf
}
