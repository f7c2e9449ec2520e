/*
 * Scans a list of memory channels on an SDRplay RSP1B through the native SDRplay API and plays the
 * demodulated audio. The native stream callback copies each IQ packet into a bounded queue and
 * into a rolling spectrum buffer. A long-running scan loop on its own thread takes blocks from
 * that queue and runs an FFT at each spectrum interval to get the peak, noise floor and channel
 * level. It applies squelch, passes blocks with an open squelch to analog, sideband or digital
 * demodulators, and writes their output to an NAudio buffered player. Channel steps, gain changes
 * and stop requests reach the loop from other threads through a concurrent queue, an interlocked
 * flag and a cancellation token; StartAsync opens the device, and StopAsync or Dispose releases
 * it.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia
{
    public sealed class SdrPlayMemoryScanner : IDisposable
    {

        /// <summary>
        /// The scan loop and the DSP read this one instance on every block, and the Device receives
        /// the same reference, so most changes apply at once; gain fields reach the hardware only
        /// through ApplyGainSettings, or as the LNA limit on the next Tune.
        /// </summary>
        public ScannerOptions Options { get; } = new();
        /// <summary>
        /// Forwards to the denoiser that WriteAudio runs in place on every audio block before the
        /// block is counted, reported and played.
        /// </summary>
        public RadioNoiseReduction NoiseReduction
        {
            get => _audioDenoiser.Control;
            set => _audioDenoiser.Control = value;
        }
        /// <summary>
        /// When Enabled, RaiseSpectrum asks it to pick a memory channel from every spectrum and the
        /// scan loop jumps to that channel; while it is enabled, TryTuneToSpectrumPeak also returns
        /// false without retuning.
        /// </summary>
        public RadioPeakMemory PeakMemory { get; set; } = new();
        /// <summary>
        /// Id picked by PeakMemory.Select in RaiseSpectrum; the scan loop reads it right after
        /// raising a spectrum and clears it before acting, so each pick is used at most once. Null
        /// means no jump.
        /// </summary>
        private Guid? _peakMemoryTarget;

        /// <summary>
        /// Length of the array handed to GetDevices and the maximum count passed with it.
        /// </summary>
        private const int MaxDevices = 16;
        /// <summary>
        /// Output sample rate of the player; decoded digital audio is resampled to this rate in
        /// WriteDecodedAudio.
        /// </summary>
        private const int AudioRate = 48000;
        /// <summary>
        /// Hardware version byte that the Device constructor requires and that ModelName maps to
        /// the RSP1B name.
        /// </summary>
        private const byte Rsp1BId = 6;

        private readonly RadioSidebandDemodulator _sideband = new();
        private readonly RadioAudioDenoiser _audioDenoiser = new();
        private readonly object _sync = new();
        private readonly List<MemoryChannel> _channels = new();
        /// <summary>
        /// Bounded to 512 blocks so the native callback never blocks: when the queue is full, OnIq
        /// removes the oldest block, counts its samples as dropped and adds the new one.
        /// </summary>
        private readonly BlockingCollection<IqBlock> _iq =
            new(new ConcurrentQueue<IqBlock>(), 512);

        private CancellationTokenSource? _cts;
        private Task? _scanTask;
        private Device? _device;
        /// <summary>
        /// Frequency of the channel being received, not of the tuner; with offset tuning the tuner
        /// sits 100 kHz away from it. Zero while no device is open.
        /// </summary>
        private uint _receiveFrequencyHz;
        /// <summary>
        /// Receive frequency minus tuner frequency. For a channel at 145,500,000 Hz tuned at
        /// 145,600,000 Hz this is -100,000; the demodulators and the channel-bin lookup in
        /// RaiseSpectrum both use it.
        /// </summary>
        private double _channelOffsetHz;
        /// <summary>
        /// Set to 1 by OnIq when the API flags a stream reset; the scan loop swaps it back to 0 and
        /// resets the DSP before it uses the next block.
        /// </summary>
        private int _streamResetPending;
        private long _receivedIqSamples;
        private long _droppedIqSamples;
        private long _audioSampleCount;
        /// <summary>
        /// While true, OnIq counts samples but queues nothing, so blocks from an old frequency or
        /// from tuner settling never reach the loop. It starts true and is lowered at the end of
        /// each TuneMemoryChannel.
        /// </summary>
        private volatile bool _discardIqForRetune = true;
        private WaveOutEvent? _waveOut;
        private BufferedWaveProvider? _audio;

        private volatile bool _hold;
        /// <summary>
        /// After a manual step the loop may not advance on its own before this time, which is at
        /// least 500 ms or three dwell periods, whichever is longer.
        /// </summary>
        private DateTime _manualDwellUntil;

        /// <summary>
        /// -1 means no channel is selected; NextIndex(-1) begins its search at index 0.
        /// </summary>
        private int _index = -1;
        /// <summary>
        /// Smoothed channel level in dB. -120 is the "no measurement" value: any level at or below
        /// -119 makes the next measurement seed the smoothing instead of being blended into it.
        /// </summary>
        private double _level = -120;
        /// <summary>
        /// Smoothed noise floor in dB, handled the same way as _level.
        /// </summary>
        private double _noise = -120;
        private bool _squelchOpen;
        // The channel that the open squelch's SignalDetected carried.
        private MemoryChannel? _signalChannel;
        /// <summary>
        /// Time the signal was first measured present while the squelch was closed; MinValue means
        /// no candidate. The analog squelch opens only after this has aged past the open delay.
        /// </summary>
        private DateTime _candidateUtc = DateTime.MinValue;
        /// <summary>
        /// Last time the open squelch measured a signal; the hang time runs from here.
        /// </summary>
        private DateTime _lastSignalUtc = DateTime.MinValue;
        private readonly SdrPlayDemodulator _demodulator = new();
        private readonly SdrPlayDsdNeoDecoder _digitalDecoder = new();
        private readonly SdrPlayDigitalScanGate _digitalGate = new();
        private bool _disposed;
        /// <summary>
        /// Frames from the decoder's event, queued on the decoder's thread and drained by the scan
        /// loop; the handler keeps at most 100 of them.
        /// </summary>
        private readonly ConcurrentQueue<SdrPlayDsdNeoDecodedAudioEventArgs>
            _digitalAudio = new();
        /// <summary>
        /// Set by the scan loop on a digital channel and cleared by ResetDsp, so frames that arrive
        /// after a retune are dropped in the decoder handler.
        /// </summary>
        private volatile bool _acceptDigitalAudio;
        /// <summary>
        /// Set to 1 by ApplyGainSettings and swapped back to 0 by the scan loop, which then pushes
        /// the gain to the device.
        /// </summary>
        private int _gainUpdatePending;
        /// <summary>
        /// Steps requested from other threads: +1 next, -1 previous, 0 reload the current index. A
        /// non-empty queue ends the dwell, and the loop drains it before choosing a channel.
        /// </summary>
        private readonly ConcurrentQueue<int> _channelSteps = new();
        /// <summary>
        /// Channel Id mapped to the UTC time until which the channel is skipped; guarded by _sync.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _skipUntil = new();

        /// <summary>
        /// The 64-bit counters are written from the native callback thread and the scan thread, so
        /// reads go through Interlocked.Read.
        /// </summary>
        public long ReceivedIqSamples =>
            Interlocked.Read(ref _receivedIqSamples);
        public long DroppedIqSamples =>
            Interlocked.Read(ref _droppedIqSamples);
        public long AudioSampleCount =>
            Interlocked.Read(ref _audioSampleCount);

        public double BufferedAudioMilliseconds =>
            _audio?.BufferedDuration.TotalMilliseconds ?? 0;

        /// <summary>
        /// Caps the requested LNA state by band: below 50 MHz the limit is 6, below 1 GHz it is 9,
        /// otherwise 8. A request of 9 at 1.2 GHz becomes 8; a request of 4 is kept everywhere.
        /// </summary>
        internal static byte LimitLnaState(byte requested,
            uint frequencyHz)
        {
            byte maximum = frequencyHz < 50_000_000
                ? (byte)6
                : frequencyHz < 1_000_000_000 ? (byte)9 : (byte)8;

            return (byte)Math.Min(requested, maximum);
        }

        /// <summary>
        /// Time of the last raised spectrum; reset to MinValue after each tune so the next FFT runs
        /// as soon as enough samples are buffered.
        /// </summary>
        private DateTime _lastSpectrumUtc = DateTime.MinValue;
        /// <summary>
        /// The fields below are written by RaiseSpectrum under _sync and read by the scan loop and
        /// by peak tuning. This one is the absolute peak frequency, rounded to
        /// PeakFrequencyRoundingHz.
        /// </summary>
        private uint _latestSpectrumPeakFrequencyHz;
        private double _latestSpectrumPeakLevelDb = -120;
        private double _latestSpectrumNoiseFloorDb = -120;
        /// <summary>
        /// Highest bin level within about 7 kHz of the channel bin; this, not the full-span peak,
        /// feeds the squelch.
        /// </summary>
        private double _latestChannelLevelDb = -120;
        /// <summary>
        /// Time of the last FFT; the squelch treats data older than 300 ms as stale and peak tuning
        /// treats data older than 500 ms as stale.
        /// </summary>
        private DateTime _latestSpectrumPeakUtc = DateTime.MinValue;
        /// <summary>
        /// A spectrum peak must stay within PeakStabilityToleranceHz of this frequency for
        /// PeakStabilityMilliseconds before TryTuneToSpectrumPeak retunes to it; 0 means no
        /// candidate.
        /// </summary>
        private uint _peakCandidateFrequencyHz;
        private DateTime _peakCandidateSinceUtc = DateTime.MinValue;

        /// <summary>
        /// The FFT history has its own lock because the native callback appends to it while the
        /// scan loop reads it.
        /// </summary>
        private readonly object _fftBufferSync = new();
        private readonly List<short> _fftIBuffer = new();
        private readonly List<short> _fftQBuffer = new();
        /// <summary>
        /// Index of the enabled channel nearest an automatic peak retune; when the dwell ends, the
        /// bank scan advances from it instead of from _index. -1 means unset.
        /// </summary>
        private int _resumeFromNearestChannelIndex = -1;
        private const int SpectrumFftSize = 2048;
        /// <summary>
        /// The rolling FFT history keeps at most this many of the newest samples, four FFT lengths.
        /// </summary>
        private const int MaximumFftBufferedSamples = 8192;

        /// <summary>
        /// The private setter is written both by public callers' threads and by the scan loop.
        /// </summary>
        public ScannerState State { get; private set; } = ScannerState.Stopped;
        public event EventHandler<StatusEventArgs>? StatusChanged;
        public event EventHandler<ChannelEventArgs>? ChannelChanged;
        public event EventHandler<ChannelEventArgs>? SignalDetected;
        public event EventHandler<ChannelEventArgs>? SignalLost;
        public event EventHandler<SignalLevelEventArgs>? SignalLevelChanged;
        public event EventHandler<AudioSamplesEventArgs>? AudioSamplesAvailable;
        public event EventHandler<ExceptionEventArgs>? ErrorOccurred;
        public event EventHandler? DeviceRemoved;
        public event EventHandler<SpectrumEventArgs>? SpectrumAvailable;

        /// <summary>
        /// Wires the decoder's events once for the scanner's lifetime: decoded frames are queued
        /// for the scan loop, and diagnostics become status messages.
        /// </summary>
        public SdrPlayMemoryScanner()
        {
            _digitalDecoder.DecodedAudioAvailable += (_, frame) =>
            {
                // Frames are dropped when digital audio is not being accepted, as after ResetDsp
                // or on an analog channel, and when they are empty.
                if (!_acceptDigitalAudio || frame.Samples.Length == 0)
                {
                    return;
                }

                // Drops the oldest frames first, so a scan loop that falls behind keeps only the
                // latest 100 frames instead of a growing backlog.
                while (_digitalAudio.Count >= 100)
                {
                    _digitalAudio.TryDequeue(out var _);
                }

                _digitalAudio.Enqueue(frame);
            };

            _digitalDecoder.DiagnosticMessage += (_, message) =>
                RaiseStatus(message);
        }

        /// <summary>
        /// Drains every queued frame. Any frame at all counts as voice for the digital gate, and
        /// that voice is what opens the digital squelch in the scan loop.
        /// </summary>
        private List<SdrPlayDsdNeoDecodedAudioEventArgs>
            CollectDigitalAudio()
        {
            List<SdrPlayDsdNeoDecodedAudioEventArgs> frames = new();
            while (_digitalAudio.TryDequeue(out SdrPlayDsdNeoDecodedAudioEventArgs? frame))
            {
                frames.Add(frame);
            }

            if (frames.Count > 0)
            {
                _digitalGate.ObserveVoice(DateTime.UtcNow);
            }

            return frames;
        }

        /// <summary>
        /// Resamples a decoded frame to AudioRate by linear interpolation and applies channel and
        /// global volume. For example, a 160-sample frame at 8000 Hz becomes round(160*48000/8000)
        /// = 960 samples, and output index 3 reads source position 0.5, halfway between samples 0
        /// and 1.
        /// </summary>
        private void WriteDecodedAudio(
            SdrPlayDsdNeoDecodedAudioEventArgs frame,
            MemoryChannel channel)
        {
            float gain = channel.AudioVolume * Options.AudioVolume;
            int count = (int)Math.Round(frame.Samples.Length *
                (double)AudioRate / frame.SampleRate);
            float[] upsampled = new float[count];

            for (int i = 0; i < count; i++)
            {
                double source = i * (double)frame.SampleRate /
                    AudioRate;
                // Both neighbours are clamped to the last sample, so the tail repeats the final
                // value instead of reading past the frame.
                int left = Math.Min((int)source,
                    frame.Samples.Length - 1);
                int right = Math.Min(left + 1,
                    frame.Samples.Length - 1);
                double fraction = source - left;
                float sample = (float)(frame.Samples[left]
                    + (frame.Samples[right] - frame.Samples[left])
                    * fraction) * gain;
                // Gain is applied after interpolation, and the result is clamped to the float
                // audio range of -1 to 1.
                upsampled[i] = Math.Clamp(sample, -1F, 1F);
            }

            WriteAudio(upsampled);
        }

        public bool IsSquelchOpen => _squelchOpen;
        public double CurrentSignalDb => _level;
        public int CurrentChannelIndex => _index;

        /// <summary>
        /// True from an automatic peak retune until the next memory tune or bank advance.
        /// </summary>
        public bool IsAutomaticallyTunedToPeak
        {
            get { lock (_sync) return _autoPeakTuned; }
        }

        public uint AutomaticPeakFrequencyHz
        {
            get { lock (_sync) return _autoPeakFrequencyHz; }
        }
        /// <summary>
        /// Returns the channel frequency, not the tuner frequency, which differs by the
        /// offset-tuning gap; 0 while no device is open.
        /// </summary>
        public uint ActualCenterFrequencyHz => _receiveFrequencyHz;
        /// <summary>
        /// Options.SampleRate rounded and clamped into 1..uint.MaxValue.
        /// </summary>
        public uint ActualSampleRate =>
            (uint)Math.Clamp(Math.Round(Options.SampleRate), 1,
                uint.MaxValue);
        public bool IsDeviceOpen => _device != null &&
            State is not ScannerState.Stopped and not ScannerState.Faulted;
        /// <summary>
        /// Returns clones, so callers cannot change the live list; edits go through SetChannels or
        /// AddChannel.
        /// </summary>
        public IReadOnlyList<MemoryChannel> Channels
        {
            get { lock (_sync) return _channels.Select(x => x.Clone()).ToArray(); }
        }

        /// <summary>
        /// Opens the API, checks that its version is at least 3.14 and enumerates devices while
        /// holding the device-API lock. The nested finally blocks always unlock and close, even
        /// when a call fails.
        /// </summary>
        public static IReadOnlyList<SdrPlayDeviceInfo> GetConnectedDevices()
        {
            Native.LoadApi();
            Check(Native.Open(), "Cannot open SDRplay API");

            try
            {
                float version = 0;
                Check(Native.ApiVersion(ref version),
                    "Cannot read SDRplay API version");

                if (version < 3.14F)
                {
                    throw new SdrPlayException(
                        $"RSP1B requires SDRplay API 3.14+. Installed: {version:F2}");
                }

                Check(Native.LockDeviceApi(),
                    "Cannot lock SDRplay device API");

                try
                {
                    Native.Device[] devices = Native.CreateDeviceArray();
                    uint count = 0;
                    Check(Native.GetDevices(devices, ref count,
                        MaxDevices), "Cannot enumerate SDRplay devices");

                    // Only the first count entries were filled by the API. Each result's Index is
                    // its position here, the same index StartAsync passes to the Device
                    // constructor.
                    return devices.Take((int)count).Select((Native.Device d, int i) =>
                    new SdrPlayDeviceInfo
                    {
                        Index = i,
                        Model = ModelName(d.HwVer),
                        Serial = Native.Decode(d.SerNo),
                        HardwareVersion = d.HwVer,
                        IsRsp1B = d.HwVer == Rsp1BId,
                        IsAvailable = d.Valid != 0,
                        ApiVersion = version
                    }).ToArray();
                }
                finally
                {
                    Native.UnlockDeviceApi();
                }
            }
            finally
            {
                Native.Close();
            }
        }

        /// <summary>
        /// Enumeration failures do not escape: the exception type, message and full text are
        /// written into the report instead.
        /// </summary>
        public static string CreateDiagnosticReport()
        {
            StringBuilder report = new();

            report.AppendLine("SDRPLAY DIAGNOSTIC REPORT");
            report.AppendLine("========================================");
            report.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine($"64-bit process: {Environment.Is64BitProcess}");
            report.AppendLine($"Application directory: {AppContext.BaseDirectory}");
            report.AppendLine();

            try
            {
                IReadOnlyList<SdrPlayDeviceInfo> devices = GetConnectedDevices();

                report.AppendLine("SDRplay API call: SUCCESS");
                report.AppendLine($"Devices returned: {devices.Count}");

                if (devices.Count == 0)
                {
                    report.AppendLine();
                    report.AppendLine("API is available, but no SDRplay devices were returned.");
                }

                for (int i = 0; i < devices.Count; i++)
                {
                    SdrPlayDeviceInfo device = devices[i];

                    report.AppendLine();
                    report.AppendLine($"DEVICE {i + 1}");
                    report.AppendLine($"Model: {device.Model}");
                    report.AppendLine($"Serial: {device.Serial}");
                    report.AppendLine($"Hardware version: {device.HardwareVersion}");
                    report.AppendLine($"API version: {device.ApiVersion:F2}");
                    report.AppendLine($"Is RSP1B: {device.IsRsp1B}");
                    report.AppendLine($"Available: {device.IsAvailable}");

                    if (!device.IsAvailable)
                    {
                        report.AppendLine("Diagnosis: device is detected but busy or unavailable.");
                    }
                }
            }
            catch (Exception ex)
            {
                report.AppendLine("SDRplay API call: FAILED");
                report.AppendLine();
                report.AppendLine($"Exception type: {ex.GetType().FullName}");
                report.AppendLine($"Message: {ex.Message}");
                report.AppendLine();
                report.AppendLine(ex.ToString());
            }

            return report.ToString();
        }

        /// <summary>
        /// Any failure during enumeration is reported as false.
        /// </summary>
        public static bool IsRsp1BConnected()
        {
            try { return GetConnectedDevices().Any(x => x.IsRsp1B && x.IsAvailable); }
            catch { return false; }
        }

        /// <summary>
        /// Every channel is cloned and validated before the lock is taken, so one invalid channel
        /// throws and leaves the current list untouched.
        /// </summary>
        public void SetChannels(IEnumerable<MemoryChannel> channels)
        {
            ThrowIfDisposed();

            List<MemoryChannel> copy = channels.Select(x => x.Clone()).ToList();
            foreach (MemoryChannel channel in copy) channel.Validate();

            lock (_sync)
            {
                _channels.Clear();
                _channels.AddRange(copy);

                // If the list shrank past the current position, scanning restarts from the first
                // available channel.
                if (_index >= _channels.Count)
                {
                    _index = -1;
                }

                // Step 0 makes a running scan loop leave its dwell and reload the channel at
                // _index, so the new settings take effect at once.
                if (IsDeviceOpen)
                {
                    _channelSteps.Enqueue(0);
                }
            }
        }

        /// <summary>
        /// No step is queued, so the new channel is first visited when the scan advances to it.
        /// </summary>
        public void AddChannel(MemoryChannel channel)
        {
            ThrowIfDisposed();
            channel.Validate();
            lock (_sync) _channels.Add(channel.Clone());
        }

        /// <summary>
        /// Opens the device, starts audio output and launches ScanLoop on a dedicated thread. A
        /// second call while a scan is running returns without doing anything.
        /// </summary>
        public async Task StartAsync(
            int deviceIndex = 0,
            CancellationToken token = default)
        {
            ThrowIfDisposed();

            // A scan that ended by itself (device removed, a fault) still holds its device and
            // audio output. It is released outside the lock, as StopAsync does, because it may
            // raise SignalLost.
            if (_scanTask is { IsCompleted: true })
            {
                Cleanup();
            }

            lock (_sync)
            {
                if (_scanTask is { IsCompleted: false })
                {
                    return;
                }

                State = ScannerState.Starting;
                // Linked to the caller's token, so either that token, StopAsync or a
                // device-removal event stops the loop.
                _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            }

            RaiseStatus("Opening SDRplay RSP1B...");

            try
            {
                // IQ is discarded from before the device opens until the first channel tune
                // completes, and leftover blocks from a previous run are dropped.
                _discardIqForRetune = true;
                ClearIq();
                Interlocked.Exchange(ref _receivedIqSamples, 0);
                Interlocked.Exchange(ref _droppedIqSamples, 0);
                Interlocked.Exchange(ref _audioSampleCount, 0);

                // The constructor opens, configures and starts streaming; OnIq and OnDeviceEvent
                // can be called from API threads from this point.
                _device = new Device(
                    deviceIndex,
                    Options,
                    OnIq,
                    OnDeviceEvent);

                InitializeAudio();

                _index = -1;
                _hold = false;
                _squelchOpen = false;
                lock (_sync)
                {
                    _autoPeakTuned = false;
                    _autoPeakFrequencyHz = 0;
                    _resumeFromNearestChannelIndex = -1;
                    _latestSpectrumPeakFrequencyHz = 0;
                    _latestSpectrumPeakLevelDb = -120;
                    _latestSpectrumNoiseFloorDb = -120;
                    _latestSpectrumPeakUtc = DateTime.MinValue;
                    _peakCandidateFrequencyHz = 0;
                    _peakCandidateSinceUtc = DateTime.MinValue;
                 }
                 _lastSpectrumUtc = DateTime.MinValue;
                State = ScannerState.Scanning;

                RaiseStatus(
                    $"SDRplay started: {_device.Info.Model}, " +
                    $"serial {_device.Info.Serial}");

                // LongRunning gives the loop its own thread, since it blocks on queue waits for
                // its whole life; CancellationToken.None lets the task start even if the token is
                // already cancelled, so the loop handles cancellation itself.
                _scanTask = Task.Factory.StartNew(
                    () => ScanLoop(_cts!.Token),
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default);

                // Makes the method finish asynchronously after the loop has been queued.
                await Task.Yield();
            }
            catch
            {
                // A failure while opening releases whatever was created, leaves the state Faulted
                // and rethrows to the caller.
                Cleanup();
                State = ScannerState.Faulted;
                throw;
            }
        }

        public async Task StopAsync()
        {
            // Stops queuing IQ at once so the native callbacks stop feeding the loop while it
            // winds down.
            _discardIqForRetune = true;

            Task? task = _scanTask;
            // Never started, or already cleaned up.
            if (task == null)
            {
                State = ScannerState.Stopped;
                return;
            }

            State = ScannerState.Stopping;
            _cts?.Cancel();

            try
            {
                // ScanLoop catches its own cancellation and errors, so this mostly completes
                // normally; cancellation is still caught in case it escapes.
                await task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Cleanup always runs, releasing the device and audio output and clearing
                // _scanTask so StartAsync can run again.
                Cleanup();
                State = ScannerState.Stopped;
                RaiseStatus("SDRplay stopped.");
            }
        }

        /// <summary>
        /// Hold stops automatic advancing only; Next and Previous still move the scan while the
        /// hold stays on.
        /// </summary>
        public void Hold()
        {
            _hold = true;
            State = ScannerState.Hold;
            RaiseStatus("HOLD enabled.");
        }

        public void Resume()
        {
            _hold = false;
            State = _squelchOpen
                ? ScannerState.Receiving
                : ScannerState.Scanning;

            RaiseStatus("Scanning resumed.");
        }


        /// <summary>
        /// Unlike Next, this also releases a hold before stepping forward.
        /// </summary>
        public void ScanNextChannel()
        {
            _hold = false;
            _channelSteps.Enqueue(1);
        }

        public void Next() => _channelSteps.Enqueue(1);

        public void Previous() => _channelSteps.Enqueue(-1);
        public bool IsHolding => _hold;

        /// <summary>
        /// Does nothing when no valid channel is current. The time is stored in UTC because
        /// IsChannelAvailable compares it with DateTime.UtcNow; the call also releases the hold and
        /// steps forward.
        /// </summary>
        public void SkipCurrentUntil(DateTime until)
        {
            lock (_sync)
            {
                if (_index < 0 || _index >= _channels.Count) return;
                _skipUntil[_channels[_index].Id] = until.ToUniversalTime();
                _hold = false;
                _channelSteps.Enqueue(1);
            }
        }

        /// <summary>
        /// A channel can be scanned when it is enabled, not marked Skip, and either has no
        /// temporary skip or that skip has expired. Callers hold _sync because _skipUntil is
        /// shared.
        /// </summary>
        private bool IsChannelAvailable(MemoryChannel channel) =>
            channel.Enabled && !channel.Skip &&
            (!_skipUntil.TryGetValue(channel.Id, out DateTime until) ||
            DateTime.UtcNow >= until);

        /// <summary>
        /// Replaces the whole temporary-skip map. No step is queued, so a channel dwelling now
        /// stays until the scan next advances.
        /// </summary>
        public void SetTemporaryChannelSkips(
            IReadOnlyDictionary<Guid, DateTime> skips)
        {
            lock (_sync)
            {
                _skipUntil.Clear();
                foreach (var item in skips)
                    _skipUntil[item.Key] = item.Value.ToUniversalTime();
            }
        }

        /// <summary>
        /// Several calls before the loop's next block collapse into one device update.
        /// </summary>
        public void ApplyGainSettings()
        {
            Interlocked.Exchange(ref _gainUpdatePending, 1);
        }

        /// <summary>
        /// Runs on the dedicated scan thread until the token is cancelled. Each pass applies
        /// pending steps, tunes one channel and then dwells on it block by block until the timer, a
        /// step, a peak jump or cancellation ends the dwell.
        /// </summary>
        private void ScanLoop(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    while (_channelSteps.TryDequeue(out int step))
                    {
                        // Step 0 keeps the index but still restarts the manual dwell, and the
                        // channel is retuned below.
                        _index = step == 0
                            ? _index
                            : step > 0 ? NextIndex(_index) : PreviousIndex(_index);

                        _manualDwellUntil = DateTime.UtcNow.AddMilliseconds(
                            Math.Max(500, Options.ChannelDwellMilliseconds * 3));
                    }

                    // Returns a clone and moves _index forward when the current channel is no
                    // longer available.
                    MemoryChannel? channel = CurrentOrNext();

                    if (channel == null)
                    {
                        // With no available channel, output is silenced and the loop polls every
                        // 250 ms until channels appear or a stop is requested.
                        _audio?.ClearBuffer();
                        _squelchOpen = false;
                        token.WaitHandle.WaitOne(250);
                        continue;
                    }

                    // Throws OperationCanceledException if a stop arrives during tuner settling;
                    // the catch at the end of the loop takes it.
                    TuneMemoryChannel(channel, token);

                    // A new timer for each channel visit decides when to advance, using the dwell
                    // result and the channel's pause and resume seconds.
                    BankScanTimer timer = new();
                    DateTime startUtc = DateTime.UtcNow;
                    bool advance = false;

                    while (!advance && !token.IsCancellationRequested)
                    {
                        // A pending step ends the dwell without advancing; the outer loop applies
                        // it.
                        if (!_channelSteps.IsEmpty)
                        {
                            break;
                        }

                        // Gain reaches the device only here, between blocks, from the scan thread.
                        if (Interlocked.Exchange(
                            ref _gainUpdatePending, 0) != 0)
                        {
                            _device?.ApplyGain(Options);
                        }

                        // Waits up to one second for a block; cancellation during the wait throws
                        // OperationCanceledException.
                        if (!_iq.TryTake(
                            out IqBlock block,
                            1000,
                            token))
                        {
                            // A whole second without IQ ends the dwell unless HOLD is on.
                            RaiseStatus(
                                $"No IQ samples on " +
                                $"{channel.FrequencyHz / 1e6:F6} MHz.");

                            if (!_hold)
                            {
                                advance = true;
                            }

                            continue;
                        }

                        // A stream reset flagged by the API restarts all demodulator state before
                        // this block is used.
                        if (Interlocked.Exchange(
                            ref _streamResetPending,
                            0) != 0)
                        {
                            ResetDsp();
                        }

                // Spectrum work runs at most once per interval; after a tune, _lastSpectrumUtc is
                // MinValue, so the first full FFT window is analysed straight away.
                if (DateTime.UtcNow - _lastSpectrumUtc >= TimeSpan.FromMilliseconds(Options.SpectrumIntervalMilliseconds))
                {
                    // Fails until at least 2048 samples are buffered.
                    if (TryGetSpectrumBlock(out IqBlock spectrumBlock))
                    {
                        _lastSpectrumUtc = DateTime.UtcNow;
                        RaiseSpectrum(spectrumBlock);

                                // A peak-memory pick is taken only while HOLD is off, and only if
                                // the picked channel is still in the list and available at this
                                // moment.
                                if (_peakMemoryTarget is Guid peakTarget &&
                                    PeakMemory.Enabled && !_hold)
                                {
                                    _peakMemoryTarget = null;
                                    MemoryChannel tunedPeak = null!;
                                    lock (_sync)
                                    {
                                        int peakIndex = _channels.FindIndex(c =>
                                            c.Id == peakTarget && IsChannelAvailable(c));

                                        if (peakIndex >= 0)
                                        {
                                            tunedPeak = _channels[peakIndex].Clone();
                                            // The scan continues from the picked channel, and any
                                            // pending return to the memory nearest an automatic
                                            // peak is dropped.
                                            _index = peakIndex;
                                            _resumeFromNearestChannelIndex = -1;
                                        }
                                    }

                                    if (tunedPeak != null)
                                    {
                                        // The signal on the channel being left is reported lost
                                        // before switching.
                                        if (_squelchOpen)
                                        {
                                            _squelchOpen = false;
                                            SignalLost?.Invoke(this,
                                                new ChannelEventArgs(channel.Clone()));
                                        }

                                        _audio?.ClearBuffer();
                                        channel = tunedPeak;
                                        TuneMemoryChannel(channel, token);
                                        timer = new BankScanTimer();
                                        startUtc = DateTime.UtcNow;
                                        // Skips the rest of this pass, so the block taken from the
                                        // old frequency is never used; the timer and dwell start
                                        // restart for the new channel.
                                        continue;
                                    }
                                }

                                // Returns true only after the tuner has moved to a stable spectrum
                                // peak. The dwell start is restarted, while the same BankScanTimer
                                // keeps running.
                                if (TryTuneToSpectrumPeak(channel, token,
                                    out MemoryChannel peakChannel))
                                {
                                    channel = peakChannel;
                                    startUtc = DateTime.UtcNow;
                                    continue;
                                }
                            }
                        }

                        double instantaneousPeakDb;
                        double noiseFloorDb;

                        // Copied under the lock because RaiseSpectrum writes these values.
                        lock (_sync)
                        {
                            instantaneousPeakDb = _latestChannelLevelDb;
                            noiseFloorDb = _latestSpectrumNoiseFloorDb;
                        }

                        // A level at -119 dB or below means no measurement, as after a tune; both
                        // values fall back to -120 so the next real measurement seeds the
                        // smoothing.
                        if (instantaneousPeakDb <= -119.0)
                        {
                            _level = -120.0;
                            _noise = -120.0;
                        }
                        else
                        {
                            // Exponential smoothing: with factor 0.35, a previous -60 dB and a new
                            // -40 dB give 0.35*-40 + 0.65*-60 = -53 dB. The noise floor uses a
                            // fixed factor of 0.20.
                            _level = _level <= -119.0
                                ? instantaneousPeakDb
                                : Options.SignalSmoothingFactor *
                                    instantaneousPeakDb +
                                    (1.0 - Options.SignalSmoothingFactor) *
                                    _level;

                            _noise = _noise <= -119.0
                                ? noiseFloorDb
                                : 0.20 * noiseFloorDb + 0.80 * _noise;
                        }

                        // Spectrum data older than 300 ms keeps the analog squelch closed, as it
                        // does right after a tune, until a new FFT runs.
                        bool hasFreshSpectrum;
                        lock (_sync)
                        {
                            hasFreshSpectrum =
                                _latestSpectrumPeakUtc !=
                                    DateTime.MinValue &&
                                DateTime.UtcNow - _latestSpectrumPeakUtc <
                                    TimeSpan.FromMilliseconds(300);
                        }

                        bool digitalMode =
                            channel.Modulation is
                                DemodulationMode.DStar or
                                DemodulationMode.Ysf;

                        List<SdrPlayDsdNeoDecodedAudioEventArgs>?
                            digitalAudio = null;

                        // On digital channels every block goes to the decoder whatever the
                        // squelch, because the decoder's voice frames are what open the digital
                        // gate.
                        if (digitalMode)
                        {
                            _acceptDigitalAudio = true;
                            Demodulate(channel, block);
                            digitalAudio = CollectDigitalAudio();
                        }

                        // Only the digital dwell decision uses this level test.
                        bool aboveSquelch = hasFreshSpectrum &&
                            _level >= (channel.SquelchDb ??
                                Options.GlobalSquelchDb) &&
                            (_level - _noise) >=
                                Options.SquelchAboveNoiseDb;

                        // Digital squelch follows the gate with the channel or global hang time;
                        // analog squelch needs a fresh spectrum and then EvaluateSquelch, with its
                        // open delay, hysteresis and hang.
                        bool squelchOpen = digitalMode
                            ? _digitalGate.IsOpen(
                                DateTime.UtcNow,
                                channel.HangMilliseconds ??
                                    Options.SquelchHangMilliseconds)
                            : hasFreshSpectrum &&
                                EvaluateSquelch(
                                    channel,
                                    _level,
                                    _noise);

                        // Raised for every block with a clone of the channel, whether the squelch
                        // is open or not.
                        SignalLevelChanged?.Invoke(
                            this,
                            new SignalLevelEventArgs(
                                channel.Clone(),
                                _level,
                                _noise,
                                squelchOpen));

                        if (squelchOpen)
                        {
                            // On the closed-to-open edge the channel is remembered so that
                            // ResetDsp can report the right channel lost later.
                            if (!_squelchOpen)
                            {
                                _squelchOpen = true;
                                _signalChannel = channel;
                                _lastSignalUtc = DateTime.UtcNow;

                                State = _hold
                                    ? ScannerState.Hold
                                    : ScannerState.Receiving;

                                SignalDetected?.Invoke(
                                    this,
                                    new ChannelEventArgs(
                                        channel.Clone()));
                            }

                            // Decoded frames from this pass are played only while the squelch is
                            // open; otherwise they were collected and are discarded.
                            if (digitalAudio != null)
                            {
                                foreach (var frame in digitalAudio)
                                {
                                    WriteDecodedAudio(frame, channel);
                                }
                            }

                            // Analog and sideband blocks are demodulated only while the squelch is
                            // open, so closed blocks produce no audio.
                            if (!digitalMode)
                            {
                                Demodulate(channel, block);
                            }
                        }
                        else if (_squelchOpen)
                        {
                            // Closing also clears the open candidate and the queued output, so a
                            // quiet channel leaves no tail in the player.
                            _squelchOpen = false;
                            _candidateUtc = DateTime.MinValue;
                            _audio?.ClearBuffer();

                            SignalLost?.Invoke(
                                this,
                                new ChannelEventArgs(
                                    channel.Clone()));
                        }

                        DateTime now = DateTime.UtcNow;
                        // For analog, hang time alone does not keep the channel active: the
                        // current measurement must also pass the threshold and the noise margin
                        // less hysteresis. With defaults (margin 9, hysteresis 3), level -30 dB
                        // over noise -36 dB gives 6 dB, which still counts.
                        bool keepActive = digitalMode
                            ? _digitalGate.IsOpen(now, 0)
                            : squelchOpen && hasFreshSpectrum &&
                            _level >= (channel.SquelchDb ??
                                Options.GlobalSquelchDb) &&
                            (_level - _noise) >=
                                Options.SquelchAboveNoiseDb -
                                Options.SquelchHysteresisDb;

                        // Digital channels let the gate judge the dwell from voice and the level
                        // test; analog channels simply wait ChannelDwellMilliseconds from the
                        // dwell start.
                        bool dwellElapsed = digitalMode
                            ? _digitalGate.CanAdvance(
                                now,
                                startUtc,
                                aboveSquelch,
                                Options.ChannelDwellMilliseconds)
                            : (now - startUtc).TotalMilliseconds >=
                                Options.ChannelDwellMilliseconds;

                        // Pause and resume seconds are copied from the live list every pass, so
                        // edits to them apply during a dwell; other fields stay as they were when
                        // the channel was cloned.
                        lock (_sync)
                        {
                            MemoryChannel? liveChannel =
                                _channels.FirstOrDefault(c => c.Id == channel.Id);
                            if (liveChannel != null)
                            {
                                channel.ScanPauseSeconds =
                                    liveChannel.ScanPauseSeconds;
                                channel.ScanResumeSeconds =
                                    liveChannel.ScanResumeSeconds;
                            }
                        }

                        bool shouldAdvance = timer.ShouldAdvance(
                            now,
                            keepActive,
                            dwellElapsed,
                            channel.ScanPauseSeconds,
                            channel.ScanResumeSeconds);

                        // Advancing needs HOLD off, the manual dwell passed and the timer's
                        // consent.
                        if (!_hold &&
                            now >= _manualDwellUntil &&
                            shouldAdvance)
                        {
                            if (_squelchOpen)
                            {
                                _squelchOpen = false;
                                SignalLost?.Invoke(
                                    this,
                                    new ChannelEventArgs(
                                        channel.Clone()));
                            }

                            _audio?.ClearBuffer();
                            advance = true;
                        }
                    }

                    // When the dwell ended without a pending step and without HOLD, the scan moves
                    // to the next available channel; pending steps are applied at the top of the
                    // loop instead.
                    if (!_hold && _channelSteps.IsEmpty)
                    {
                        lock (_sync)
                        {
                            // After a peak retune the scan goes on after the memory nearest
                            // the peak.
                            _index = NextIndex(_resumeFromNearestChannelIndex >= 0
                                ? _resumeFromNearestChannelIndex
                                : _index);
                            // The resume point and all peak-tuning state are used once and cleared
                            // together.
                            _resumeFromNearestChannelIndex = -1;

                            _autoPeakTuned = false;
                            _autoPeakFrequencyHz = 0;
                            _peakCandidateFrequencyHz = 0;
                            _peakCandidateSinceUtc = DateTime.MinValue;
                        }

                        State = ScannerState.Scanning;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other error faults the scan and is reported; the device stays open until
                // StopAsync, or the next StartAsync, cleans up.
                State = ScannerState.Faulted;
                ErrorOccurred?.Invoke(
                    this,
                    new ExceptionEventArgs(ex));
            }
        }

        /// <summary>
        /// With offset tuning the tuner sits 100 kHz from the channel so the channel lies away from
        /// the DC bins that RaiseSpectrum ignores. For 145,500,000 Hz the tuner goes to 145,600,000
        /// Hz; above 1,999,900,000 Hz it goes 100 kHz below, so for validated channels the tuner
        /// frequency never exceeds 2,000,000,000 Hz.
        /// </summary>
        private void TuneSdrPlayChannel(uint frequencyHz, bool digital = false)
        {
            const uint CenterGapHz = 100_000;
            uint tunerFrequencyHz = frequencyHz <= 1999900000U
                ? frequencyHz + CenterGapHz
                : frequencyHz - CenterGapHz;

            if (!Options.EnableOffsetTuning)
            {
                // Without offset tuning the channel sits at DC and the offset becomes 0.
                tunerFrequencyHz = frequencyHz;
            }

            _device!.Tune(tunerFrequencyHz);
            _receiveFrequencyHz = frequencyHz;
            // PeakMemory is given the receive frequency, not the tuner frequency.
            PeakMemory.ReceiveFrequencyHz = frequencyHz;
            _channelOffsetHz =
                frequencyHz - (double)tunerFrequencyHz;
        }

        /// <summary>
        /// Moves to a memory channel: IQ is discarded, the tuner moves, DSP and buffers are reset,
        /// ChannelChanged is raised, the tuner settles, buffers are cleared again and a digital
        /// decoder is prepared. The finally block always clears the queues and reopens the IQ path
        /// unless a stop was requested.
        /// </summary>
        private void TuneMemoryChannel(
            MemoryChannel channel,
            CancellationToken token)
        {
            // No device, as after cleanup, means nothing is tuned.
            if (_device == null)
            {
                return;
            }

            _discardIqForRetune = true;

            try
            {
                RaiseStatus(
                    $"Scanning {channel.Name} — " +
                    $"{channel.FrequencyHz / 1e6:F6} MHz");

                TuneSdrPlayChannel(
                    channel.FrequencyHz,
                    channel.Modulation is
                        DemodulationMode.DStar or
                        DemodulationMode.Ysf);

                // If the squelch was open on the previous channel, this raises SignalLost for it.
                ResetDsp();
                ClearIq();
                ClearSpectrumBuffer();
                _lastSpectrumUtc = DateTime.MinValue;
                // Resetting the spectrum values to -120 and the time to MinValue makes the loop
                // treat the level as unmeasured and the spectrum as stale until a new FFT runs.
                lock (_sync)
                {
                    _latestSpectrumPeakFrequencyHz = 0;
                    _latestSpectrumPeakLevelDb = -120;
                    _latestChannelLevelDb = -120;
                    _latestSpectrumNoiseFloorDb = -120;
                    _latestSpectrumPeakUtc = DateTime.MinValue;

                }

                lock (_sync)
                {
                    _autoPeakTuned = false;
                    _autoPeakFrequencyHz = 0;
                    _peakCandidateFrequencyHz = 0;
                    _peakCandidateSinceUtc = DateTime.MinValue;
                }

                ChannelChanged?.Invoke(
                    this,
                    new ChannelEventArgs(
                        channel.Clone()));

                // A stop during the settle wait throws OperationCanceledException, and the finally
                // block still runs.
                Wait(
                    Options.TunerSettleMilliseconds,
                    token);

                // A second clear drops anything a callback queued during settling despite the
                // discard flag, since OnIq checks the flag before and after copying and a callback
                // past its last check can still enqueue.
                ClearIq();
                ClearSpectrumBuffer();
                ResetDsp();

                if (channel.Modulation is
                    DemodulationMode.DStar or
                    DemodulationMode.Ysf)
                {
                    _digitalDecoder.Prepare(
                        channel.Modulation == DemodulationMode.DStar
                            ? SdrPlayDsdNeoMode.DStar
                            : SdrPlayDsdNeoMode.Ysf);
                }
            }
            finally
            {
                ClearIq();
                ClearSpectrumBuffer();

                // Reset flags raised during the retune are dropped, because the DSP has just been
                // reset.
                Interlocked.Exchange(
                    ref _streamResetPending,
                    0);

                // After a stop request, IQ stays discarded.
                _discardIqForRetune =
                    token.IsCancellationRequested;
            }
        }

        /// <summary>
        /// Set by a successful automatic peak retune, and cleared by the next memory tune or bank
        /// advance, so a channel visit retunes to a peak at most once.
        /// </summary>
        private bool _autoPeakTuned;
        private uint _autoPeakFrequencyHz;

        /// <summary>
        /// Retunes to a strong, stable spectrum peak near the current channel. It applies only to
        /// NFM, AM and Raw channels with automatic peak tuning on, peak memory off and a device
        /// open, and it needs a spectrum peak under 500 ms old that is loud enough, clear of the
        /// noise and the band edges, far enough from the channel and stable in frequency.
        /// </summary>
        private bool TryTuneToSpectrumPeak(
            MemoryChannel currentChannel,
            CancellationToken token,
            out MemoryChannel tunedChannel)
        {
            tunedChannel = currentChannel;

            if (currentChannel.Modulation is
                DemodulationMode.DStar or
                DemodulationMode.Ysf or
                DemodulationMode.Usb or
                DemodulationMode.Lsb or
                DemodulationMode.Cw or
                DemodulationMode.Cwr or
                DemodulationMode.Dsb)
            {
                return false;
            }

            if (PeakMemory.Enabled)
            {
                return false;
            }

            if (!Options.EnableAutomaticPeakTuning || _device is null)
            {
                return false;
            }

            uint peakFrequencyHz;
            double peakLevelDb;
            double noiseFloorDb;
            DateTime peakUtc;
            bool alreadyTuned;

            lock (_sync)
            {
                peakFrequencyHz = _latestSpectrumPeakFrequencyHz;
                peakLevelDb = _latestSpectrumPeakLevelDb;
                noiseFloorDb = _latestSpectrumNoiseFloorDb;
                peakUtc = _latestSpectrumPeakUtc;
                alreadyTuned = _autoPeakTuned;
            }

            if (alreadyTuned ||
                peakFrequencyHz == 0 ||
                peakUtc == DateTime.MinValue)
            {
                return false;
            }

            // Ignore stale spectrum data.
            if (DateTime.UtcNow - peakUtc > TimeSpan.FromMilliseconds(500))
            {
                return false;
            }

            // Every rejection below also restarts the stability timing, so a peak must be stable
            // without a break.
            if (peakLevelDb < Options.MinimumPeakLevelDbFs)
            {
                ResetPeakCandidate();
                return false;
            }

            if (peakLevelDb - noiseFloorDb <
                Options.MinimumPeakAboveNoiseDb)
            {
                ResetPeakCandidate();
                return false;
            }

            // Reject peaks near the spectrum edges.
            uint actualCenterFrequencyHz = ActualCenterFrequencyHz;
            // Falls back to the channel's own frequency while no receive frequency is set.
            if (actualCenterFrequencyHz == 0)
            {
                actualCenterFrequencyHz = currentChannel.FrequencyHz;
            }

            // With a 2 MHz sample rate the usable span is ±1,000,000 Hz; with the default 10,000
            // Hz edge, peaks 990,000 Hz or more from the receive frequency are rejected.
            double usableSpanHz = Math.Round(Options.SampleRate / 2.0);
            double peakDistanceFromCenterHz = Math.Abs(
                (double)peakFrequencyHz - actualCenterFrequencyHz);

            if (peakDistanceFromCenterHz >=
                usableSpanHz - Options.IgnoredSpectrumEdgeHz)
            {
                ResetPeakCandidate();
                return false;
            }

            // Already near the requested frequency.
            long offsetHz =
                (long)peakFrequencyHz -
                (long)actualCenterFrequencyHz;

            // With the default 3000 Hz minimum, a peak at 145,502,000 Hz on a 145,500,000 Hz
            // channel is only 2000 Hz away and keeps the channel as it is.
            if (Math.Abs(offsetHz) < Options.MinimumPeakRetuneOffsetHz)
            {
                ResetPeakCandidate();
                return false;
            }

            lock (_sync)
            {
                // A peak within the tolerance of the recorded candidate (default 4000 Hz) counts
                // as the same one. The start time is set only at the first sighting, so the peak
                // may wander within the tolerance of that first frequency.
                bool sameCandidate =
                    _peakCandidateFrequencyHz != 0 &&
                    Math.Abs(
                        (long)peakFrequencyHz -
                        (long)_peakCandidateFrequencyHz)
                    <= Options.PeakStabilityToleranceHz;

                // The first sighting only records the candidate; later sightings wait until it has
                // been stable for PeakStabilityMilliseconds (default 140 ms).
                if (!sameCandidate)
                {
                    _peakCandidateFrequencyHz = peakFrequencyHz;
                    _peakCandidateSinceUtc = DateTime.UtcNow;
                    return false;
                }

                TimeSpan stableFor =
                    DateTime.UtcNow - _peakCandidateSinceUtc;

                if (stableFor <
                    TimeSpan.FromMilliseconds(
                        Options.PeakStabilityMilliseconds))
                {
                    return false;
                }
            }

            // The nearest enabled channel is recorded so that, after the peak dwell ends, the bank
            // scan resumes after it instead of after _index.
            int nearestChannelIndex =
                GetNearestEnabledChannelIndex(peakFrequencyHz);

            // A clone keeps all of the channel's settings; only the frequency and display name
            // change, and the memory list is not modified.
            tunedChannel = currentChannel.Clone();
            tunedChannel.FrequencyHz = peakFrequencyHz;
            tunedChannel.Name =
                $"AUTO PEAK {peakFrequencyHz / 1e6:F6} MHz";

            TuneSdrPlayChannel(
                peakFrequencyHz,
                tunedChannel.Modulation is
                    DemodulationMode.DStar or
                    DemodulationMode.Ysf);
            // ResetDsp raises SignalLost if the squelch was open on the previous frequency.
            ResetDsp();
            ClearIq();
            ClearSpectrumBuffer();
            // Makes the next spectrum run as soon as enough new samples arrive.
            _lastSpectrumUtc = DateTime.MinValue;

            lock (_sync)
            {
                _autoPeakTuned = true;
                _autoPeakFrequencyHz = peakFrequencyHz;
                _resumeFromNearestChannelIndex = nearestChannelIndex;

                _squelchOpen = false;
                // Squelch timing restarts, so the new frequency must pass the open delay again.
                _lastSignalUtc = DateTime.MinValue;
                _candidateUtc = DateTime.MinValue;

                _peakCandidateFrequencyHz = 0;
                _peakCandidateSinceUtc = DateTime.MinValue;
            }
            State = _hold
                   ? ScannerState.Hold
                   : ScannerState.Scanning;

            ChannelChanged?.Invoke(
                this,
                new ChannelEventArgs(tunedChannel.Clone()));

            RaiseStatus(
                "Automatic peak tuning: " +
                $"{peakFrequencyHz / 1e6:F6} MHz. " +
                "Scanning will resume after the nearest memory channel.");

            // A stop during settling throws out to ScanLoop.
            Wait(
                Options.TunerSettleMilliseconds,
                token);

            ClearIq();
            ClearSpectrumBuffer();
            ResetDsp();

            return true;
        }

        /// <summary>
        /// Called for any rejected peak, so the stability wait restarts from zero.
        /// </summary>
        private void ResetPeakCandidate()
        {
            lock (_sync)
            {
                _peakCandidateFrequencyHz = 0;
                _peakCandidateSinceUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns the enabled, non-Skip channel whose frequency is closest, keeping the lower
        /// index on ties, or -1 when there is none. Temporary skips are not consulted here;
        /// NextIndex moves on from the result anyway. A peak at 145,512,500 Hz with channels at
        /// 145,500,000 and 145,525,000 Hz ties at 12,500 Hz and picks the first.
        /// </summary>
        private int GetNearestEnabledChannelIndex(uint frequencyHz)
        {
            lock (_sync)
            {
                int bestIndex = -1;
                ulong bestDistance = ulong.MaxValue;

                for (int i = 0; i < _channels.Count; i++)
                {
                    MemoryChannel channel = _channels[i];

                    if (!channel.Enabled || channel.Skip)
                    {
                        continue;
                    }

                    ulong distance =
                        channel.FrequencyHz >= frequencyHz
                            ? channel.FrequencyHz - frequencyHz
                            : frequencyHz - channel.FrequencyHz;

                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestIndex = i;
                    }
                }

                return bestIndex;
            }
        }

        /// <summary>
        /// Builds one spectrum from the newest 2048 samples: removes the DC mean, applies a Hann
        /// window, runs the FFT and converts bins to dBFS in display order. It then finds the
        /// strongest bin outside the edge and DC zones, takes the median of those bins as the noise
        /// floor and the loudest bin near the channel as the channel level, stores them for the
        /// scan loop, lets PeakMemory choose, and raises SpectrumAvailable.
        /// </summary>
        private void RaiseSpectrum(IqBlock block)
        {
            int available = Math.Min(block.I.Length, block.Q.Length);

            if (available < SpectrumFftSize)
            {
                return;
            }

            // The window is always the last 2048 samples of the block.
            int start = available - SpectrumFftSize;

            int size = SpectrumFftSize;

            Complex[] fft =
                new Complex[size];

            double meanI = 0;
            double meanQ = 0;

            for (int i = 0; i < size; i++)
            {
                meanI += block.I[start + i] / 32768.0;
                meanQ += block.Q[start + i] / 32768.0;
            }

            meanI /= size;
            meanQ /= size;

            for (int i = 0; i < size; i++)
            {
                double realSample =
                    (block.I[start + i] / 32768.0) - meanI;

                double imaginarySample =
                    (block.Q[start + i] / 32768.0) - meanQ;

                // Hann window:
                double window =
                    0.5 - 0.5 *
                    Math.Cos(2.0 * Math.PI * i / (size - 1));

                fft[i] =
                    new Complex(
                        realSample * window,
                        imaginarySample * window);
            }

            PerformFft(fft);

            double[] displayed = new double[size];
            double peakDb = -120;
            // Stays at the centre bin when no bin outside the excluded zones rises above -120 dB.
            int peakIndex = size / 2;

            // Ignore the very centre and the edge of the limited SDRplay bandwidth.
            int ignoredDcBins = Math.Max(3, SpectrumFftSize / 128);
            int ignoredEdgeBins = Math.Max(4, 40);

            for (int i = 0; i < size; i++)
            {
                // Shift DC to screen centre:
                int sourceIndex = (i + size / 2) % size;

                double magnitude =
                    fft[sourceIndex].Magnitude / size;

                double db;

                // Magnitudes at or below 1e-12 become -120 dB, which avoids taking the logarithm
                // of zero; every value is then held in -120..0 dB.
                if (magnitude <= 1e-12)
                {
                    db = -120;
                }
                else
                {
                    db = 20.0 * Math.Log10(magnitude);
                }

                db = Math.Clamp(db, -120, 0);

                displayed[i] = db;

                bool insideEdge =
                    i < ignoredEdgeBins ||
                    i >= size - ignoredEdgeBins;

                bool insideDcZone =
                    Math.Abs(i - size / 2) <= ignoredDcBins;

                if (!insideEdge && !insideDcZone && db > peakDb)
                {
                    peakDb = db;
                    peakIndex = i;
                }
            }

            // The same bins the peak search uses: 40..2007, minus the 33 bins around the centre,
            // leaves 1935 values, sorted ascending.
            double[] stableSpectrum = displayed
                .Where((value, index) =>
                    index >= ignoredEdgeBins &&
                    index < size - ignoredEdgeBins &&
                    Math.Abs(index - size / 2) > ignoredDcBins)
                .OrderBy(value => value)
                .ToArray();

            // The median is taken as the noise floor; with 1935 values that is index 967.
            double noiseFloorDb = stableSpectrum.Length > 0
                ? stableSpectrum[stableSpectrum.Length / 2]
                : -120;

            // The channel sits offset*size/rate bins from the centre: -100,000 Hz at 2 MHz gives
            // round(-102.4) = -102, so bin 922.
            int activeChannelBinIndex = Math.Clamp(
                (size / 2) +
                (int)Math.Round(
                    (_channelOffsetHz * size) / Options.SampleRate),
                0,
                size - 1);

            // At 2 MHz a bin is about 976.6 Hz, and 7000/976.6 rounds up to 8, so bins 914 to 930
            // are searched for the channel level.
            int channelBinHalfWidth = Math.Max(
                3,
                (int)Math.Ceiling(
                    7_000.0 /
                    Math.Max(1.0, Options.SampleRate / size)));

            int activeStart = Math.Max(
                0,
                activeChannelBinIndex - channelBinHalfWidth);

            int activeEnd = Math.Min(
                size - 1,
                activeChannelBinIndex + channelBinHalfWidth);

            List<double> activeChannelSamples = new();

            for (int index = activeStart; index <= activeEnd; index++)
            {
                activeChannelSamples.Add(displayed[index]);
            }

            double channelLevelDb = activeChannelSamples.Count > 0
                ? activeChannelSamples.Max()
                : -120;

            double sampleRate = Math.Max(
                1,
                Options.SampleRate);

            // Display bin i lies at startOffset + i*binWidth from the tuner frequency, which is
            // -1,000,000 Hz for bin 0 at 2 MHz.
            double binWidth = sampleRate / size;

            double startOffset =
                -sampleRate / 2.0;

            double peakOffset =
                startOffset + (peakIndex * binWidth);

            // The tuner frequency, not the receive frequency, is the centre of the FFT, so the
            // peak is placed in absolute RF from it.
            uint tunerFrequencyHz = _device?.CurrentFrequencyHz ?? 0;

            double actualPeakFrequency =
                tunerFrequencyHz + peakOffset;

            actualPeakFrequency = Math.Clamp(
                actualPeakFrequency,
                1,
                uint.MaxValue);

            // With the default 500 Hz step, 145,501,300 Hz becomes 145,501,500 Hz.
            uint stablePeakFrequencyHz = RoundFrequency(
                (uint)Math.Round(actualPeakFrequency),
                Options.PeakFrequencyRoundingHz);

            lock (_sync)
            {
                 _latestSpectrumPeakFrequencyHz = stablePeakFrequencyHz;
                _latestSpectrumPeakLevelDb = peakDb;
                _latestChannelLevelDb = channelLevelDb;
                _latestSpectrumNoiseFloorDb = noiseFloorDb;
                _latestSpectrumPeakUtc = DateTime.UtcNow;
            }

            if (PeakMemory.Enabled && !_hold)
            {
                lock (_sync)
                {
                    // The current channel is passed as Guid.Empty when _index is not valid; only
                    // available channels are offered, and the result, possibly null, becomes the
                    // loop's next jump target.
                    _peakMemoryTarget = PeakMemory.Select(
                        displayed,
                        startOffset,
                        binWidth,
                        tunerFrequencyHz,
                        _index >= 0 && _index < _channels.Count
                            ? _channels[_index].Id
                            : Guid.Empty,
                        _channels
                            .Where(IsChannelAvailable)
                            .Select(c => new RadioPeakMemory.Memory(
                                c.Id,
                                c.FrequencyHz,
                                c.Modulation.ToString())),
                        DateTime.UtcNow);
                }
            }

            // The event receives the freshly built array, with the tuner frequency as the centre
            // of its frequency axis.
            SpectrumAvailable?.Invoke(
                this,
                new SpectrumEventArgs(
                    displayed,
                    startOffset,
                    binWidth,
                    peakOffset,
                    peakDb,
                    tunerFrequencyHz));
        }

        /// <summary>
        /// A step of 0 or 1 leaves the frequency unchanged; other results are kept at 1 or above.
        /// </summary>
        private static uint RoundFrequency(uint frequencyHz, uint stepHz)
        {
            if (stepHz <= 1)
            {
                return frequencyHz;
            }

            double rounded = Math.Round(
                (double)frequencyHz / stepHz) * stepHz;

            return (uint)Math.Clamp(rounded, 1, uint.MaxValue);
        }

        /// <summary>
        /// In-place iterative radix-2 forward FFT with no scaling; RaiseSpectrum divides by the
        /// size itself. The length must be a power of two, which SpectrumFftSize (2048) is.
        /// </summary>
        private static void PerformFft(Complex[] buffer)
        {
            int n = buffer.Length;

            // Bit reversal:
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;

                while ((j & bit) != 0)
                {
                    j ^= bit;
                    bit >>= 1;
                }

                j ^= bit;

                // Each pair is swapped only once, when i is below its partner.
                if (i < j)
                {
                    (buffer[i], buffer[j]) =
                        (buffer[j], buffer[i]);
                }
            }

            // Each stage doubles the butterfly length, from 2 up to n, and combines the halves
            // with twiddle factors e^(-2πik/length).
            for (int length = 2; length <= n; length <<= 1)
            {
                double angle = -2.0 * Math.PI / length;

                Complex wLength =
                    new Complex(
                        Math.Cos(angle),
                        Math.Sin(angle));

                for (int i = 0; i < n; i += length)
                {
                    Complex w = Complex.One;

                    int half = length / 2;

                    for (int j = 0; j < half; j++)
                    {
                        Complex u = buffer[i + j];

                        Complex v =
                            w * buffer[i + j + half];

                        buffer[i + j] = u + v;
                        buffer[i + j + half] = u - v;

                        // The twiddle factor advances by repeated multiplication instead of a
                        // fresh sine and cosine per butterfly.
                        w *= wLength;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a clone of the current channel when it is available; otherwise it moves _index
        /// to the next available one. Returns null when the list is empty or no channel is
        /// available, in which case _index becomes -1.
        /// </summary>
        private MemoryChannel? CurrentOrNext()
        {
            lock (_sync)
            {
                if (_channels.Count == 0)
                {
                    return null;
                }

                if (_index < 0 ||
                    _index >= _channels.Count ||
                    !IsChannelAvailable(
                        _channels[_index]))
                {
                    _index = NextIndex(_index);
                }

                return _index < 0
                    ? null
                    : _channels[_index].Clone();
            }
        }

        /// <summary>
        /// Tries every position once, starting after current and wrapping, so current itself is the
        /// last candidate. With four channels, current 3 and only channel 1 available, it tries 0
        /// then 1 and returns 1. From -1 it tries 0 upward; an empty list returns -1. Re-entering
        /// _sync is allowed because the lock is reentrant.
        /// </summary>
        private int NextIndex(int current)
        {
            lock (_sync)
            {
                for (int i = 1; i <= _channels.Count; i++)
                {
                    int candidate =
                        (current + i) % _channels.Count;

                    if (candidate < 0)
                    {
                        candidate += _channels.Count;
                    }

                    if (IsChannelAvailable(
                        _channels[candidate]))
                    {
                        return candidate;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Searches backwards with wrap-around. A current of -1 is treated as 0, so Previous with
        /// no selection begins at the last channel: with three channels, 0 - 1 wraps to 2.
        /// </summary>
        private int PreviousIndex(int current)
        {
            lock (_sync)
            {
                if (current < 0) current = 0;

                for (int i = 1; i <= _channels.Count; i++)
                {
                    int candidate =
                        (current - i) % _channels.Count;
                    if (candidate < 0) candidate += _channels.Count;

                    if (IsChannelAvailable(_channels[candidate]))
                    {
                        return candidate;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Opens only after the signal has been present long enough: the first measurement above
        /// threshold and noise margin records a candidate, and a later one opens once
        /// SquelchOpenDelayMilliseconds has passed since then; any miss restarts the wait. Once
        /// open it stays open while the signal is present, with the noise margin lowered by the
        /// hysteresis, and for the hang time after the last detection.
        /// </summary>
        private bool EvaluateSquelch(
            MemoryChannel channel,
            double signalLevelDb,
            double noiseFloorDb)
        {
            DateTime now = DateTime.UtcNow;

            double thresholdDb = channel.SquelchDb ??
                Options.GlobalSquelchDb;

            double signalAboveNoiseDb =
                signalLevelDb - noiseFloorDb;

            bool levelAboveThreshold =
                signalLevelDb >= thresholdDb;

            bool aboveNoiseThreshold = _squelchOpen
                ? signalAboveNoiseDb >=
                    Options.SquelchAboveNoiseDb -
                    Options.SquelchHysteresisDb
                : signalAboveNoiseDb >=
                    Options.SquelchAboveNoiseDb;

            bool measuredSignalPresent =
                levelAboveThreshold && aboveNoiseThreshold;

            if (_squelchOpen)
            {
                if (measuredSignalPresent)
                {
                    _lastSignalUtc = now;
                    return true;
                }

                // With the default 1500 ms hang, the squelch closes on the first block more than
                // 1.5 s after the last detection.
                TimeSpan silence = now - _lastSignalUtc;

                return silence <
                    TimeSpan.FromMilliseconds(
                        channel.HangMilliseconds ??
                        Options.SquelchHangMilliseconds);
            }

            if (!measuredSignalPresent)
            {
                _candidateUtc = DateTime.MinValue;
                return false;
            }

            if (_candidateUtc == DateTime.MinValue)
            {
                _candidateUtc = now;
                return false;
            }

            bool openDelayPassed =
                now - _candidateUtc >=
                TimeSpan.FromMilliseconds(
                    Options.SquelchOpenDelayMilliseconds);

            if (!openDelayPassed)
            {
                return false;
            }

            _lastSignalUtc = now;
            _candidateUtc = DateTime.MinValue;
            return true;
        }

        private void OnIq(
            short[] i,
            short[] q,
            bool reset)
        {
            Interlocked.Add(
                ref _receivedIqSamples,
                i.Length);

            if (_discardIqForRetune)
            {
                return;
            }

            // A stream reset drops all queued IQ and spectrum history, and the scan loop is told
            // to reset its DSP.
            if (reset)
            {
                ClearIq();

                Interlocked.Exchange(
                    ref _streamResetPending,
                    1);

                ClearSpectrumBuffer();
            }

            int count = Math.Min(
                i.Length,
                q.Length);

            if (count <= 0)
            {
                return;
            }

            short[] copyI = new short[count];
            short[] copyQ = new short[count];

            Array.Copy(i, copyI, count);
            Array.Copy(q, copyQ, count);

            IqBlock block =
                new(copyI, copyQ);

            // Checked again after copying, because a retune may have started while the copy was
            // made.
            if (_discardIqForRetune)
            {
                return;
            }

            // TryAdd on the bounded collection returns false instead of blocking when it is full;
            // the oldest block is then taken out and counted as dropped, so the latest signal is
            // kept.
            if (!_iq.TryAdd(block))
            {
                if (_iq.TryTake(out IqBlock dropped))
                {
                    Interlocked.Add(
                        ref _droppedIqSamples,
                        dropped.I.Length);
                }

                _iq.TryAdd(block);
            }

            AppendSpectrumSamples(copyI, copyQ);
        }

        /// <summary>
        /// Appends to the rolling history and keeps only the newest 8192 samples: 8000 buffered
        /// plus 1000 new gives 9000, and the oldest 808 are removed.
        /// </summary>
        private void AppendSpectrumSamples(
            short[] i,
            short[] q)
        {
            int count = Math.Min(
                i.Length,
                q.Length);

            if (count <= 0)
            {
                return;
            }

            lock (_fftBufferSync)
            {
                for (int index = 0; index < count; index++)
                {
                    _fftIBuffer.Add(i[index]);
                    _fftQBuffer.Add(q[index]);
                }

                if (_fftIBuffer.Count >
                    MaximumFftBufferedSamples)
                {
                    int remove =
                        _fftIBuffer.Count -
                        MaximumFftBufferedSamples;

                    _fftIBuffer.RemoveRange(
                        0,
                        remove);

                    _fftQBuffer.RemoveRange(
                        0,
                        remove);
                }
            }
        }

        /// <summary>
        /// Copies the newest 2048 samples, then trims the history to its newest 1024. From 8192
        /// buffered it copies 6144..8191 and removes 7168; the next block needs 1024 new samples
        /// and overlaps this one by half.
        /// </summary>
        private bool TryGetSpectrumBlock(out IqBlock block)
        {
            lock (_fftBufferSync)
            {
                if (_fftIBuffer.Count < SpectrumFftSize ||
                    _fftQBuffer.Count < SpectrumFftSize)
                {
                    block = default;
                    return false;
                }

                int start =
                    _fftIBuffer.Count - SpectrumFftSize;

                short[] copyI =
                    _fftIBuffer
                        .GetRange(start, SpectrumFftSize)
                        .ToArray();

                short[] copyQ =
                    _fftQBuffer
                        .GetRange(start, SpectrumFftSize)
                        .ToArray();

                // Keep 50 percent overlap, but do not allow unlimited
                // CPU work after a busy waterfall period.
                int keep =
                    SpectrumFftSize / 2;

                int remove =
                    Math.Max(
                        0,
                        _fftIBuffer.Count - keep);

                if (remove > 0)
                {
                    _fftIBuffer.RemoveRange(
                        0,
                        remove);

                    _fftQBuffer.RemoveRange(
                        0,
                        remove);
                }

                block =
                    new IqBlock(copyI, copyQ);

                return true;
            }
        }

        private void ClearSpectrumBuffer()
        {
            lock (_fftBufferSync)
            {
                _fftIBuffer.Clear();
                _fftQBuffer.Clear();
            }
        }

        /// <summary>
        /// Runs on the API's event thread. Removal or failure is reported and then stops the scan
        /// loop; the device itself stays open until StopAsync or the next StartAsync cleans up.
        /// </summary>
        private void OnDeviceEvent(
            Native.EventId id)
        {
            if (id is
                Native.EventId.DeviceRemoved or
                Native.EventId.DeviceFailure)
            {
                DeviceRemoved?.Invoke(
                    this,
                    EventArgs.Empty);

                _cts?.Cancel();
            }
        }

        /// <summary>
        /// Routes a block by modulation. Raw produces nothing; D-STAR and YSF go to the decoder,
        /// whose audio returns later through its event queue; USB, LSB, CW, CWR and DSB go to the
        /// sideband demodulator; the rest (NFM and AM) go to the FM/AM demodulator. Each one
        /// receives the channel offset.
        /// </summary>
        private void Demodulate(
            MemoryChannel channel,
            IqBlock block)
        {
            if (channel.Modulation ==
                DemodulationMode.Raw)
            {
                return;
            }

            if (channel.Modulation is
                DemodulationMode.DStar or
                DemodulationMode.Ysf)
            {
                _digitalDecoder.ProcessIq(
                    channel.Modulation == DemodulationMode.DStar
                        ? SdrPlayDsdNeoMode.DStar
                        : SdrPlayDsdNeoMode.Ysf,
                    block.I,
                    block.Q,
                    Options.SampleRate,
                    _channelOffsetHz);

                return;
            }

            if (channel.Modulation is
                DemodulationMode.Usb or
                DemodulationMode.Lsb or
                DemodulationMode.Cw or
                DemodulationMode.Cwr or
                DemodulationMode.Dsb)
            {
                // The sideband demodulator receives the mode as its enum name.
                float[] sideband = _sideband.Process(
                    block.I,
                    block.Q,
                    Options.SampleRate,
                    channel.Modulation.ToString(),
                    channel.AudioVolume *
                        Options.AudioVolume,
                    _channelOffsetHz);

                WriteAudio(sideband);
                return;
            }

            float[] audio =
                _demodulator.Process(
                block.I,
                block.Q,
                Options.SampleRate,
                channel.Modulation == DemodulationMode.Am,
                channel.AudioVolume * Options.AudioVolume,
                _channelOffsetHz,
                Options.FmDeviationHz);

            WriteAudio(audio);
        }

        /// <summary>
        /// Does nothing, not even counting, for an empty block or when no output exists. Otherwise
        /// it denoises in place, measures peak and RMS on the denoised samples, raises the samples,
        /// then writes them as 32-bit float bytes to the player, restarting playback if it stopped.
        /// </summary>
        private void WriteAudio(float[] array)
        {
            if (array.Length == 0 || _audio == null)
                return;

            _audioDenoiser.Process(array);
            Interlocked.Add(ref _audioSampleCount, array.Length);
            float peak = array.Max(x => Math.Abs(x));
            float rms = (float)Math.Sqrt(array.Average(x => x * x));

            AudioSamplesAvailable?.Invoke(
                this,
                new AudioSamplesEventArgs(array, rms, peak));

            // Four bytes per float, matching the IEEE float mono format set up in InitializeAudio.
            byte[] bytes = new byte[array.Length * 4];
            Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);

            if (_waveOut != null &&
                _waveOut.PlaybackState != PlaybackState.Playing)
            {
                _waveOut.Play();
            }

            // Audio beyond the 3-second buffer is discarded instead of throwing.
            _audio.AddSamples(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Creates a 48 kHz mono float buffer of three seconds; ReadFully makes the player get
        /// silence when the buffer is empty, so playback keeps running between transmissions.
        /// </summary>
        private void InitializeAudio()
        {
            _audio = new BufferedWaveProvider(
                WaveFormat.CreateIeeeFloatWaveFormat(AudioRate, 1))
            {
                BufferDuration = TimeSpan.FromSeconds(3),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            _waveOut = new WaveOutEvent
            {
                DesiredLatency = 120,
                NumberOfBuffers = 3,
                Volume = 1F
            };

            _waveOut.Init(_audio);
            _waveOut.Play();
        }

        private static double PowerDb(IqBlock block)
        {
            double sum = 0;

            for (int i = 0; i < block.I.Length; i++)
            {
                double re = block.I[i] / 32768.0;
                double im = block.Q[i] / 32768.0;
                sum += re * re + im * im;
            }

            double mean =
                sum / Math.Max(1, block.I.Length);

            return mean <= 1e-12
                ? -120
                : Math.Clamp(
                    10 * Math.Log10(mean),
                    -120,
                    0);
        }

        /// <summary>
        /// Clears all per-signal state: demodulators, denoiser, decoder, digital gate, squelch
        /// timing, smoothed levels and queued audio. SignalLost is reported for the channel stored
        /// when the squelch opened, which may differ from the one being tuned.
        /// </summary>
        private void ResetDsp()
        {
            // Leaving or retuning a channel with the squelch open (a step, a memory edit, a peak
            // retune, STOP) ends its signal.
            if (_squelchOpen)
            {
                SignalLost?.Invoke(this, new ChannelEventArgs(_signalChannel!.Clone()));
            }

            _demodulator.Reset();
            _audioDenoiser.Reset();
            _sideband.Reset();
            _acceptDigitalAudio = false;
            _digitalDecoder.ResetSignal();
            _digitalAudio.Clear();
            _digitalGate.Reset();
            _candidateUtc = DateTime.MinValue;
            _lastSignalUtc = DateTime.MinValue;
            _level = -120;
            _noise = -120;
            _squelchOpen = false;

            _audio?.ClearBuffer();
        }

        /// <summary>
        /// Takes blocks without waiting until the queue is empty.
        /// </summary>
        private void ClearIq()
        {
            while (_iq.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// WaitOne returns true when the token is cancelled before the timeout, and that becomes
        /// OperationCanceledException; a timeout returns normally, and 0 or less returns at once.
        /// </summary>
        private static void Wait(
            int ms,
            CancellationToken token)
        {
            if (ms > 0 &&
                token.WaitHandle.WaitOne(ms))
            {
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// The message carries the state current at the time it is raised.
        /// </summary>
        private void RaiseStatus(string text)
        {
            StatusChanged?.Invoke(
                this,
                new StatusEventArgs(State, text));
        }

        /// <summary>
        /// Stops IQ first so callbacks queue nothing more, then stops the decoder, audio and
        /// device; their errors are swallowed so the rest still runs. Clearing _scanTask and the
        /// token source lets StartAsync begin again. ResetDsp runs last and may raise SignalLost.
        /// </summary>
        private void Cleanup()
        {
            _discardIqForRetune = true;
            _digitalDecoder.Stop();
            try
            {
                _waveOut?.Stop();
                _waveOut?.Dispose();
            }
            catch
            {
            }

            try
            {
                _device?.Dispose();
            }
            catch
            {
            }

            _waveOut = null;
            _audio = null;
            _device = null;
            _receiveFrequencyHz = 0;
            _channelOffsetHz = 0;
            _cts?.Dispose();
            _cts = null;
            _scanTask = null;

            ClearIq();
            ResetDsp();
            ClearSpectrumBuffer();
        }

        /// <summary>
        /// Turns any non-success code into an SdrPlayException carrying the API's text and the enum
        /// name.
        /// </summary>
        private static void Check(Native.Error error, string message)
        {
            if (error != Native.Error.Success)
            {
                throw new SdrPlayException(
                    $"{message}: {Native.ErrorText(error)} ({error})");
            }
        }

        /// <summary>
        /// Unknown ids are shown by their number.
        /// </summary>
        private static string ModelName(byte id) => id switch
        {
            1 => "SDRplay RSP1",
            2 => "SDRplay RSP2",
            3 => "SDRplay RSPduo",
            4 => "SDRplay RSPdx",
            6 => "SDRplay RSP1B",
            7 => "SDRplay RSPdx-R2",
            255 => "SDRplay RSP1A",
            _ => $"SDRplay HW {id}"
        };

        private void ThrowIfDisposed() =>
            ObjectDisposedException.ThrowIf(_disposed, this);

        /// <summary>
        /// Runs once: it stops synchronously and, if that throws, cleans up directly. Disposing the
        /// queue and decoder makes later StartAsync, SetChannels and AddChannel calls throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            try
            {
                StopAsync().GetAwaiter().GetResult();
            }
            catch
            {
                Cleanup();
            }

            _iq.Dispose();
            _digitalDecoder.Dispose();
        }

        /// <summary>
        /// Owns one RSP1B session: the constructor opens the API, selects and configures the device
        /// and starts streaming, and records each completed step in a flag so Dispose undoes only
        /// those steps, in reverse order. Stream and event callbacks arrive on API threads and are
        /// forwarded to the scanner's delegates.
        /// </summary>
        private sealed class Device : IDisposable
        {
            public SdrPlayDeviceInfo Info { get; }
            /// <summary>
            /// Tuner frequency last set by Tune, written only after the API accepted it; 0 before
            /// the first Tune.
            /// </summary>
            public uint CurrentFrequencyHz { get; private set; }

            private Native.Device _native;
            private IntPtr _params;
            private IntPtr _rx;
            private bool _opened;
            private bool _selected;
            private bool _initialized;
            private bool _disposed;

            private readonly Action<short[], short[], bool> _iq;
            private readonly ScannerOptions _options;
            private readonly Action<Native.EventId> _event;
            /// <summary>
            /// The delegates are kept in fields because the native side holds function pointers
            /// made from them, and those delegates must stay alive for as long as the stream runs.
            /// </summary>
            private Native.StreamCallback? _streamA;
            private Native.StreamCallback? _streamB;
            private Native.EventCallback? _eventCb;

            public Device(
                int index,
                ScannerOptions options,
                Action<short[], short[], bool> iq,
                Action<Native.EventId> eventHandler)
            {
                _iq = iq;
                _event = eventHandler;
                _options = options;

                Native.LoadApi();

                try
                {
                    Check(Native.Open(), "Cannot open SDRplay API");
                    _opened = true;

                    float version = 0;
                    Check(Native.ApiVersion(ref version),
                        "Cannot read API version");

                    if (version < 3.14F)
                    {
                        throw new SdrPlayException(
                            "RSP1B requires API 3.14+.");
                    }

                    Check(Native.LockDeviceApi(),
                        "Cannot lock device API");

                    try
                    {
                        Native.Device[] devices =
                            Native.CreateDeviceArray();

                        uint count = 0;

                        Check(Native.GetDevices(
                                devices,
                                ref count,
                                MaxDevices),
                            "Cannot enumerate devices");

                        // The index is checked against the count the API reported, not against the
                        // array length.
                        if (index < 0 || index >= count)
                        {
                            throw new ArgumentOutOfRangeException(
                                nameof(index));
                        }

                        _native = devices[index];

                        // Valid 0 means the API reports the device as unavailable.
                        if (_native.Valid == 0)
                        {
                            throw new SdrPlayException(
                                "SDRplay device is busy.");
                        }

                        if (_native.HwVer != Rsp1BId)
                        {
                            throw new SdrPlayException(
                                "Selected device is " +
                                ModelName(_native.HwVer) +
                                ", not RSP1B.");
                        }

                        // Tuner A must be set in the structure before SelectDevice.
                        _native.Tuner =
                            Native.TunerSelect.A;

                        Check(Native.SelectDevice(ref _native),
                            "Cannot select RSP1B");

                        _selected = true;
                    }
                    finally
                    {
                        Native.UnlockDeviceApi();
                    }

                    Info = new SdrPlayDeviceInfo
                    {
                        Index = index,
                        Model = ModelName(_native.HwVer),
                        Serial = Native.Decode(_native.SerNo),
                        HardwareVersion = _native.HwVer,
                        IsRsp1B = true,
                        IsAvailable = true,
                        ApiVersion = version
                    };

                    // The parameter block belongs to the API; Configure edits it in place through
                    // marshaled copies.
                    Check(Native.GetDeviceParams(
                            _native.Dev,
                            out _params),
                        "Cannot get RSP1B parameters");

                    Configure(options);

                    _streamA = StreamA;
                    _streamB = StreamB;
                    _eventCb = OnEvent;

                    Native.CallbackFns callbacks = new()
                    {
                        StreamA =
                            Marshal.GetFunctionPointerForDelegate(
                                _streamA),
                        StreamB =
                            Marshal.GetFunctionPointerForDelegate(
                                _streamB),
                        Event =
                            Marshal.GetFunctionPointerForDelegate(
                                _eventCb)
                    };

                    // Streaming starts here, and StreamA and OnEvent may run on API threads from
                    // now on.
                    Check(Native.Init(
                            _native.Dev,
                            ref callbacks,
                            IntPtr.Zero),
                        "Cannot start RSP1B stream");

                    _initialized = true;
                }
                catch
                {
                    // Undoes whichever of open, select and init had completed, then rethrows.
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Copies each native structure out, changes chosen fields and writes it back, so
            /// fields not set here keep the API's values. It sets the sample rate, ppm correction,
            /// bulk transfer and notches, then a 1.536 MHz bandwidth, zero IF, automatic LO,
            /// limited LNA and bias-T, turns decimation off and DC and IQ correction on, and sets
            /// AGC or a manual gain reduction.
            /// </summary>
            private void Configure(ScannerOptions o)
            {
                var p =
                    Marshal.PtrToStructure<Native.DeviceParams>(
                        _params);

                _rx = p.RxA;

                var d =
                    Marshal.PtrToStructure<Native.DevParams>(
                        p.DevParams);

                d.Ppm = o.FrequencyCorrectionPpm;
                d.Fs.FsHz = o.SampleRate;
                d.Mode = Native.TransferMode.Bulk;
                d.Rsp1A.RfNotch = o.EnableRfNotch ? (byte)1 : (byte)0;
                d.Rsp1A.DabNotch = o.EnableDabNotch ? (byte)1 : (byte)0;

                Marshal.StructureToPtr(d, p.DevParams, false);

                var r =
                    Marshal.PtrToStructure<Native.RxParams>(
                        _rx);

                r.Tuner.Bw = Native.Bandwidth.Bw1536;
                r.Tuner.If = Native.IfType.Zero;
                r.Tuner.Lo = Native.LoMode.Auto;
                // Before the first Tune, the LNA limit is based on whatever RF frequency the API's
                // parameters already hold.
                r.Tuner.Gain.LnaState = LimitLnaState(
                    o.LnaState, (uint)r.Tuner.Rf.RfHz);
                r.Rsp1ATuner.BiasT = o.EnableBiasT ? (byte)1 : (byte)0;

                r.Control.Decimation.Enable = 0;
                r.Control.Decimation.Factor = 1;
                r.Control.Dc.DcEnable = 1;
                r.Control.Dc.IqEnable = 1;

                if (o.EnableAgc)
                {
                    r.Control.Agc.Enable =
                        Native.AgcControl.Agc100;

                    r.Control.Agc.SetPoint =
                        o.AgcSetPointDbfs;
                }
                else
                {
                    r.Control.Agc.Enable =
                        Native.AgcControl.Disabled;

                    // Manual gain reduction is held within 20..59 dB: 10 becomes 20 and 70 becomes
                    // 59.
                    r.Tuner.Gain.GrDb =
                        Math.Clamp(
                            o.ManualGainReductionDb,
                            20,
                            59);
                }

                Marshal.StructureToPtr(r, _rx, false);
            }

            /// <summary>
            /// Writes AGC mode, set point, gain reduction and LNA state whatever the AGC mode, then
            /// asks the API to apply gain and AGC. A failure throws SdrPlayException, which faults
            /// the scan loop.
            /// </summary>
            public void ApplyGain(ScannerOptions options)
            {
                var receiver =
                    Marshal.PtrToStructure<Native.RxParams>(
                        _rx);

                receiver.Control.Agc.Enable = options.EnableAgc
                    ? Native.AgcControl.Agc100
                    : Native.AgcControl.Disabled;

                receiver.Control.Agc.SetPoint = options.AgcSetPointDbfs;
                receiver.Tuner.Gain.GrDb = Math.Clamp(
                    options.ManualGainReductionDb, 20, 59);
                receiver.Tuner.Gain.LnaState = LimitLnaState(
                    options.LnaState, CurrentFrequencyHz);

                Marshal.StructureToPtr(receiver, _rx, false);

                Check(Native.Update(
                        _native.Dev,
                        Native.TunerSelect.A,
                        Native.UpdateReason.TunerGain |
                            Native.UpdateReason.Agc,
                        Native.UpdateExtension.None),
                    "Cannot update SDRplay gain");
            }

            /// <summary>
            /// Sets the new RF frequency and the LNA limit for it, asking for a gain update only
            /// when that limit changed the LNA state. With LnaState 9, moving from 400 MHz to 1.2
            /// GHz lowers the state to 8 and includes TunerGain.
            /// </summary>
            public void Tune(uint hz)
            {
                var r =
                    Marshal.PtrToStructure<Native.RxParams>(_rx);
                r.Tuner.Rf.RfHz = hz;
                byte lna = LimitLnaState(_options.LnaState, hz);
                bool changedLna = r.Tuner.Gain.LnaState != lna;
                r.Tuner.Gain.LnaState = lna;
                Marshal.StructureToPtr(r, _rx, false);

                Check(
                    Native.Update(
                        _native.Dev,
                        Native.TunerSelect.A,
                        Native.UpdateReason.TunerFrequency | (changedLna
                            ? Native.UpdateReason.TunerGain
                            : Native.UpdateReason.None),
                        Native.UpdateExtension.None),
                    "Cannot tune RSP1B");

                CurrentFrequencyHz = hz;
            }

            /// <summary>
            /// Copies count samples from the native buffers into new managed arrays and passes a
            /// nonzero reset as true. Callbacks after Dispose, or with no samples, are ignored.
            /// </summary>
            private void StreamA(
                IntPtr i,
                IntPtr q,
                IntPtr p,
                uint count,
                uint reset,
                IntPtr context)
            {
                if (_disposed || count == 0)
                {
                    return;
                }

                short[] ii =
                    new short[(int)count];

                short[] qq =
                    new short[(int)count];

                Marshal.Copy(i, ii, 0, (int)count);
                Marshal.Copy(q, qq, 0, (int)count);

                _iq(ii, qq, reset != 0);
            }

            private void StreamB(
                IntPtr i,
                IntPtr q,
                IntPtr p,
                uint count,
                uint reset,
                IntPtr context)
            {
                // RSP1B uses Tuner A only.
            }

            /// <summary>
            /// A power overload is acknowledged back to the API on the same tuner, ignoring the
            /// result, before every event is forwarded to the scanner.
            /// </summary>
            private void OnEvent(
                Native.EventId id,
                Native.TunerSelect tuner,
                IntPtr p,
                IntPtr context)
            {
                if (id ==
                    Native.EventId.PowerOverload)
                {
                    Native.Update(
                        _native.Dev,
                        tuner,
                        Native.UpdateReason.OverloadAck,
                        Native.UpdateExtension.None);
                }

                _event(id);
            }

            /// <summary>
            /// Uninitializes, releases the device under the API lock and closes the API, each only
            /// if that step had succeeded and each ignoring errors. _disposed is set first, so
            /// StreamA ignores any late callback.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;

                if (_initialized)
                {
                    try
                    {
                        Native.Uninit(_native.Dev);
                    }
                    catch
                    {
                    }

                    _initialized = false;
                }

                if (_selected)
                {
                    try
                    {
                        Native.LockDeviceApi();

                        try
                        {
                            Native.ReleaseDevice(ref _native);
                        }
                        finally
                        {
                            Native.UnlockDeviceApi();
                        }
                    }
                    catch
                    {
                    }

                    _selected = false;
                }

                if (_opened)
                {
                    try
                    {
                        Native.Close();
                    }
                    catch
                    {
                    }

                    _opened = false;
                }
            }
        }

        /// <summary>
        /// P/Invoke bindings for the SDRplay API, plus the structures and enums they exchange. The
        /// structures use sequential layout, and their field order and types must match the native
        /// ones exactly for marshaling to work.
        /// </summary>
        private static class Native
        {
            private const string Dll = "sdrplay_api.dll";
            /// <summary>
            /// Handle of the loaded API library; nonzero once LoadApi has succeeded, and the
            /// library then stays loaded.
            /// </summary>
            private static IntPtr _loaded;

            /// <summary>
            /// Loads the API library by full path so that the DllImport declarations below, which
            /// name only the file, bind to that copy. It requires a 64-bit process.
            /// </summary>
            public static void LoadApi()
            {
                if (_loaded != IntPtr.Zero)
                {
                    return;
                }

                if (!Environment.Is64BitProcess)
                {
                    throw new SdrPlayException(
                        "Build Custom MC Taskbar as x64.");
                }

                string? installDir = null;

                // Looks for Install_Dir first under the native registry path, then under
                // WOW6432Node; the first non-blank value wins.
                foreach (string registryPath in new[]
                {
                    @"SOFTWARE\SDRplay\Service\API",
                    @"SOFTWARE\WOW6432Node\SDRplay\Service\API"
                })
                {
                    using var key = Microsoft.Win32.Registry
                        .LocalMachine.OpenSubKey(registryPath);

                    installDir = key?.GetValue("Install_Dir") as string;

                    if (!string.IsNullOrWhiteSpace(installDir))
                    {
                        break;
                    }
                }

                // Candidate paths in order of preference; entries for a missing install directory
                // are empty strings and are filtered out below.
                string[] candidates =
                {
                    installDir is null ? "" : Path.Combine(
                        installDir,
                        "x64",
                        Dll),

                    installDir is null ? "" : Path.Combine(
                        installDir,
                        Dll),

                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles),
                        "SDRplay",
                        "x64",
                        Dll),

                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles),
                        "SDRplay",
                        "API",
                        "x64",
                        Dll),

                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles),
                        "SDRplay",
                        "API",
                        Dll),

                    Path.Combine(
                        AppContext.BaseDirectory,
                        Dll),
                };

                // The first candidate that exists on disk is used.
                string? path = candidates
                    .Where(candidate =>
                        !string.IsNullOrWhiteSpace(candidate))
                    .FirstOrDefault(File.Exists);

                if (path == null)
                {
                    throw new SdrPlayException(
                        "Install official SDRplay API 3.14+ " +
                        "(recommended 3.15).");
                }

                _loaded = NativeLibrary.Load(path);
            }

            /// <summary>
            /// Every entry point uses the C calling convention, and each result is checked through
            /// Check, except the error-string lookup.
            /// </summary>
            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_Open",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error Open();

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_Close",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error Close();

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_ApiVersion",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error ApiVersion(
                ref float version);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_LockDeviceApi",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error LockDeviceApi();

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_UnlockDeviceApi",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error UnlockDeviceApi();

            /// <summary>
            /// The array is marshaled both ways; count receives how many entries the API filled.
            /// </summary>
            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_GetDevices",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error GetDevices(
                [In, Out] Device[] devices,
                ref uint count,
                uint max);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_SelectDevice",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error SelectDevice(
                ref Device device);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_ReleaseDevice",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error ReleaseDevice(
                ref Device device);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_GetErrorString",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr GetErrorString(
                Error error);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_GetDeviceParams",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error GetDeviceParams(
                IntPtr dev,
                out IntPtr parameters);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_Init",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error Init(
                IntPtr dev,
                ref CallbackFns callbacks,
                IntPtr context);

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_Uninit",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error Uninit(IntPtr dev);

            /// <summary>
            /// Each serial field is preallocated at 64 bytes to match the SizeConst used when the
            /// array is marshaled.
            /// </summary>
            public static Device[] CreateDeviceArray()
            {
                Device[] devices =
                    new Device[MaxDevices];

                for (int i = 0; i < devices.Length; i++)
                {
                    devices[i].SerNo = new byte[64];
                }

                return devices;
            }

            /// <summary>
            /// Reads ASCII up to the first zero byte, or the whole array if there is none.
            /// </summary>
            public static string Decode(byte[] bytes)
            {
                int end =
                    Array.IndexOf(bytes, (byte)0);

                if (end < 0)
                {
                    end = bytes.Length;
                }

                return Encoding.ASCII.GetString(
                    bytes,
                    0,
                    end);
            }

            /// <summary>
            /// Falls back to the enum name when the API returns no text or the call throws.
            /// </summary>
            public static string ErrorText(Error e)
            {
                try
                {
                    return Marshal.PtrToStringAnsi(
                        GetErrorString(e)) ?? e.ToString();
                }
                catch
                {
                    return e.ToString();
                }
            }

            [DllImport(
                Dll,
                EntryPoint = "sdrplay_api_Update",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern Error Update(
                IntPtr dev,
                TunerSelect tuner,
                UpdateReason reason,
                UpdateExtension ext);

            /// <summary>
            /// Flags, combined with | in Tune and ApplyGain to tell the API which settings changed.
            /// </summary>
            [Flags]
            public enum UpdateReason : uint
            {
                None = 0,

                TunerGain = 0x00008000,
                Agc = 0x01000000,

                TunerFrequency = 0x00020000,

                OverloadAck = 0x04000000
            }

            public enum UpdateExtension : uint
            {
                None = 0
            }

            /// <summary>
            /// Signature of the stream callbacks: sample pointers, count and a reset flag, called
            /// with the C calling convention.
            /// </summary>
            [UnmanagedFunctionPointer(
                CallingConvention.Cdecl)]
            public delegate void StreamCallback(
                IntPtr i,
                IntPtr q,
                IntPtr p,
                uint count,
                uint reset,
                IntPtr context);

            [UnmanagedFunctionPointer(
                CallingConvention.Cdecl)]
            public delegate void EventCallback(
                EventId id,
                TunerSelect tuner,
                IntPtr p,
                IntPtr context);

            /// <summary>
            /// Members take the values 0, 1, 2 and so on in declared order, and those positions
            /// must match the API's error codes.
            /// </summary>
            public enum Error
            {
                Success = 0,
                Fail,
                InvalidParam,
                OutOfRange,
                GainUpdate,
                RfUpdate,
                FsUpdate,
                HwError,
                Aliasing,
                AlreadyInit,
                NotInit,
                NotEnabled,
                HwVersion,
                OutOfMemory,
                ServiceNotResponding,
                StartPending,
                StopPending,
                InvalidMode
            }

            /// <summary>
            /// As with Error, the declared order gives the values that must match the API's event
            /// ids.
            /// </summary>
            public enum EventId
            {
                GainChange,
                PowerOverload,
                DeviceRemoved,
                DuoModeChange,
                DeviceFailure
            }

            public enum TunerSelect
            {
                Neither,
                A,
                B,
                Both
            }

            public enum Bandwidth
            {
                Undefined = 0,
                Bw200 = 200,
                Bw300 = 300,
                Bw600 = 600,
                Bw1536 = 1536,
                Bw5000 = 5000,
                Bw6000 = 6000,
                Bw7000 = 7000,
                Bw8000 = 8000
            }

            public enum IfType
            {
                Undefined = -1,
                Zero = 0,
                If450 = 450,
                If1620 = 1620,
                If2048 = 2048
            }

            public enum LoMode
            {
                Undefined = 0,
                Auto,
                Lo120,
                Lo144,
                Lo168
            }

            public enum AgcControl
            {
                Disabled = 0,
                Agc100 = 1,
                Agc50 = 2,
                Agc5 = 3,
                Control = 4
            }

            public enum RspDuoMode
            {
                Unknown = 0,
                Single = 1,
                Dual = 2,
                Master = 4,
                Slave = 8
            }

            public enum TransferMode
            {
                Isochronous = 0,
                Bulk = 1
            }

            /// <summary>
            /// SerNo is marshaled as an inline 64-byte array; Dev is the handle that later API
            /// calls take.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct Device
            {
                [MarshalAs(
                    UnmanagedType.ByValArray,
                    SizeConst = 64)]
                public byte[] SerNo;

                public byte HwVer;
                public TunerSelect Tuner;
                public RspDuoMode DuoMode;
                public byte Valid;
                public double DuoSampleRate;
                public IntPtr Dev;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DeviceParams
            {
                public IntPtr DevParams;
                public IntPtr RxA;
                public IntPtr RxB;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct CallbackFns
            {
                public IntPtr StreamA;
                public IntPtr StreamB;
                public IntPtr Event;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DevParams
            {
                public double Ppm;
                public FsFreq Fs;
                public SyncUpdate Sync;
                public ResetFlags Reset;
                public TransferMode Mode;
                public uint SamplesPerPacket;
                public Rsp1AParams Rsp1A;
                public Rsp2Params Rsp2;
                public RspDuoParams Duo;
                public RspDxParams Dx;
            }

            /// <summary>
            /// Read and written as a whole by Configure, ApplyGain and Tune.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct RxParams
            {
                public TunerParams Tuner;
                public ControlParams Control;
                public Rsp1ATunerParams Rsp1ATuner;
                public Rsp2TunerParams Rsp2;
                public DuoTunerParams Duo;
                public DxTunerParams Dx;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct TunerParams
            {
                public Bandwidth Bw;
                public IfType If;
                public LoMode Lo;
                public Gain Gain;
                public RfFreq Rf;
                public DcTuner Dc;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct ControlParams
            {
                public DcOffset Dc;
                public Decimation Decimation;
                public Agc Agc;
                public int Adsb;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct FsFreq
            {
                public double FsHz;
                public byte Sync;
                public byte Recal;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct SyncUpdate
            {
                public uint Sample;
                public uint Period;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct ResetFlags
            {
                public byte Gain;
                public byte Rf;
                public byte Fs;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Rsp1AParams
            {
                public byte RfNotch;
                public byte DabNotch;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Rsp2Params
            {
                public byte ExtRef;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct RspDuoParams
            {
                public int ExtRef;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct RspDxParams
            {
                public byte Hdr;
                public byte BiasT;
                public int Antenna;
                public byte RfNotch;
                public byte DabNotch;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Gain
            {
                public int GrDb;
                public byte LnaState;
                public byte Sync;
                public int MinGr;
                public GainValues Values;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct GainValues
            {
                public float Current;
                public float Max;
                public float Min;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct RfFreq
            {
                public double RfHz;
                public byte Sync;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DcTuner
            {
                public byte Cal;
                public byte Speed;
                public int Track;
                public int Refresh;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DcOffset
            {
                public byte DcEnable;
                public byte IqEnable;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Decimation
            {
                public byte Enable;
                public byte Factor;
                public byte Wide;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Agc
            {
                public AgcControl Enable;
                public int SetPoint;
                public ushort Attack;
                public ushort Decay;
                public ushort Delay;
                public ushort Threshold;
                public int Sync;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Rsp1ATunerParams
            {
                public byte BiasT;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct Rsp2TunerParams
            {
                public byte BiasT;
                public int AmPort;
                public int Antenna;
                public byte RfNotch;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DuoTunerParams
            {
                public byte BiasT;
                public int AmPort;
                public byte AmNotch;
                public byte RfNotch;
                public byte DabNotch;
                public DuoReset Reset;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DxTunerParams
            {
                public int HdrBw;
            }

            [StructLayout(LayoutKind.Sequential)]
            public struct DuoReset
            {
                public byte Gain;
                public byte Rf;
            }
        }

        private readonly record struct IqBlock(short[] I, short[] Q);

        /// <summary>
        /// One instance is shared by the scanner and its Device and is read live, so changes apply
        /// to later blocks and tunes.
        /// </summary>
        public sealed class ScannerOptions
        {
            /// <summary>
            /// Sets the device sample rate and all frequency maths; at the default 2 MHz an FFT bin
            /// is about 976.6 Hz wide.
            /// </summary>
            public double SampleRate { get; set; } = 2_000_000;
            public int ChannelDwellMilliseconds { get; set; } = 120;
            public int TunerSettleMilliseconds { get; set; } = 40;
            public int SquelchOpenDelayMilliseconds { get; set; } = 80;
            public int SquelchHangMilliseconds { get; set; } = 1500;
            public double GlobalSquelchDb { get; set; } = -32;
            public double SquelchAboveNoiseDb { get; set; } = 9;
            public double SquelchHysteresisDb { get; set; } = 3;
            public double SignalSmoothingFactor { get; set; } = 0.35;
            public bool EnableAgc { get; set; } = true;
            public int AgcSetPointDbfs { get; set; } = -50;
            public int ManualGainReductionDb { get; set; } = 40;
            public double FrequencyCorrectionPpm { get; set; } = 0;
            public byte LnaState { get; set; } = 0;
            public bool EnableBiasT { get; set; } = false;
            public bool EnableRfNotch { get; set; } = false;
            public bool EnableDabNotch { get; set; } = false;
            public bool EnableAutomaticPeakTuning { get; set; } = true;
            public int SpectrumIntervalMilliseconds { get; set; } = 40;
            public int PeakStabilityMilliseconds { get; set; } = 140;
            public double PeakStabilityToleranceHz { get; set; } = 4_000;
            public double MinimumPeakRetuneOffsetHz { get; set; } = 3_000;
            public double MinimumPeakLevelDbFs { get; set; } = -105;
            public double MinimumPeakAboveNoiseDb { get; set; } = 7;
            public uint PeakFrequencyRoundingHz { get; set; } = 500;
            public int IgnoredSpectrumEdgeHz { get; set; } = 10_000;
            public double FmDeviationHz { get; set; } = 5_000;
            public bool EnableOffsetTuning { get; set; } = true;
            public int ScanResumeDelayMilliseconds { get; set; } = 5000;
            public float AudioVolume { get; set; } = 1;
        }

        /// <summary>
        /// Clone is a shallow memberwise copy; every property is a value type or a string.
        /// </summary>
        public sealed class MemoryChannel
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; } = "New channel";
            public uint FrequencyHz { get; set; }
            public int ScanPauseSeconds { get; set; } = -1;
            public int ScanResumeSeconds { get; set; } = 5;
            public DemodulationMode Modulation { get; set; }
            public double? SquelchDb { get; set; }
            public int? HangMilliseconds { get; set; }
            public bool Skip { get; set; }
            public bool Enabled { get; set; } = true;
            public bool Priority { get; set; }
            public float AudioVolume { get; set; } = 1;
            public string Group { get; set; } = "";
            public string Description { get; set; } = "";

            /// <summary>
            /// Accepts frequencies from 10 kHz to 2 GHz, and a squelch that is null or within
            /// -120..0 dB.
            /// </summary>
            public void Validate()
            {
                if (FrequencyHz < 10_000 ||
                    FrequencyHz > 2_000_000_000)
                {
                    throw new InvalidOperationException(
                        "Invalid RSP1B frequency in '" +
                        Name + "'.");
                }

                if (SquelchDb is < -120 or > 0)
                {
                    throw new InvalidOperationException(
                        "Invalid squelch.");
                }
            }

            /// <summary>
            /// The scanner hands out clones, so callers who edit a channel do not change the scan
            /// list.
            /// </summary>
            public MemoryChannel Clone()
                => (MemoryChannel)MemberwiseClone();
        }

        public sealed class SdrPlayDeviceInfo
        {
            public int Index { get; init; }
            public string Model { get; init; } = "";
            public string Serial { get; init; } = "";
            public byte HardwareVersion { get; init; }
            public bool IsRsp1B { get; init; }
            public bool IsAvailable { get; init; }
            public float ApiVersion { get; init; }
        }

        public sealed class StatusEventArgs : EventArgs
        {
            public ScannerState State { get; }
            public string Message { get; }

            public StatusEventArgs(
                ScannerState state,
                string message)
            {
                State = state;
                Message = message;
            }
        }

        /// <summary>
        /// The scanner always passes a clone, so handlers may keep it.
        /// </summary>
        public sealed class ChannelEventArgs : EventArgs
        {
            public MemoryChannel Channel { get; }

            public ChannelEventArgs(
                MemoryChannel channel)
            {
                Channel = channel;
            }
        }

        public sealed class SignalLevelEventArgs
            : EventArgs
        {
            public MemoryChannel Channel { get; }
            public double LevelDb { get; }
            public double NoiseFloorDb { get; }
            public bool SquelchOpen { get; }

            public SignalLevelEventArgs(
                MemoryChannel channel,
                double levelDb,
                double noiseFloorDb,
                bool squelchOpen)
            {
                Channel = channel;
                LevelDb = levelDb;
                NoiseFloorDb = noiseFloorDb;
                SquelchOpen = squelchOpen;
            }
        }

        public sealed class AudioSamplesEventArgs
            : EventArgs
        {
            public float[] Samples { get; }
            public float Rms { get; }
            public float Peak { get; }

            public AudioSamplesEventArgs(
                float[] samples,
                float rms,
                float peak)
            {
                Samples = samples;
                Rms = rms;
                Peak = peak;
            }
        }

        /// <summary>
        /// LevelsDb runs from the lowest frequency up; bin i lies at CenterFrequencyHz +
        /// StartOffsetHz + i*BinWidthHz, where the centre is the tuner frequency.
        /// </summary>
        public sealed class SpectrumEventArgs : EventArgs
        {
            public double[] LevelsDb { get; }
            public double StartOffsetHz { get; }
            public double BinWidthHz { get; }
            public double PeakOffsetHz { get; }
            public double PeakLevelDb { get; }
            public uint CenterFrequencyHz { get; }

            public SpectrumEventArgs(
                double[] levelsDb,
                double startOffsetHz,
                double binWidthHz,
                double peakOffsetHz,
                double peakLevelDb,
                uint centerFrequencyHz)
            {
                LevelsDb =
                    levelsDb ?? Array.Empty<double>();

                StartOffsetHz = startOffsetHz;
                BinWidthHz = binWidthHz;
                PeakOffsetHz = peakOffsetHz;
                PeakLevelDb = peakLevelDb;
                CenterFrequencyHz = centerFrequencyHz;
            }
        }

        /// <summary>
        /// A null exception throws ArgumentNullException, so Message can always be read.
        /// </summary>
        public sealed class ExceptionEventArgs
            : EventArgs
        {
            public Exception Exception { get; }
            public string Message => Exception.Message;
            public ExceptionEventArgs(
                Exception exception)
            {
                Exception = exception ??
                    throw new ArgumentNullException(
                        nameof(exception));
            }
        }

        public sealed class SdrPlayException
            : Exception
        {
            public SdrPlayException(string message)
                : base(message)
            {
            }

            public SdrPlayException(
                string message,
                Exception inner)
                : base(message, inner)
            {
            }
        }

        public enum ScannerState
        {
            Stopped,
            Starting,
            Scanning,
            Receiving,
            Hold,
            Stopping,
            Faulted
        }

        /// <summary>
        /// Demodulate routes each mode: Raw produces no audio, D-STAR and YSF are decoded
        /// digitally, USB to DSB go through the sideband demodulator, and NFM and AM through the
        /// FM/AM demodulator.
        /// </summary>
        public enum DemodulationMode
        {
            Nfm,
            Am,
            Raw,
            DStar,
            Ysf,
            Usb,
            Lsb,
            Cw,
            Cwr,
            Dsb
        }
    }
}
