/*
 * Three independent pieces of a radio receive path live here. RtlBufferedIqReader runs the native
 * asynchronous USB read on its own thread, copies each driver buffer into a bounded queue, and
 * lets Read drain it in caller-sized chunks. RadioSidebandDemodulator turns IQ samples into 48 kHz
 * audio by mixing the chosen signal to zero, low-pass filtering, resampling by linear
 * interpolation and shifting back up by an audio tone. RadioSpectrumFeed holds only the newest
 * spectrum frame for a display, written by Publish and read through Latest from other threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace LandaLia;

internal sealed class RadioSidebandDemodulator
{
    /// <summary>
    /// Three cascaded biquads per channel; the Q values in Configure are those of a sixth-order
    /// Butterworth low-pass.
    /// </summary>
    private readonly Filter[] _i = new Filter[3], _q = new Filter[3];
    private double _rate, _offset, _clock, _oscI, _oscQ, _rotI, _rotQ, _audioPhase, _audioStep, _lastI, _lastQ, _dc;
    private string _mode = "";
    private int _count;
    /// <summary>
    /// A zero rate never matches a real rate, so the next Process call rebuilds filters and clears
    /// all state.
    /// </summary>
    public void Reset() => _rate = 0;
    private void Configure(double rate, string mode, double offset)
    {
        // Returning early keeps filter, oscillator and resampler state across calls, so
        // consecutive buffers join without glitches.
        if (_rate == rate && _mode == mode && _offset == offset) return;
        _rate = rate; _mode = mode; _offset = offset;
        // For Usb, with a 1350 Hz cutoff around +1650, the band from offset+300 to offset+3000 Hz
        // is kept, and the later audio shift puts it back at 300–3000 Hz; Lsb mirrors this below
        // the offset.
        double tone = mode == "Usb" ? 1650 : mode == "Lsb" ? -1650 : 0;
        double cutoff = mode is "Cw" or "Cwr" ? 250 : mode == "Dsb" ? 3000 : 1350;
        double[] qualities = [.5176380902, .7071067812, 1.931851653];
        for (int i = 0; i < 3; i++) { _i[i] = new Filter(rate, cutoff, qualities[i]); _q[i] = new Filter(rate, cutoff, qualities[i]); }
        double angle = -2 * Math.PI * (offset + tone) / rate;
        _rotI = Math.Cos(angle); _rotQ = Math.Sin(angle); _oscI = 1; _oscQ = 0;
        // The audio step is per output sample, hence 48000. Cw hears a carrier at the offset as a
        // 700 Hz tone; Dsb and unknown modes use no shift.
        _audioStep = 2 * Math.PI * (mode == "Cw" ? 700 : mode == "Cwr" ? -700 : tone) / 48000; _clock = _audioPhase = _lastI = _lastQ = _dc = 0; _count = 0;
    }
    public float[] Process(short[] i, short[] q, double rate, string mode, float volume, double offset = 0)
    {
        Configure(rate, mode, offset);
        // Capacity estimate: 24000 samples at 2.4 MHz gives 481 outputs.
        var values = new List<float>((int)(i.Length * 48000.0 / rate) + 1);
        for (int n = 0; n < Math.Min(i.Length, q.Length); n++)
            Sample(i[n] / 32768.0, q[n] / 32768.0, volume, values);
        return values.ToArray();
    }

    /// <summary>
    /// Bytes are interleaved unsigned I,Q pairs, so length counts bytes and the estimate uses
    /// 24000. A trailing odd byte is skipped, and (b - 127.5) / 128 maps 0..255 to about ±0.996.
    /// </summary>
    public List<float> Process(byte[] iq, int length, double rate, string mode, float volume)
    {
        Configure(rate, mode, 0);
        var values = new List<float>((int)(length * 24000.0 / rate) + 1);
        for (int n = 0; n + 1 < Math.Min(length, iq.Length); n += 2)
            Sample((iq[n] - 127.5) / 128, (iq[n + 1] - 127.5) / 128, volume, values);
        return values;
    }

    private void Sample(double i, double q, float volume, List<float> result)
    {
        { // tune current signal to zero
            double tunedI = i * _oscI - q * _oscQ;
            q = i * _oscQ + q * _oscI;
            i = tunedI;
            // The oscillator advances by one multiply with the fixed rotation phasor. Rounding
            // makes its magnitude drift, so every 4096 samples it is rescaled to unit length.
            double rotI = _oscI * _rotI - _oscQ * _rotQ;
            _oscQ = _oscI * _rotQ + _oscQ * _rotI;
            _oscI = rotI;
            if (++_count == 4096) { double gain = 1 / Math.Sqrt(_oscI * _oscI + _oscQ * _oscQ); _oscI *= gain; _oscQ *= gain; _count = 0; }
        }
        for (int stage = 0; stage < 3; stage++) { i = _i[stage].Process(i); q = _q[stage].Process(q); }
        // Output samples per input sample. At 2.4 MHz the step is 0.02, so one output is made
        // every 50 inputs; at most one output comes from each input.
        double step = 48000 / _rate;
        _clock += step;
        if (_clock >= 1)
        {
            _clock -= 1;
            // After subtracting 1, _clock is how far past the output instant this sample lies.
            // With step 0.02 and _clock going from 0.995 to 1.015, _clock becomes 0.015 and blend
            // is 0.25, a quarter of the way from the previous sample.
            double blend = 1 - _clock / step;
            double blendedI = _lastI + blend * (i - _lastI);
            double blendedQ = _lastQ + blend * (q - _lastQ);
            // Real part of the sample rotated by the audio phase; IEEERemainder keeps that phase
            // within ±π.
            double audio = blendedI * Math.Cos(_audioPhase) - blendedQ * Math.Sin(_audioPhase);
            _audioPhase = Math.IEEERemainder(_audioPhase + _audioStep, 2 * Math.PI);
            // A slow one-pole average tracks DC and is subtracted; the result gets a fixed gain of
            // 4 times volume and is clamped to ±1.
            _dc += .001 * (audio - _dc);
            result.Add((float)Math.Clamp((audio - _dc) * volume * 4, -1, 1));
        }
        // The filtered sample is kept so the next output can interpolate toward it.
        _lastI = i; _lastQ = q;
    }

    private sealed class Filter
    {
        private readonly double b0, b1, b2, a1, a2;
        private double z1, z2;
        public Filter(double rate, double cutoff, double quality)
        {
            // Standard biquad low-pass coefficients, already divided by a0 = 1 + alpha. Process
            // runs them in transposed direct form II, with z1 and z2 carrying state between
            // samples.
            double w = 2 * Math.PI * cutoff / rate, cosine = Math.Cos(w), alpha = Math.Sin(w) / (2 * quality);
            b0 = (1 - cosine) / (2 * (1 + alpha)); b1 = 2 * b0; b2 = b0; a1 = -2 * cosine / (1 + alpha); a2 = (1 - alpha) / (1 + alpha);
        }
        public double Process(double x)
        {
            double y = b0 * x + z1;
            z1 = b1 * x - a1 * y + z2;
            z2 = b2 * x - a2 * y;
            return y;
        }
    }
}

internal sealed class RadioSpectrumFeed
{
    internal sealed record Frame(double[] Levels, double StartHz, double BinHz,
        uint CenterHz, DateTime ReceivedUtc, bool CenterOnMemory = false);

    private Frame? _latest;
    private volatile bool _displayActive;

    public bool DisplayActive
    {
        get => _displayActive;
        set
        {
            _displayActive = value;
            // Dropping the frame on hide stops a stale spectrum from showing when the display
            // returns.
            if (!value) Volatile.Write(ref _latest, null);
        }
    }

    public RadioScopeEffects Effects { get; set; } = RadioScopeEffects.Load(null);
    public double ScopeFontScale { get; set; } = 1;
    public RadioPeakMemory PeakMemory { get; } = new();
    public RadioNoiseReduction NoiseReduction { get; } = new();

    /// <summary>
    /// Style index and font scale start from the loaded effects settings.
    /// </summary>
    public RadioSpectrumFeed()
    {
        VisualStyleIndex = Effects.Style;
        ScopeFontScale = Effects.FontScale;
    }

    public Frame? Latest => Volatile.Read(ref _latest);
    public int VisualStyleIndex { get; set; }

    public void Publish(double[] levels, double startOffsetHz, double binHz, uint centerHz)
    {
        if (!_displayActive) return;
        // Frames with fewer than two bins or a non-finite or non-positive bin width are ignored.
        if (levels.Length < 2 || !double.IsFinite(binHz) || binHz <= 0 || !double.IsFinite(startOffsetHz)) return;
        double start = centerHz + startOffsetHz;
        uint memory = PeakMemory.ReceiveFrequencyHz;
        // Centered only when the memory frequency lies strictly inside the span. For example, 1024
        // bins of 2343.75 Hz from 98,800,000 Hz span up to 101,197,656.25 Hz, and the frame's
        // center becomes that memory frequency.
        bool centered = PeakMemory.Enabled && memory > start && memory < start + binHz * (levels.Length - 1);

        // Levels are cloned so the caller can reuse its buffer after publishing. A frame stored
        // while the display was being hidden is cleared again, so it never outlasts the clear.
        Interlocked.Exchange(ref _latest, new Frame((double[])levels.Clone(), start, binHz, centered ? memory : centerHz,
            DateTime.UtcNow, centered));
        if (!_displayActive) Volatile.Write(ref _latest, null);
    }
}

internal sealed class RtlBufferedIqReader : IDisposable
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Callback(nint data, uint length, nint context);

    [DllImport("rtlsdr", EntryPoint = "rtlsdr_read_async", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_read_async(nint device, Callback callback, nint context, uint buffers, uint length);

    [DllImport("rtlsdr", EntryPoint = "rtlsdr_cancel_async", CallingConvention = CallingConvention.Cdecl)]
    private static extern int rtlsdr_cancel_async(nint device);

    private readonly nint _device;
    private readonly Thread _thread;
    /// <summary>
    /// Keeping the delegate in a field stops the garbage collector from freeing it while native
    /// code still calls it.
    /// </summary>
    private readonly Callback _callback;
    /// <summary>
    /// Holds at most 256 blocks. TryAdd fails at once when the queue is full instead of blocking
    /// the driver's callback thread.
    /// </summary>
    private readonly BlockingCollection<byte[]> _blocks = new(256);
    private volatile bool _stopping;
    private volatile Exception? _error;
    private bool _disposed;
    private byte[]? _currentBlock;
    /// <summary>
    /// Part of a block left after an earlier Read call, and where to resume in it.
    /// </summary>
    private int _currentOffset;

    public RtlBufferedIqReader(nint device, int blockLength)
    {
        // For example, 16384 is accepted, while 1000 throws.
        if (blockLength < 512 || blockLength % 512 != 0)
            throw new ArgumentOutOfRangeException(nameof(blockLength), "RTL USB block size must be a multiple of 512.");
        _device = device;
        _callback = Receive;
        _thread = new Thread(() =>
        {
            try
            {
                // Blocks of the reader's own length are requested from the driver, so each read
                // arrives as soon as it is captured; the call blocks this thread until cancelled.
                int code = rtlsdr_read_async(_device, _callback, IntPtr.Zero, 32, (uint)blockLength);
                // The read returning without a requested stop is treated as a failure.
                if (!_stopping) _error = new IOException($"RTL-SDR USB stream ended (code {code}).");
            }
            catch (Exception ex) { _error = ex; }
            finally { _blocks.CompleteAdding(); }
        })
        { IsBackground = true, Name = "RTL-SDR USB acquisition", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Receive(nint data, uint length, nint context)
    {
        if (_stopping) return;
        try
        {
            // The checked cast throws for lengths above int.MaxValue, which the handler below
            // records.
            var block = new byte[checked((int)length)];
            Marshal.Copy(data, block, 0, block.Length);
            if (!_blocks.TryAdd(block))
                throw new IOException("RTL-SDR processing queue overflow; IQ continuity was lost.");
        }
        catch (Exception ex)
        {
            _error = ex;
            _stopping = true;
            // Any failure records the error, drops further callbacks and cancels the read, which
            // ends the acquisition thread.
            rtlsdr_cancel_async(_device);
        }
    }

    /// <summary>
    /// Returns bytes from a single block only, possibly fewer than requested. With a 4096-byte
    /// destination, a 16384-byte block takes four calls. A recorded error is thrown before any
    /// queued data is returned.
    /// </summary>
    public int Read(byte[] destination, CancellationToken cancellationToken)
    {
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_error is not null) throw new IOException("RTL-SDR USB acquisition failed.", _error);
            // The 50 ms wait lets cancellation and errors be checked between blocks.
            if (_currentBlock is not null || _blocks.TryTake(out _currentBlock, 50, cancellationToken))
            {
                var block = _currentBlock!;
                int count = Math.Min(destination.Length, block.Length - _currentOffset);
                Buffer.BlockCopy(block, _currentOffset, destination, 0, count);
                _currentOffset += count;
                if (_currentOffset == block.Length) { _currentBlock = null; _currentOffset = 0; }
                return count;
            }
        } while (!_blocks.IsCompleted);
        throw new IOException("RTL-SDR USB stream stopped.");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _stopping = true;
        // Cancel is retried every 20 ms for up to 5 s. The queue is disposed only once the thread
        // has exited, and a timeout leaves the object undisposed so Dispose can be called again.
        long deadline = Environment.TickCount64 + 5000;
        do
        {
            rtlsdr_cancel_async(_device);
            if (_thread.Join(20))
            {
                _disposed = true;
                _blocks.Dispose();
                GC.KeepAlive(_callback);
                return;
            }
        } while (Environment.TickCount64 < deadline);
        throw new IOException("RTL-SDR USB stream did not stop; device handle remains open.");
    }
}
