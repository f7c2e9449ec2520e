using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace LandaLia;

/// <summary>
/// Native RTL-SDR memory scanner based on librtlsdr/rtlsdr.dll.
///
/// The class talks to the driver directly through P/Invoke. It opens an RTL-SDR
/// device, tunes it to a memory frequency, captures IQ samples, demodulates NFM/AM,
/// computes channel power, applies per-channel squelch, and automatically moves to the
/// next enabled memory.
///
/// Put a 64-bit rtlsdr.dll and its dependencies next to the executable.
/// </summary>
public sealed class RtlSdrMemoryScanner : IDisposable
{
    /// <summary>
    /// Chooses the path in DemodulateAndPlay: Nfm and Am are demodulated in this class, Usb, Lsb,
    /// Cw, Cwr and Dsb are passed to _sideband by their ToString name, DStar and Ysf go to the
    /// digital decoder, and Raw falls to the default case and produces no audio. The names are also
    /// passed as strings to PeakMemory, so renaming a member changes what those components receive.
    /// </summary>
    public enum DemodulationMode
    {
        Nfm,
        Am,
        DStar,
        Ysf,
        Raw,
        Usb,
        Lsb,
        Cw,
        Cwr,
        Dsb
    }

    /// <summary>
    /// Held in _state under _stateLock. StartAsync, StopAsync and the loop's fault handler set
    /// Starting, Stopping, Stopped and Faulted; Scanning, Receiving and Hold follow squelch and
    /// hold changes. IsDeviceOpen treats Stopped and Faulted as closed.
    /// </summary>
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
    /// The device-level settings (SampleRate, FrequencyCorrectionPpm, EnableOffsetTuning,
    /// EnableRtlAgc, TunerGainTenthsDb) reach the hardware only in ConfigureDevice at start, or for
    /// AGC and gain through ApplyTunerSettingsLive. ReadBufferLength sizes the read buffer once per
    /// ScanLoop run; the squelch, dwell and peak settings are read again on every pass of the loop.
    /// </summary>
    public sealed class ScannerOptions
    {
        /// <summary>
        /// IQ sample rate in Hz; ConfigureDevice rejects values outside 225001..3200000. The
        /// default 240000 gives the NFM/AM decimation 240000 / 48000 = 5 IQ samples per audio
        /// sample.
        /// </summary>
        public uint SampleRate { get; set; } = DefaultSampleRate;
        /// <summary>
        /// Requested bytes per read, two bytes per IQ sample. ScanLoop rounds it up to a multiple
        /// of 512 with a 4096 minimum, so 16384 stays 16384, which is 8192 IQ samples or about 34
        /// ms at 240 kHz.
        /// </summary>
        public int ReadBufferLength { get; set; } = DefaultReadBufferLength;
        /// <summary>
        /// Minimum time on a memory before an analog channel may advance, and the dwell passed to
        /// the digital gate. ScanNextChannel also uses three times this, at least 500 ms, as its
        /// resume delay.
        /// </summary>
        public int ChannelDwellMilliseconds { get; set; } = 120;
        /// <summary>
        /// TuneChannel and TryTuneToSpectrumPeak sleep this long after retuning; TuneChannel resets
        /// the device buffer after the sleep, so samples taken while settling are dropped.
        /// </summary>
        public int TunerSettleMilliseconds { get; set; } = 40;
        /// <summary>
        /// How long level and SNR must both stay above the open thresholds before EvaluateSquelch
        /// opens; clamped to 0..60000.
        /// </summary>
        public int SquelchOpenDelayMilliseconds { get; set; } = 80;
        /// <summary>
        /// Global hang time after level or SNR falls below the close thresholds; a channel's
        /// HangMilliseconds overrides it.
        /// </summary>
        public int SquelchHangMilliseconds { get; set; } = 1500;
        /// <summary>
        /// Absolute open threshold in dBFS for memories without SquelchDb; SetGlobalSquelch limits
        /// it to -120..0.
        /// </summary>
        public double GlobalSquelchDb { get; set; } = -32.0;
        /// <summary>
        /// Subtracted from both the level threshold and the above-noise margin while the squelch is
        /// open. With -32 dBFS, an 8 dB margin and 3 dB here, the squelch opens at -32 dBFS with 8
        /// dB SNR and holds down to -35 dBFS with 5 dB SNR.
        /// </summary>
        public double SquelchHysteresisDb { get; set; } = 3.0;
        /// <summary>
        /// Weight of the newest raw power reading in SmoothSignalLevel, clamped to 0.01..1; a value
        /// of 1 disables smoothing.
        /// </summary>
        public double SignalSmoothingFactor { get; set; } = 0.35;
        /// <summary>
        /// Sleep between attempts while no memory is usable.
        /// </summary>
        public int EmptyListWaitMilliseconds { get; set; } = 500;
        /// <summary>
        /// Required margin of the smoothed level over the tracked noise floor; negative values act
        /// as 0.
        /// </summary>
        public double SquelchAboveNoiseDb { get; set; } = 8.0;
        public int ScanResumeDelayMilliseconds { get; set; } = 5000;

        /// <summary>
        /// Automatically tunes to the strongest bin in the RTL-SDR spectrum after
        /// a memory is detected.
        /// </summary>
        public bool EnableAutomaticPeakTuning { get; set; } = true;

        /// <summary>
        /// Minimum time the same peak must be stable before the scanner retunes
        /// to it. This prevents jumping between noise bins.
        /// </summary>
        public int PeakStabilityMilliseconds { get; set; } = 250;

        /// <summary>
        /// Two measurements are considered the same candidate if their peak
        /// frequency differs by no more than this value.
        /// </summary>
        public int PeakStabilityToleranceHz { get; set; } = 4000;

        /// <summary>
        /// Ignore peaks too close to the configured memory. This avoids pointless
        /// tiny retuning and reduces image-bin ping-pong.
        /// </summary>
        public int MinimumPeakRetuneOffsetHz { get; set; } = 500;

        /// <summary>
        /// Do not auto-tune to weak noise, regardless of the opened squelch.
        /// </summary>
        public double MinimumPeakLevelDbFs { get; set; } = -75.0;

        /// <summary>
        /// Rounds the displayed/tuned peak frequency to a stable grid.
        /// 500 Hz gives useful line-up accuracy without constant micro-retuning.
        /// Set to 1 to use the raw FFT bin grid.
        /// </summary>
        public int PeakFrequencyRoundingHz { get; set; } = 500;

        /// <summary>
        /// Sent to the driver only when non-zero; a failure is traced and the start continues.
        /// </summary>
        public int FrequencyCorrectionPpm { get; set; }
        /// <summary>
        /// Null leaves the tuner in automatic gain; a value selects manual gain and the nearest
        /// step the tuner lists, so on a list containing 297 and 328 a request of 300 sets 297.
        /// </summary>
        public int? TunerGainTenthsDb { get; set; }
        /// <summary>
        /// Sets the RTL chip's AGC through rtlsdr_set_agc_mode, separately from the tuner gain mode
        /// chosen by TunerGainTenthsDb.
        /// </summary>
        public bool EnableRtlAgc { get; set; }
        /// <summary>
        /// ConfigureDevice traces and continues when the driver refuses to enable it.
        /// </summary>
        public bool EnableOffsetTuning { get; set; }
    }

    /// <summary>
    /// One memory entry. The scanner stores clones, hands out clones and matches entries by Id, so
    /// editing an object after passing it in, or one received from the scanner, leaves the stored
    /// list unchanged.
    /// </summary>
    public sealed class MemoryChannel
    {
        /// <summary>
        /// Identity used by RemoveChannel, temporary skips, PeakMemory targets and the loop's
        /// per-read refresh of the pause settings; Clone keeps it, so clones refer to the same
        /// memory.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "New channel";
        public uint FrequencyHz { get; set; }
        public DemodulationMode Modulation { get; set; }
        /// <summary>
        /// Per-memory open threshold in dBFS; null falls back to Options.GlobalSquelchDb. Validate
        /// allows -120..0.
        /// </summary>
        public double? SquelchDb { get; set; }
        /// <summary>
        /// Null uses Options.SquelchHangMilliseconds; Validate allows 0..60000.
        /// </summary>
        public int? HangMilliseconds { get; set; }
        /// <summary>
        /// Passed with ScanResumeSeconds to BankScanTimer.ShouldAdvance on every read. The loop
        /// copies both from the stored memory on each read, so values changed through SetChannels
        /// reach the memory currently being received.
        /// </summary>
        public int ScanPauseSeconds { get; set; } = -1;
        public int ScanResumeSeconds { get; set; } = 5;
        /// <summary>
        /// A set Skip and a cleared Enabled both exclude the memory from every index search, from
        /// PeakMemory candidates and from GetChannelForCurrentIteration.
        /// </summary>
        public bool Skip { get; set; }
        public bool Priority { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Linear gain applied before limiting in the demodulators and to decoded digital audio;
        /// Validate allows 0..5.
        /// </summary>
        public float AudioVolume { get; set; } = 1.0f;
        public string Group { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Checks the ranges the scanner relies on and throws InvalidOperationException naming the
        /// memory; Name, Group, Description, Modulation and the scan pause fields are not checked.
        /// </summary>
        public void Validate()
        {
            if (FrequencyHz == 0)
            {
                throw new InvalidOperationException($"Kanał '{Name}' ma częstotliwość 0 Hz.");
            }

            if (SquelchDb is < -120.0 or > 0.0)
            {
                throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłowy squelch.");
            }

            if (HangMilliseconds is < 0 or > 60000)
            {
                throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłowy hang time.");
            }

            if (AudioVolume is < 0.0f or > 5.0f)
            {
                throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłową głośność.");
            }
        }

        /// <summary>
        /// Shallow copy; every property is a value type, a nullable value or an immutable string,
        /// so the copy shares nothing mutable.
        /// </summary>
        public MemoryChannel Clone()
        {
            return (MemoryChannel)MemberwiseClone();
        }

        public override string ToString()
        {
            // 145500000 Hz prints as 145.50000 MHz, using the current culture's decimal separator.
            return $"{Name} - {FrequencyHz / 1000000.0:F5} MHz";
        }
    }

    /// <summary>
    /// Snapshot of one attached device from GetConnectedDevices; Index is the value StartAsync
    /// takes.
    /// </summary>
    public sealed class RtlSdrDeviceInfo
    {
        public uint Index { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string Product { get; init; } = string.Empty;
        public string Serial { get; init; } = string.Empty;

        public override string ToString()
        {
            var serial = string.IsNullOrWhiteSpace(Serial) ? string.Empty : $" [{Serial}]";
            return $"{Index}: {Name}{serial}";
        }
    }

    /// <summary>
    /// LevelsDb holds dBFS values in -120..0, ordered from the lowest frequency, with bin i at
    /// StartOffsetHz + i * BinWidthHz from CenterFrequencyHz; at 240 kHz that is -120000 Hz plus
    /// 117.1875 Hz per bin. PeakOffsetHz is the unrounded offset of the strongest bin outside the
    /// DC region.
    /// </summary>
    public sealed class SpectrumEventArgs : EventArgs
    {
        public SpectrumEventArgs(
            double[] levelsDb,
            double startOffsetHz,
            double binWidthHz,
            double peakOffsetHz,
            double peakLevelDb,
            uint centerFrequencyHz)
        {
            LevelsDb = levelsDb;
            StartOffsetHz = startOffsetHz;
            BinWidthHz = binWidthHz;
            PeakOffsetHz = peakOffsetHz;
            PeakLevelDb = peakLevelDb;
            CenterFrequencyHz = centerFrequencyHz;
        }

        public double[] LevelsDb { get; }
        public double StartOffsetHz { get; }
        public double BinWidthHz { get; }
        public double PeakOffsetHz { get; }
        public double PeakLevelDb { get; }
        public uint CenterFrequencyHz { get; }
    }

    /// <summary>
    /// Mono 48 kHz samples of one block after denoising, with that block's RMS and absolute peak.
    /// </summary>
    public sealed class AudioSamplesEventArgs : EventArgs
    {
        public AudioSamplesEventArgs(float[] samples, float rms, float peak)
        {
            Samples = samples;
            Rms = rms;
            Peak = peak;
        }

        public float[] Samples { get; }
        public float Rms { get; }
        public float Peak { get; }
    }

    public sealed class ScannerStatusEventArgs : EventArgs
    {
        public ScannerStatusEventArgs(ScannerState state, string message)
        {
            State = state;
            Message = message;
        }

        public ScannerState State { get; }
        public string Message { get; }
    }

    public sealed class MemoryChannelEventArgs : EventArgs
    {
        public MemoryChannelEventArgs(MemoryChannel channel)
        {
            Channel = channel;
        }

        public MemoryChannel Channel { get; }
    }

    /// <summary>
    /// LevelDb is the smoothed level and NoiseFloorDb the tracked floor. SquelchOpen is the stored
    /// flag read before OpenSquelch or CloseSquelch run for the current read, so on the read where
    /// the squelch changes it still shows the previous state.
    /// </summary>
    public sealed class SignalLevelEventArgs : EventArgs
    {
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

        public MemoryChannel Channel { get; }
        public double LevelDb { get; }
        public double NoiseFloorDb { get; }
        public bool SquelchOpen { get; }
    }

    public sealed class ScannerErrorEventArgs : EventArgs
    {
        public ScannerErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }
        public Exception Exception { get; }
    }

    /// <summary>
    /// Thrown for driver failures; RtlSdrDevice adds the librtlsdr return code to its messages.
    /// </summary>
    public sealed class RtlSdrException : Exception
    {
        public RtlSdrException(string message) : base(message) { }
        public RtlSdrException(string message, Exception innerException) : base(message, innerException) { }
    }

    private const uint DefaultSampleRate = 240000;
    private const int DefaultReadBufferLength = 16384;
    /// <summary>
    /// PerformFft needs a power of two; RaiseSpectrum skips reads shorter than twice this many
    /// bytes.
    /// </summary>
    private const int SpectrumFftSize = 2048;
    /// <summary>
    /// Playback format rate, the target of NFM/AM decimation and of digital resampling.
    /// </summary>
    private const int AudioSampleRate = 48000;

    private readonly RadioSidebandDemodulator _sideband = new RadioSidebandDemodulator();
    private readonly RadioAudioDenoiser _audioDenoiser = new RadioAudioDenoiser();
    private readonly object _stateLock = new object();
    private readonly object _channelLock = new object();
    private readonly List<MemoryChannel> _channels = new List<MemoryChannel>();
    /// <summary>
    /// Memory Id to UTC expiry, guarded by _channelLock. Expired entries are removed lazily when
    /// IsTemporarilySkippedLocked looks them up.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _temporaryChannelSkipsUtc = new Dictionary<Guid, DateTime>();
    private readonly SdrPlayDsdNeoDecoder _digitalDecoder = new SdrPlayDsdNeoDecoder();
    private readonly SdrPlayDigitalScanGate _digitalGate = new SdrPlayDigitalScanGate();
    /// <summary>
    /// Carries decoded digital audio from the decoder's callback to the scan loop; the callback
    /// trims it to 100 blocks by dropping the oldest.
    /// </summary>
    private readonly ConcurrentQueue<SdrPlayDsdNeoDecodedAudioEventArgs> _digitalAudio = new ConcurrentQueue<SdrPlayDsdNeoDecodedAudioEventArgs>();

    /// <summary>
    /// Id chosen by PeakMemory.Select in RaiseSpectrum and consumed once by the scan loop later in
    /// the same pass.
    /// </summary>
    private Guid? _peakMemoryTarget;
    private CancellationTokenSource _scanCts;
    private Task _scanTask;
    private RtlSdrDevice _device;
    private WaveOutEvent _waveOut;
    private BufferedWaveProvider _audioBuffer;
    /// <summary>
    /// Checked by DigitalDecoder_DecodedAudioAvailable; set on each digital read and cleared by
    /// ResetDigitalSignal, so blocks arriving after a retune or stop are dropped.
    /// </summary>
    private volatile bool _acceptDigitalAudio;
    private ScannerState _state;
    /// <summary>
    /// Set by Hold and cleared by Resume, Next, Previous, ScanNextChannel and temporary skips;
    /// while set, the loop does not advance on its own and the paused steps are allowed.
    /// </summary>
    private bool _manualHold;
    private bool _squelchOpen;
    private bool _disposed;
    /// <summary>
    /// Filter, phase and decimation state carried across reads so NFM/AM audio runs continuously
    /// from one buffer to the next; ResetDemodulatorState zeroes it on every retune.
    /// </summary>
    private float _previousI;
    private float _previousQ;
    private float _filteredI;
    private float _filteredQ;
    private float _audioDc;
    private float _deEmphasis;
    private int _audioDecimationCounter;
    private double _audioAccumulator;
    private bool _manualNextRequested;
    private bool _manualNextHoldOneChannel;
    /// <summary>
    /// +1, -1 or 0, taken and cleared together with _manualNextRequested by the loop. A request
    /// with 0 (ScanNextChannel, temporary skip) leaves the memory through the normal advance path
    /// instead of a step.
    /// </summary>
    private int _manualMemoryStep;
    private uint _latestSpectrumPeakFrequencyHz;
    /// <summary>
    /// Peak frequency being timed for stability by TryTuneToSpectrumPeak; 0 means no candidate.
    /// </summary>
    private uint _peakCandidateFrequencyHz;
    /// <summary>
    /// Set once the receiver moved to a spectrum peak during this visit; blocks further peak
    /// retunes until the next TuneChannel or manual step.
    /// </summary>
    private bool _autoPeakTuned;
    private uint _autoPeakFrequencyHz;
    /// <summary>
    /// -1 means no memory is selected, and GetChannelForCurrentIteration then searches from the
    /// start of the list.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// -120 marks an empty history: SmoothSignalLevel takes the next raw reading directly while the
    /// value is at or below -119.9.
    /// </summary>
    private double _smoothedLevelDb = -120.0;
    /// <summary>
    /// Same -120 convention as the level; it is not reset on retune, so the floor carries across
    /// memories.
    /// </summary>
    private double _noiseFloorDb = -120.0;
    /// <summary>
    /// Last read on which the open squelch saw level and SNR above the close thresholds; hang time
    /// counts from here.
    /// </summary>
    private DateTime _lastSignalUtc = DateTime.MinValue;
    /// <summary>
    /// Automatic advancing waits until this time; ScanNextChannel is the member that moves it into
    /// the future.
    /// </summary>
    private DateTime _resumeScanUtc = DateTime.MinValue;
    /// <summary>
    /// Start of the current above-threshold run before opening, MinValue when none; while set, the
    /// noise floor is frozen.
    /// </summary>
    private DateTime _signalCandidateSinceUtc = DateTime.MinValue;
    /// <summary>
    /// Throttles RaiseSpectrum to one call per 100 ms; MinValue forces one on the first read after
    /// a retune.
    /// </summary>
    private DateTime _lastSpectrumUtc = DateTime.MinValue;
    private double _latestSpectrumPeakLevelDb = -120.0;
    private DateTime _latestSpectrumPeakUtc = DateTime.MinValue;
    private DateTime _peakCandidateSinceUtc = DateTime.MinValue;
    /// <summary>
    /// Index to advance from after an auto-peak visit so scanning continues after the memory
    /// nearest the original frequency; -1 otherwise.
    /// </summary>
    private int _resumeFromNearestChannelIndex = -1;
    // The channel whose SignalDetected still waits for its SignalLost. The manual steps clear
    // `_squelchOpen` from the caller's thread, so leaving a channel checks this instead.
    private MemoryChannel _signalChannel;

    /// <summary>
    /// The handlers are detached again in Dispose before the decoder is disposed.
    /// </summary>
    public RtlSdrMemoryScanner()
    {
        _digitalDecoder.DecodedAudioAvailable += DigitalDecoder_DecodedAudioAvailable;
        _digitalDecoder.DiagnosticMessage += DigitalDecoder_DiagnosticMessage;
    }

    public event EventHandler<ScannerStatusEventArgs> StatusChanged;
    public event EventHandler<SignalLevelEventArgs> SignalLevelChanged;
    public event EventHandler<MemoryChannelEventArgs> ChannelChanged;
    public event EventHandler<MemoryChannelEventArgs> SignalDetected;
    public event EventHandler<MemoryChannelEventArgs> SignalLost;
    public event EventHandler<ScannerErrorEventArgs> ErrorOccurred;
    public event EventHandler<AudioSamplesEventArgs> AudioSamplesAvailable;
    public event EventHandler<SpectrumEventArgs> SpectrumAvailable;

    public RadioNoiseReduction NoiseReduction
    {
        get => _audioDenoiser.Control;
        set => _audioDenoiser.Control = value;
    }

    /// <summary>
    /// Receives each DStar/Ysf IQ read, its length and the configured sample rate on the scan
    /// thread, before the decoder sees it.
    /// </summary>
    internal Action<byte[], int, uint> DigitalIqCapture { get; set; }

    /// <summary>
    /// While Enabled, RaiseSpectrum asks it for a target memory, the loop jumps to that memory and
    /// TryTuneToSpectrumPeak does nothing; TuneChannel writes its ReceiveFrequencyHz on every
    /// retune.
    /// </summary>
    public RadioPeakMemory PeakMemory { get; set; } = new RadioPeakMemory();

    public ScannerOptions Options { get; } = new ScannerOptions();

    /// <summary>
    /// Builds a list of clones under _channelLock; edits to the result do not reach the scanner.
    /// </summary>
    public IReadOnlyList<MemoryChannel> Channels
    {
        get
        {
            lock (_channelLock)
            {
                return _channels.Select(x => x.Clone()).ToList();
            }
        }
    }

    public ScannerState State
    {
        get
        {
            lock (_stateLock)
            {
                return _state;
            }
        }
    }

    public int CurrentChannelIndex
    {
        get
        {
            lock (_stateLock)
            {
                return _currentIndex;
            }
        }
    }

    /// <summary>
    /// Takes _channelLock before _stateLock so index and list are read together; null when nothing
    /// is selected or the index is out of range. During an auto-peak visit it still returns the
    /// stored memory, not the AUTO PEAK copy.
    /// </summary>
    public MemoryChannel CurrentChannel
    {
        get
        {
            lock (_channelLock)
            {
                int index;

                lock (_stateLock)
                {
                    index = _currentIndex;
                }

                return index >= 0 && index < _channels.Count ? _channels[index].Clone() : null;
            }
        }
    }

    public bool IsSquelchOpen
    {
        get
        {
            lock (_stateLock)
            {
                return _squelchOpen;
            }
        }
    }

    public bool IsScanPaused
    {
        get
        {
            lock (_stateLock)
            {
                return _manualHold;
            }
        }
    }

    public bool IsAutomaticallyTunedToPeak
    {
        get
        {
            lock (_stateLock)
            {
                return _autoPeakTuned;
            }
        }
    }

    public uint AutomaticPeakFrequencyHz
    {
        get
        {
            lock (_stateLock)
            {
                return _autoPeakFrequencyHz;
            }
        }
    }

    public double CurrentSignalDb
    {
        get
        {
            lock (_stateLock)
            {
                return _smoothedLevelDb;
            }
        }
    }

    /// <summary>
    /// Queries the driver on each call and returns 0 when no device is open or the call throws, for
    /// example after the device was disposed.
    /// </summary>
    public uint ActualCenterFrequencyHz
    {
        get
        {
            try
            {
                return _device?.GetCenterFrequency() ?? 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    public uint ActualSampleRate
    {
        get
        {
            try
            {
                return _device?.GetSampleRate() ?? 0;
            }
            catch
            {
                return 0;
            }
        }
    }

    public bool IsDeviceOpen =>
        _device != null && State != ScannerState.Stopped && State != ScannerState.Faulted;

    /// <summary>
    /// Acts only while held and returns false otherwise. It queues a +1 step that the scan loop
    /// performs by leaving the memory, selecting the next usable one and staying in Hold. The
    /// squelch flag is dropped here directly; SignalLost for a signal that was open is raised when
    /// TuneChannel finds _signalChannel set.
    /// </summary>
    public bool NextMemoryWhilePaused()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            if (!_manualHold)
            {
                return false;
            }

            _manualMemoryStep = 1;
            _manualNextRequested = true;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _autoPeakTuned = false;
            _autoPeakFrequencyHz = 0;
            _resumeFromNearestChannelIndex = -1;
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
        }

        ClearAudioBuffer();
        RaiseStatus("Manual memory + while scanner paused.");
        return true;
    }

    /// <summary>
    /// Mirror of NextMemoryWhilePaused with a -1 step, wrapping from the first memory to the last.
    /// </summary>
    public bool PreviousMemoryWhilePaused()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            if (!_manualHold)
            {
                return false;
            }

            _manualMemoryStep = -1;
            _manualNextRequested = true;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _autoPeakTuned = false;
            _autoPeakFrequencyHz = 0;
            _resumeFromNearestChannelIndex = -1;
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
        }

        ClearAudioBuffer();
        RaiseStatus("Manual memory - while scanner paused.");
        return true;
    }

    private void DigitalDecoder_DiagnosticMessage(object sender, string message)
    {
        Trace.WriteLine("[RTL DIGITAL] " + message);
        RaiseStatus(message);
    }

    /// <summary>
    /// Drops empty blocks and any block arriving while no digital memory is active. The trim loop
    /// keeps the queue near 100 blocks, discarding the oldest, before the new block is added.
    /// </summary>
    private void DigitalDecoder_DecodedAudioAvailable(object sender, SdrPlayDsdNeoDecodedAudioEventArgs e)
    {
        if (!_acceptDigitalAudio || e.Samples.Length == 0)
        {
            return;
        }

        while (_digitalAudio.Count >= 100)
        {
            _digitalAudio.TryDequeue(out _);
        }

        _digitalAudio.Enqueue(e);
    }

    /// <summary>
    /// Drains every queued block for this read; when any arrived, the time is reported to
    /// _digitalGate.ObserveVoice, whose IsOpen result is the digital squelch in the loop.
    /// </summary>
    private List<SdrPlayDsdNeoDecodedAudioEventArgs> CollectDigitalAudio()
    {
        var collected = new List<SdrPlayDsdNeoDecodedAudioEventArgs>();

        while (_digitalAudio.TryDequeue(out var item))
        {
            collected.Add(item);
        }

        if (collected.Count > 0)
        {
            _digitalGate.ObserveVoice(DateTime.UtcNow);
        }

        return collected;
    }

    /// <summary>
    /// Resamples to 48 kHz, scales by the memory's volume and hard-clips to -1..1 before the shared
    /// output path. When no resampling is needed ResampleDigitalAudio returns the decoder's own
    /// array, which is then scaled in place.
    /// </summary>
    private void WriteDecodedAudio(SdrPlayDsdNeoDecodedAudioEventArgs e, MemoryChannel channel)
    {
        var samples = ResampleDigitalAudio(e.Samples, e.SampleRate, AudioSampleRate);
        var volume = channel.AudioVolume;

        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = Math.Clamp(samples[i] * volume, -1f, 1f);
        }

        WriteFloatAudio(new List<float>(samples));
    }

    /// <summary>
    /// The flag is cleared first so the callback stops enqueueing before the decoder is reset and
    /// the queue drained; the gate is reset last.
    /// </summary>
    private void ResetDigitalSignal()
    {
        _acceptDigitalAudio = false;
        _digitalDecoder.ResetSignal();

        while (_digitalAudio.TryDequeue(out _))
        {
        }

        _digitalGate.Reset();
    }

    /// <summary>
    /// Linear interpolation between neighbouring inputs. Null or empty input gives an empty array,
    /// and equal or non-positive rates return the input unchanged. Example: 160 samples from 8000
    /// to 48000 Hz give 960 outputs with ratio 1/6, so output 3 sits halfway between inputs 0 and
    /// 1.
    /// </summary>
    private static float[] ResampleDigitalAudio(float[] input, int sourceRate, int destinationRate)
    {
        if (input == null || input.Length == 0)
        {
            return Array.Empty<float>();
        }

        if (sourceRate <= 0 || destinationRate <= 0 || sourceRate == destinationRate)
        {
            return input;
        }

        var outputLength = Math.Max(1, (int)Math.Round((double)(input.Length * destinationRate) / sourceRate));
        var output = new float[outputLength];
        var ratio = (double)sourceRate / destinationRate;

        for (var i = 0; i < outputLength; i++)
        {
            var position = i * ratio;
            var index = (int)position;

            // Positions at or past the last input repeat the final sample instead of reading
            // beyond the array.
            if (index >= input.Length - 1)
            {
                output[i] = input[input.Length - 1];
            }
            else
            {
                var nextIndex = index + 1;
                var fraction = position - index;
                output[i] = (float)(input[index] + (input[nextIndex] - input[index]) * fraction);
            }
        }

        return output;
    }

    /// <summary>
    /// Clears hold and the squelch flag and asks the loop to leave with no step, so the
    /// end-of-memory logic selects the next usable memory. _resumeScanUtc then blocks automatic
    /// advancing there for three dwell times, at least 500 ms: with a 120 ms dwell that is 500 ms,
    /// with 200 ms it is 600 ms.
    /// </summary>
    public void ScanNextChannel()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            _manualHold = false;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _manualNextRequested = true;
            _resumeScanUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(500, Options.ChannelDwellMilliseconds * 3));
            _autoPeakTuned = false;
            _autoPeakFrequencyHz = 0;
            _resumeFromNearestChannelIndex = -1;
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
            _state = ScannerState.Scanning;
        }

        ClearAudioBuffer();
        RaiseStatus("Manual next channel.");
    }

    /// <summary>
    /// Non-UTC inputs are converted (Unspecified counts as local); a time not in the future, or no
    /// current memory, returns null without changes. The index is read under _stateLock and checked
    /// again against the list under _channelLock. After recording the skip, a leave request makes
    /// the loop move on, and every index search passes over the memory until expiry. Returns a
    /// clone of the skipped memory.
    /// </summary>
    public MemoryChannel TemporarilySkipCurrentChannelUntil(DateTime skipUntilUtc)
    {
        ThrowIfDisposed();

        if (skipUntilUtc.Kind != DateTimeKind.Utc)
        {
            skipUntilUtc = skipUntilUtc.ToUniversalTime();
        }

        if (skipUntilUtc <= DateTime.UtcNow)
        {
            return null;
        }

        int index;

        lock (_stateLock)
        {
            index = _currentIndex;
        }

        MemoryChannel skipped;

        lock (_channelLock)
        {
            if (index < 0 || index >= _channels.Count)
            {
                return null;
            }

            skipped = _channels[index].Clone();
            _temporaryChannelSkipsUtc[skipped.Id] = skipUntilUtc;
        }

        lock (_stateLock)
        {
            _manualHold = false;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _resumeScanUtc = DateTime.MinValue;
            _manualNextRequested = true;
            _autoPeakTuned = false;
            _autoPeakFrequencyHz = 0;
            _resumeFromNearestChannelIndex = -1;
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
            _state = ScannerState.Scanning;
        }

        ClearAudioBuffer();
        RaiseStatus($"Channel temporarily skipped until {skipUntilUtc.ToLocalTime():HH:mm:ss}: {skipped.Name}");
        return skipped;
    }

    /// <summary>
    /// Replaces all temporary skips; empty Ids and expiries already past are dropped, and non-UTC
    /// times are converted.
    /// </summary>
    public void SetTemporaryChannelSkips(IDictionary<Guid, DateTime> skipsUtc)
    {
        ThrowIfDisposed();

        lock (_channelLock)
        {
            _temporaryChannelSkipsUtc.Clear();
            var nowUtc = DateTime.UtcNow;

            foreach (var pair in skipsUtc)
            {
                if (pair.Key == Guid.Empty)
                {
                    continue;
                }

                var untilUtc = pair.Value.Kind == DateTimeKind.Utc ? pair.Value : pair.Value.ToUniversalTime();

                if (untilUtc > nowUtc)
                {
                    _temporaryChannelSkipsUtc[pair.Key] = untilUtc;
                }
            }
        }
    }

    /// <summary>
    /// Caller must hold _channelLock. An expired entry is removed during the lookup, so a skip ends
    /// on the first check at or after its time.
    /// </summary>
    private bool IsTemporarilySkippedLocked(MemoryChannel channel)
    {
        if (!_temporaryChannelSkipsUtc.TryGetValue(channel.Id, out var untilUtc))
        {
            return false;
        }

        if (DateTime.UtcNow >= untilUtc)
        {
            _temporaryChannelSkipsUtc.Remove(channel.Id);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Static and needs no open device. Each device's USB strings come from 256-byte buffers filled
    /// by the driver; if that call fails the device is still listed with empty strings. Loader
    /// errors from the native library become RtlSdrException with guidance.
    /// </summary>
    public static IReadOnlyList<RtlSdrDeviceInfo> GetConnectedDevices()
    {
        try
        {
            var count = NativeMethods.rtlsdr_get_device_count();
            var devices = new List<RtlSdrDeviceInfo>((int)count);

            for (uint index = 0; index < count; index++)
            {
                // PtrToStringAnsi returns null for a null pointer, which falls back to a numbered
                // name.
                var name = Marshal.PtrToStringAnsi(NativeMethods.rtlsdr_get_device_name(index)) ?? $"RTL-SDR #{index}";
                var manufacturer = new byte[256];
                var product = new byte[256];
                var serial = new byte[256];
                var rc = NativeMethods.rtlsdr_get_device_usb_strings(index, manufacturer, product, serial);

                devices.Add(new RtlSdrDeviceInfo
                {
                    Index = index,
                    Name = name,
                    Manufacturer = rc == 0 ? DecodeZeroTerminatedAscii(manufacturer) : string.Empty,
                    Product = rc == 0 ? DecodeZeroTerminatedAscii(product) : string.Empty,
                    Serial = rc == 0 ? DecodeZeroTerminatedAscii(serial) : string.Empty
                });
            }

            return devices;
        }
        catch (DllNotFoundException ex)
        {
            throw new RtlSdrException("Nie znaleziono rtlsdr.dll albo jednej z jej zależności. Umieść 64-bitowe pliki rtlsdr.dll i libusb-1.0.dll w katalogu programu.", ex);
        }
        catch (BadImageFormatException ex)
        {
            throw new RtlSdrException("Niezgodna architektura rtlsdr.dll. Dla programu x64 potrzebujesz 64-bitowej biblioteki.", ex);
        }
        catch (EntryPointNotFoundException ex)
        {
            throw new RtlSdrException("Załadowana rtlsdr.dll nie zawiera wymaganego API librtlsdr.", ex);
        }
    }

    /// <summary>
    /// All-or-nothing: every entry is cloned and validated before the stored list is touched, so a
    /// null entry or an invalid memory leaves the old list in place. _currentIndex is kept while it
    /// is still in range, even if another memory now sits there; past the end it becomes -1 and the
    /// loop searches from the first memory.
    /// </summary>
    public void SetChannels(IEnumerable<MemoryChannel> channels)
    {
        ThrowIfDisposed();

        if (channels == null)
        {
            throw new ArgumentNullException(nameof(channels));
        }

        var copy = channels
            .Select(x => x?.Clone() ?? throw new ArgumentException("Lista zawiera pusty kanał.", nameof(channels)))
            .ToList();

        foreach (var channel in copy)
        {
            channel.Validate();
        }

        lock (_channelLock)
        {
            _channels.Clear();
            _channels.AddRange(copy);
        }

        lock (_stateLock)
        {
            if (_currentIndex >= copy.Count)
            {
                _currentIndex = -1;
            }
        }
    }

    /// <summary>
    /// Validates the caller's object and appends a clone; existing indices do not change.
    /// </summary>
    public void AddChannel(MemoryChannel channel)
    {
        ThrowIfDisposed();

        if (channel == null)
        {
            throw new ArgumentNullException(nameof(channel));
        }

        channel.Validate();

        lock (_channelLock)
        {
            _channels.Add(channel.Clone());
        }
    }

    /// <summary>
    /// Removes the first memory with the Id. Later memories shift down by one while _currentIndex
    /// stays as it was.
    /// </summary>
    public bool RemoveChannel(Guid id)
    {
        ThrowIfDisposed();

        lock (_channelLock)
        {
            var index = _channels.FindIndex(x => x.Id == id);

            if (index < 0)
            {
                return false;
            }

            _channels.RemoveAt(index);
            return true;
        }
    }

    /// <summary>
    /// Needs at least one memory. A finished earlier loop is cleaned up first, and a running one
    /// makes the call return without error. Device, configuration and audio are opened on the
    /// calling thread before the loop starts; a failure there disposes what was opened, sets
    /// Faulted and rethrows. The loop gets a token linked to the caller's, so cancelling either one
    /// stops it.
    /// </summary>
    public async Task StartAsync(uint deviceIndex = 0, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        lock (_channelLock)
        {
            if (_channels.Count == 0)
            {
                throw new InvalidOperationException("Najpierw dodaj przynajmniej jedną pamięć.");
            }
        }

        // A scan loop that ended without StopAsync, on a fault, left its device and audio output
        // open.
        if (_scanTask?.IsCompleted == true)
        {
            CleanupAfterStop();
        }

        lock (_stateLock)
        {
            var running = _scanTask;

            if (running != null && !running.IsCompleted)
            {
                return;
            }

            // _scanCts is disposed and cleared only by CleanupAfterStop.
            _scanCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _state = ScannerState.Starting;
        }

        RaiseStatus("Opening RTL-SDR device...");

        try
        {
            _device = new RtlSdrDevice(deviceIndex);
            ConfigureDevice(_device);
            InitializeAudio();

            lock (_stateLock)
            {
                _manualHold = false;
                _squelchOpen = false;
                _currentIndex = -1;
                _state = ScannerState.Scanning;
                _autoPeakTuned = false;
                _autoPeakFrequencyHz = 0;
                _resumeFromNearestChannelIndex = -1;
                _latestSpectrumPeakFrequencyHz = 0;
                _latestSpectrumPeakLevelDb = -120.0;
                _latestSpectrumPeakUtc = DateTime.MinValue;
                _peakCandidateFrequencyHz = 0;
                _peakCandidateSinceUtc = DateTime.MinValue;
            }

            // Task.Run gets CancellationToken.None so the loop starts even if cancellation comes
            // early, then sees it through its own token; Task.Yield returns to the caller before
            // the started status is raised.
            _scanTask = Task.Run(() => ScanLoop(_scanCts.Token), CancellationToken.None);
            await Task.Yield();
            RaiseStatus("RTL-SDR scanner started.");
        }
        catch
        {
            CleanupAfterStop();

            lock (_stateLock)
            {
                _state = ScannerState.Faulted;
            }

            throw;
        }
    }

    /// <summary>
    /// Cancels the loop and waits for it. Cleanup and the Stopped state are in finally, so they
    /// also run when the task ended with another exception, which then reaches the caller after
    /// cleanup.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource cts;
        Task task;

        lock (_stateLock)
        {
            cts = _scanCts;
            task = _scanTask;

            // With no loop there is nothing to release; only the state is set.
            if (task == null)
            {
                _state = ScannerState.Stopped;
                return;
            }

            _state = ScannerState.Stopping;
        }

        cts?.Cancel();

        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            CleanupAfterStop();

            lock (_stateLock)
            {
                _state = ScannerState.Stopped;
            }

            RaiseStatus("RTL-SDR scanner stopped.");
        }
    }

    /// <summary>
    /// Clamps gain to 0..496 tenths (0 to 49.6 dB), stores AGC and gain in Options so a later start
    /// uses them, and applies both now if a device is open. An AGC failure is only traced; a gain
    /// failure is traced and rethrown. Gain mode is set to manual here, so a scanner started with
    /// TunerGainTenthsDb null leaves automatic gain after this call.
    /// </summary>
    public void ApplyTunerSettingsLive(bool enableRtlAgc, int gainTenthsDb)
    {
        ThrowIfDisposed();

        gainTenthsDb = Math.Clamp(gainTenthsDb, 0, 496);
        Options.EnableRtlAgc = enableRtlAgc;
        Options.TunerGainTenthsDb = gainTenthsDb;

        var device = _device;

        if (device == null)
        {
            return;
        }

        try
        {
            device.SetAgcMode(enableRtlAgc);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Live RTL AGC update failed: " + ex.Message);
        }

        try
        {
            device.SetTunerGainMode(true);
            device.SetNearestTunerGain(gainTenthsDb);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Live tuner gain update failed: " + ex.Message);
            throw;
        }

        RaiseStatus($"Live tuner settings applied: RTL AGC {(enableRtlAgc ? "ON" : "OFF")}, gain {gainTenthsDb / 10.0:F1} dB.");
    }

    /// <summary>
    /// Only sets the flag; Starting, Stopping, Stopped and Faulted keep their state. The loop sees
    /// the flag on its next read and stops advancing, while an open squelch keeps playing.
    /// </summary>
    public void Hold()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            _manualHold = true;

            if (_state is ScannerState.Scanning or ScannerState.Receiving)
            {
                _state = ScannerState.Hold;
            }
        }

        RaiseStatus("HOLD enabled.");
    }

    /// <summary>
    /// The state is taken from the squelch flag: Receiving while a signal is open, Scanning
    /// otherwise.
    /// </summary>
    public void Resume()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            _manualHold = false;
            _state = _squelchOpen ? ScannerState.Receiving : ScannerState.Scanning;
        }

        RaiseStatus("Scanning resumed.");
    }

    /// <summary>
    /// Unlike NextMemoryWhilePaused it also works while scanning and clears hold; the loop performs
    /// the +1 step and clears the peak fields itself.
    /// </summary>
    public void Next()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            _manualHold = false;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            // The scan loop leaves the channel and takes the step, as for the paused steps.
            _manualMemoryStep = 1;
            _manualNextRequested = true;
            _state = ScannerState.Scanning;
        }
    }

    /// <summary>
    /// Same as Next with a -1 step.
    /// </summary>
    public void Previous()
    {
        ThrowIfDisposed();

        lock (_stateLock)
        {
            _manualHold = false;
            _squelchOpen = false;
            _lastSignalUtc = DateTime.MinValue;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _manualMemoryStep = -1;
            _manualNextRequested = true;
            _state = ScannerState.Scanning;
        }
    }

    /// <summary>
    /// Validates and stores only; the loop reads the value on its next read.
    /// </summary>
    public void SetGlobalSquelch(double thresholdDb)
    {
        if (thresholdDb is < -120.0 or > 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(thresholdDb), "Squelch musi być w zakresie -120..0 dBFS.");
        }

        Options.GlobalSquelchDb = thresholdDb;
    }

    /// <summary>
    /// Serializes the clone snapshot from Channels as indented JSON, creating the folder when
    /// needed; File.Create truncates an existing file.
    /// </summary>
    public async Task SaveChannelsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        var channels = Channels;
        var directory = Path.GetDirectoryName(filePath);

        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, channels, new JsonSerializerOptions { WriteIndented = true }, cancellationToken);
    }

    /// <summary>
    /// A JSON null gives an empty list, which SetChannels accepts; a failed validation leaves the
    /// current list unchanged. Properties missing from the JSON keep the MemoryChannel defaults, so
    /// a missing Id gets a new Guid.
    /// </summary>
    public async Task LoadChannelsAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        await using var stream = File.OpenRead(filePath);
        var channels = await JsonSerializer.DeserializeAsync<List<MemoryChannel>>(stream, cancellationToken: cancellationToken)
                       ?? new List<MemoryChannel>();
        SetChannels(channels);
    }

    /// <summary>
    /// Order: sample rate first, whose failure ends the start; then correction, offset tuning and
    /// AGC, whose failures are only traced; then gain mode, which again ends the start on failure;
    /// and last a buffer reset so data sampled under older settings is dropped.
    /// </summary>
    private void ConfigureDevice(RtlSdrDevice device)
    {
        var sampleRate = Options.SampleRate;

        if (sampleRate < 225001 || sampleRate > 3200000)
        {
            throw new InvalidOperationException("SampleRate jest poza praktycznym zakresem RTL-SDR.");
        }

        device.SetSampleRate(sampleRate);

        if (Options.FrequencyCorrectionPpm != 0)
        {
            try
            {
                device.SetFrequencyCorrection(Options.FrequencyCorrectionPpm);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Frequency correction skipped: " + ex.Message);
            }
        }

        try
        {
            device.SetOffsetTuning(Options.EnableOffsetTuning);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Offset tuning not supported: " + ex.Message);
        }

        try
        {
            device.SetAgcMode(Options.EnableRtlAgc);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("RTL AGC not supported: " + ex.Message);
        }

        if (Options.TunerGainTenthsDb.HasValue)
        {
            device.SetTunerGainMode(true);
            device.SetNearestTunerGain(Options.TunerGainTenthsDb.Value);
        }
        else
        {
            device.SetTunerGainMode(false);
        }

        device.ResetBuffer();
    }

    /// <summary>
    /// Rebuilds playback: a 3-second mono float buffer at 48 kHz that discards data that does not
    /// fit and pads reads with silence (ReadFully), played by WaveOutEvent on the default device
    /// with 150 ms latency and four buffers. Playback errors go to ErrorOccurred; setup errors are
    /// reported and rethrown so StartAsync fails.
    /// </summary>
    private void InitializeAudio()
    {
        try
        {
            _waveOut?.Stop();
            _waveOut?.Dispose();
            _waveOut = null;
            _audioBuffer = null;

            _audioBuffer = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(AudioSampleRate, 1))
            {
                BufferDuration = TimeSpan.FromSeconds(3),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };

            _waveOut = new WaveOutEvent
            {
                DeviceNumber = -1,
                DesiredLatency = 150,
                NumberOfBuffers = 4
            };

            _waveOut.PlaybackStopped += (_, args) =>
            {
                if (args.Exception != null)
                {
                    RaiseError("Audio playback stopped.", args.Exception);
                }
            };

            _waveOut.Init(_audioBuffer);
            _waveOut.Play();
            RaiseStatus("Audio output initialized.");
        }
        catch (Exception ex)
        {
            RaiseError("Cannot initialize audio output.", ex);
            throw;
        }
    }

    /// <summary>
    /// Runs on the worker task until cancelled. The outer loop picks and tunes a memory; the inner
    /// loop handles one read at a time: manual requests, IQ read, spectrum and PeakMemory jump,
    /// power and squelch, audio, and the advance decision. Cancellation ends it quietly; any other
    /// exception sets Faulted and raises ErrorOccurred, and device and audio stay open until
    /// StopAsync or the next StartAsync cleans up.
    /// </summary>
    private void ScanLoop(CancellationToken cancellationToken)
    {
        if (_device == null)
        {
            throw new InvalidOperationException("RTL-SDR device is not open.");
        }

        // Rounds ReadBufferLength up to a multiple of 512 with a 4096 floor: 10000 becomes 10240
        // and 100 becomes 4096. checked turns int overflow for a huge length into an
        // OverflowException.
        var buffer = new byte[Math.Max(4096, checked((Options.ReadBufferLength + 511) / 512 * 512))];

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A clone, so changes made to the local copy, such as the auto-peak frequency or
                // refreshed pause fields, stay out of the stored list.
                var channel = GetChannelForCurrentIteration();

                if (channel == null)
                {
                    SleepWithCancellation(Options.EmptyListWaitMilliseconds, cancellationToken);
                    continue;
                }

                TuneChannel(channel, cancellationToken);
                // A new BankScanTimer per visit, so its timing starts with this memory.
                var bankTimer = new BankScanTimer();
                var channelStartUtc = DateTime.UtcNow;
                var leaveChannel = false;
                var manualStep = 0;

                while (!leaveChannel && !cancellationToken.IsCancellationRequested)
                {
                    bool manualNext;

                    // Request and step are read and cleared together under the lock, so a step set
                    // by a caller is used exactly once.
                    lock (_stateLock)
                    {
                        manualNext = _manualNextRequested;

                        if (manualNext)
                        {
                            _manualNextRequested = false;
                            manualStep = _manualMemoryStep;
                            _manualMemoryStep = 0;
                        }
                    }

                    if (manualNext)
                    {
                        leaveChannel = true;
                        break;
                    }

                    // Reads through the device's buffered reader, which is created again after
                    // each ResetBuffer.
                    var bytesRead = _device.ReadBuffered(buffer, cancellationToken);

                    if (bytesRead < 2)
                    {
                        continue;
                    }

                    bytesRead -= bytesRead % 2;

                    // At most one spectrum per 100 ms, and always one on the first read after
                    // TuneChannel because it resets _lastSpectrumUtc.
                    if (DateTime.UtcNow - _lastSpectrumUtc >= TimeSpan.FromMilliseconds(100))
                    {
                        _lastSpectrumUtc = DateTime.UtcNow;
                        RaiseSpectrum(buffer, bytesRead);
                    }

                    // Consumes a target chosen in RaiseSpectrum once. The jump happens only if
                    // that memory is still enabled, not skipped and not temporarily skipped; it
                    // closes an open squelch first, retunes, restarts the dwell and BankScanTimer,
                    // and discards the current read.
                    if (_peakMemoryTarget is Guid target && PeakMemory.Enabled && !_manualHold)
                    {
                        _peakMemoryTarget = null;
                        MemoryChannel peakChannel = null;

                        lock (_channelLock)
                        {
                            var peakIndex = _channels.FindIndex(c =>
                                c.Id == target && c.Enabled && !c.Skip && !IsTemporarilySkippedLocked(c));

                            if (peakIndex >= 0)
                            {
                                peakChannel = _channels[peakIndex].Clone();

                                lock (_stateLock)
                                {
                                    _currentIndex = peakIndex;
                                    _resumeFromNearestChannelIndex = -1;
                                }
                            }
                        }

                        if (peakChannel != null)
                        {
                            if (_squelchOpen)
                            {
                                CloseSquelch(channel);
                            }

                            channel = peakChannel;
                            TuneChannel(channel, cancellationToken);
                            bankTimer = new BankScanTimer();
                            channelStartUtc = DateTime.UtcNow;
                            continue;
                        }
                    }

                    // Power comes from the raw read and is then smoothed; the smoothed value
                    // drives squelch, noise floor and SignalLevelChanged.
                    var rawLevelDb = CalculatePowerDbFs(buffer, bytesRead);
                    var levelDb = SmoothSignalLevel(rawLevelDb);
                    var isDigital = channel.Modulation is DemodulationMode.DStar or DemodulationMode.Ysf;
                    List<SdrPlayDsdNeoDecodedAudioEventArgs> digitalAudio = null;

                    // Digital IQ goes to the decoder on every read, open or closed; the blocks
                    // collected here are written only when the gate reports open below.
                    if (isDigital)
                    {
                        _acceptDigitalAudio = true;
                        DemodulateAndPlay(channel, buffer, bytesRead);
                        digitalAudio = CollectDigitalAudio();
                    }

                    // Same open thresholds as EvaluateSquelch without open delay or hysteresis; it
                    // is used only for the digital gate's advance decision.
                    var carrierPresent =
                        levelDb >= (channel.SquelchDb ?? Options.GlobalSquelchDb) &&
                        levelDb - _noiseFloorDb >= Math.Max(0.0, Options.SquelchAboveNoiseDb);

                    var squelchOpen = isDigital
                        ? _digitalGate.IsOpen(DateTime.UtcNow, channel.HangMilliseconds ?? Options.SquelchHangMilliseconds)
                        : EvaluateSquelch(channel, levelDb, DateTime.UtcNow);

                    bool candidatePending;

                    lock (_stateLock)
                    {
                        candidatePending = _signalCandidateSinceUtc != DateTime.MinValue;
                    }

                    // The floor learns only from reads that are neither open nor waiting to open,
                    // so a rising signal does not lift the floor during the open delay.
                    if (!squelchOpen && !candidatePending)
                    {
                        UpdateNoiseFloor(levelDb);
                    }

                    RaiseSignalLevel(channel, levelDb);

                    // A fresh open raises SignalDetected before any peak retune. If the receiver
                    // then moves to a peak, this read's audio is dropped and the dwell restarts on
                    // the peak copy.
                    if (squelchOpen)
                    {
                        if (!IsSquelchOpen)
                        {
                            OpenSquelch(channel);
                        }

                        if (TryTuneToSpectrumPeak(channel, cancellationToken, out var peakTunedChannel))
                        {
                            channel = peakTunedChannel;
                            channelStartUtc = DateTime.UtcNow;
                            continue;
                        }

                        if (digitalAudio != null)
                        {
                            foreach (var decoded in digitalAudio)
                            {
                                WriteDecodedAudio(decoded, channel);
                            }
                        }

                        if (!isDigital)
                        {
                            DemodulateAndPlay(channel, buffer, bytesRead);
                        }
                    }
                    else
                    {
                        // Clearing the playback buffer on every closed read stops queued audio
                        // from playing after the squelch shuts.
                        if (IsSquelchOpen)
                        {
                            CloseSquelch(channel);
                        }

                        ClearAudioBuffer();
                    }

                    var nowUtc = DateTime.UtcNow;
                    bool signalHeld;

                    // What BankScanTimer counts as busy: for analog, the squelch open with level
                    // and SNR above the hysteresis-lowered thresholds, so hang time alone does not
                    // count; for digital, the gate open with zero hang.
                    if (isDigital)
                    {
                        signalHeld = _digitalGate.IsOpen(nowUtc, 0);
                    }
                    else
                    {
                        signalHeld = squelchOpen &&
                                     levelDb >= (channel.SquelchDb ?? Options.GlobalSquelchDb) - Options.SquelchHysteresisDb &&
                                     levelDb - _noiseFloorDb >= Math.Max(0.0, Options.SquelchAboveNoiseDb - Options.SquelchHysteresisDb);
                    }

                    // Analog memories advance after the plain dwell; digital ones defer to the
                    // gate, which also gets the carrier result.
                    var dwellElapsed = isDigital
                        ? _digitalGate.CanAdvance(nowUtc, channelStartUtc, carrierPresent, Options.ChannelDwellMilliseconds)
                        : nowUtc - channelStartUtc >= TimeSpan.FromMilliseconds(Options.ChannelDwellMilliseconds);

                    // Copies the pause settings from the stored memory by Id, so the local clone
                    // follows edits made during the visit.
                    lock (_channelLock)
                    {
                        var stored = _channels.FirstOrDefault(c => c.Id == channel.Id);

                        if (stored != null)
                        {
                            channel.ScanPauseSeconds = stored.ScanPauseSeconds;
                            channel.ScanResumeSeconds = stored.ScanResumeSeconds;
                        }
                    }

                    var shouldAdvance = bankTimer.ShouldAdvance(
                        nowUtc,
                        signalHeld,
                        dwellElapsed,
                        channel.ScanPauseSeconds,
                        channel.ScanResumeSeconds);

                    bool manualHold;

                    lock (_stateLock)
                    {
                        manualHold = _manualHold;
                    }

                    // Leaving needs all three: no hold, the ScanNextChannel delay passed, and the
                    // timer's decision; an open squelch is closed first.
                    if (!manualHold && nowUtc >= _resumeScanUtc && shouldAdvance)
                    {
                        if (IsSquelchOpen)
                        {
                            CloseSquelch(channel);
                        }

                        ClearAudioBuffer();
                        leaveChannel = true;
                    }

                    // Held and quiet reports Hold; while the squelch is open under hold,
                    // OpenSquelch has already set Hold.
                    if (!squelchOpen && manualHold)
                    {
                        lock (_stateLock)
                        {
                            _state = ScannerState.Hold;
                        }
                    }
                }

                // After leaving a channel, the next index is chosen here. A manual step moves one
                // memory and stays in Hold while held. Otherwise scanning continues with the memory
                // after the one nearest an auto-peak frequency if one was recorded, or else with
                // the next enabled memory. The channel lock, which the index search takes, is
                // taken before the state lock, the same order CurrentChannel uses.
                lock (_channelLock)
                lock (_stateLock)
                {
                    // Example with memories A (enabled), B (disabled), C (enabled) and A current:
                    // a +1 step selects C, and a -1 step wraps backwards to C as well.
                    if (manualStep != 0)
                    {
                        _currentIndex = manualStep > 0
                            ? GetNextEnabledChannelIndex(_currentIndex)
                            : GetPreviousEnabledChannelIndex(_currentIndex);

                        _autoPeakTuned = false;
                        _autoPeakFrequencyHz = 0;
                        _resumeFromNearestChannelIndex = -1;
                        _peakCandidateFrequencyHz = 0;
                        _peakCandidateSinceUtc = DateTime.MinValue;
                        _state = _manualHold ? ScannerState.Hold : ScannerState.Scanning;
                    }
                    else if (!_manualHold)
                    {
                        // When no memory is usable this yields -1, and the next iteration sleeps
                        // for EmptyListWaitMilliseconds. While held without a step the index
                        // stays, so the same memory is tuned again.
                        _currentIndex = GetNextEnabledChannelIndex(
                            _resumeFromNearestChannelIndex >= 0 ? _resumeFromNearestChannelIndex : _currentIndex);
                        _resumeFromNearestChannelIndex = -1;

                        _autoPeakTuned = false;
                        _autoPeakFrequencyHz = 0;
                        _peakCandidateFrequencyHz = 0;
                        _peakCandidateSinceUtc = DateTime.MinValue;
                        _state = ScannerState.Scanning;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Device and audio stay open here; StopAsync or the next StartAsync releases them.
            lock (_stateLock)
            {
                _state = ScannerState.Faulted;
            }

            RaiseError("Błąd podczas odbioru danych z RTL-SDR.", ex);
        }
    }

    /// <summary>
    /// Keeps the current memory while it is in range, enabled, not skipped and not temporarily
    /// skipped; otherwise moves to the next usable one. Returns null for an empty list or when no
    /// memory is usable.
    /// </summary>
    private MemoryChannel GetChannelForCurrentIteration()
    {
        lock (_channelLock)
        {
            if (_channels.Count == 0)
            {
                return null;
            }

            lock (_stateLock)
            {
                var needsAdvance = _currentIndex < 0 || _currentIndex >= _channels.Count;

                if (!needsAdvance)
                {
                    var current = _channels[_currentIndex];
                    needsAdvance = current.Skip || !current.Enabled || IsTemporarilySkippedLocked(current);
                }

                if (needsAdvance)
                {
                    _currentIndex = GetNextEnabledChannelIndex(_currentIndex);
                }

                if (_currentIndex < 0)
                {
                    return null;
                }

                return _channels[_currentIndex].Clone();
            }
        }
    }

    /// <summary>
    /// Order matters: close a signal still open so SignalLost pairs with the earlier
    /// SignalDetected, reset digital state, tune, reset the driver buffer and demodulator state,
    /// clear per-visit level and peak tracking, announce the memory, wait for the tuner, prepare
    /// the decoder for digital modes, then reset the buffer again so samples taken while settling
    /// are dropped.
    /// </summary>
    private void TuneChannel(MemoryChannel channel, CancellationToken cancellationToken)
    {
        if (_device == null)
        {
            return;
        }

        // A signal still open on the channel being left is closed first.
        if (_signalChannel != null)
        {
            CloseSquelch(_signalChannel);
        }

        ResetDigitalSignal();
        _device.SetCenterFrequency(channel.FrequencyHz);
        PeakMemory.ReceiveFrequencyHz = channel.FrequencyHz;
        _device.ResetBuffer();
        ResetDemodulatorState();

        _smoothedLevelDb = -120.0;
        _signalCandidateSinceUtc = DateTime.MinValue;
        _lastSpectrumUtc = DateTime.MinValue;
        _peakCandidateFrequencyHz = 0;
        _peakCandidateSinceUtc = DateTime.MinValue;

        lock (_stateLock)
        {
            _autoPeakTuned = false;
            _autoPeakFrequencyHz = 0;
        }

        RaiseChannelChanged(channel);
        SleepWithCancellation(Options.TunerSettleMilliseconds, cancellationToken);

        if (channel.Modulation is DemodulationMode.DStar or DemodulationMode.Ysf)
        {
            _digitalDecoder.Prepare(channel.Modulation == DemodulationMode.DStar ? SdrPlayDsdNeoMode.DStar : SdrPlayDsdNeoMode.Ysf);
        }

        _device.ResetBuffer();
    }

    /// <summary>
    /// Two-state decision with hysteresis. Closed: level at or above the threshold and SNR at or
    /// above the margin must hold for the whole open delay, and any dip restarts the run. Open: it
    /// stays open while both clear the lowered close thresholds, refreshing _lastSignalUtc, and for
    /// the hang time after the last such read. Example with defaults: -30 dBFS over a -45 dB floor
    /// opens after 80 ms; once open, a drop to -36 dBFS closes 1500 ms after the last good read.
    /// </summary>
    private bool EvaluateSquelch(MemoryChannel channel, double levelDb, DateTime nowUtc)
    {
        double noiseFloorDb;
        bool squelchOpen;

        lock (_stateLock)
        {
            noiseFloorDb = _noiseFloorDb;
            squelchOpen = _squelchOpen;
        }

        var thresholdDb = channel.SquelchDb ?? Options.GlobalSquelchDb;
        var aboveNoiseDb = Math.Max(0.0, Options.SquelchAboveNoiseDb);
        var snrDb = levelDb - noiseFloorDb;

        if (squelchOpen)
        {
            var closeThresholdDb = thresholdDb - Options.SquelchHysteresisDb;
            var closeAboveNoiseDb = Math.Max(0.0, aboveNoiseDb - Options.SquelchHysteresisDb);
            var levelOk = levelDb >= closeThresholdDb;
            var snrOk = snrDb >= closeAboveNoiseDb;

            if (levelOk && snrOk)
            {
                _lastSignalUtc = nowUtc;
                return true;
            }

            var hangMilliseconds = channel.HangMilliseconds ?? Options.SquelchHangMilliseconds;
            hangMilliseconds = Math.Clamp(hangMilliseconds, 0, 60000);
            return nowUtc - _lastSignalUtc < TimeSpan.FromMilliseconds(hangMilliseconds);
        }

        var levelAbove = levelDb >= thresholdDb;
        var snrAbove = snrDb >= aboveNoiseDb;

        if (!levelAbove || !snrAbove)
        {
            _signalCandidateSinceUtc = DateTime.MinValue;
            return false;
        }

        if (_signalCandidateSinceUtc == DateTime.MinValue)
        {
            _signalCandidateSinceUtc = nowUtc;
        }

        var openDelayMilliseconds = Math.Clamp(Options.SquelchOpenDelayMilliseconds, 0, 60000);
        return nowUtc - _signalCandidateSinceUtc >= TimeSpan.FromMilliseconds(openDelayMilliseconds);
    }

    /// <summary>
    /// Records the memory in _signalChannel so a later close from TuneChannel or CleanupAfterStop
    /// raises SignalLost for the same memory; the state becomes Receiving, or Hold while held.
    /// </summary>
    private void OpenSquelch(MemoryChannel channel)
    {
        lock (_stateLock)
        {
            _squelchOpen = true;
            _lastSignalUtc = DateTime.UtcNow;
            _state = _manualHold ? ScannerState.Hold : ScannerState.Receiving;
            _signalChannel = channel;
        }

        SignalDetected?.Invoke(this, new MemoryChannelEventArgs(channel.Clone()));
    }

    /// <summary>
    /// Clears the pending open run as well, so reopening needs a full open delay again.
    /// </summary>
    private void CloseSquelch(MemoryChannel channel)
    {
        lock (_stateLock)
        {
            _squelchOpen = false;
            _signalCandidateSinceUtc = DateTime.MinValue;
            _state = _manualHold ? ScannerState.Hold : ScannerState.Scanning;
            _signalChannel = null;
        }

        SignalLost?.Invoke(this, new MemoryChannelEventArgs(channel.Clone()));
    }

    /// <summary>
    /// Routes one read by modulation; only Nfm and Am are demodulated inline. DigitalIqCapture sees
    /// digital IQ before the decoder does, and Raw produces no audio.
    /// </summary>
    private void DemodulateAndPlay(MemoryChannel channel, byte[] iq, int length)
    {
        if (channel.Modulation is DemodulationMode.DStar or DemodulationMode.Ysf)
        {
            DigitalIqCapture?.Invoke(iq, length, Options.SampleRate);
        }

        switch (channel.Modulation)
        {
            case DemodulationMode.Nfm:
                DemodulateNfm(iq, length, channel.AudioVolume);
                return;
            case DemodulationMode.Am:
                DemodulateAm(iq, length, channel.AudioVolume);
                return;
            case DemodulationMode.DStar:
                _digitalDecoder.ProcessIq(SdrPlayDsdNeoMode.DStar, iq, length, Options.SampleRate);
                return;
            case DemodulationMode.Ysf:
                _digitalDecoder.ProcessIq(SdrPlayDsdNeoMode.Ysf, iq, length, Options.SampleRate);
                return;
            case DemodulationMode.Usb:
            case DemodulationMode.Lsb:
            case DemodulationMode.Cw:
            case DemodulationMode.Cwr:
            case DemodulationMode.Dsb:
                WriteFloatAudio(_sideband.Process(iq, length, Options.SampleRate, channel.Modulation.ToString(), channel.AudioVolume));
                return;
            default:
                return;
        }
    }

    /// <summary>
    /// Quadrature FM discriminator: each IQ pair is scaled to about -1..1, low-passed with a
    /// one-pole filter (alpha 0.18), and the phase step from the previous filtered sample is atan2
    /// of cross and dot products, in radians. Steps are averaged over each decimation block into
    /// one audio sample, then DC is removed, a one-pole de-emphasis (0.08) applied, gain 20 ×
    /// volume, and tanh limits the result to -1..1.
    /// </summary>
    private void DemodulateNfm(byte[] iq, int length, float volume)
    {
        // At 240000 Hz decimation is 5; a 16384-byte read has 8192 pairs, giving 1638 audio
        // samples with 2 pairs carried into the next read through the accumulator fields.
        var decimation = Math.Max(1, (int)(Options.SampleRate / AudioSampleRate));
        var audio = new List<float>(length / 2 / decimation + 1);

        for (var i = 0; i + 1 < length; i += 2)
        {
            // Unsigned 8-bit IQ centred at 127.5: byte 0 maps to -1, 255 to 1, and 128 to about
            // 0.004.
            var sampleI = (iq[i] - 127.5f) / 127.5f;
            var sampleQ = (iq[i + 1] - 127.5f) / 127.5f;

            _filteredI += 0.18f * (sampleI - _filteredI);
            _filteredQ += 0.18f * (sampleQ - _filteredQ);

            var currentI = _filteredI;
            var currentQ = _filteredQ;
            var cross = _previousI * currentQ - _previousQ * currentI;
            var dot = _previousI * currentI + _previousQ * currentQ;
            // Range is ±π; right after a reset the previous vector is zero and atan2(0, 0) gives
            // 0.
            var phaseDelta = MathF.Atan2(cross, dot);

            _previousI = currentI;
            _previousQ = currentQ;

            _audioAccumulator += phaseDelta;
            _audioDecimationCounter++;

            if (_audioDecimationCounter >= decimation)
            {
                var sample = (float)(_audioAccumulator / _audioDecimationCounter);
                _audioAccumulator = 0.0;
                _audioDecimationCounter = 0;

                _audioDc += 0.003f * (sample - _audioDc);
                sample -= _audioDc;

                _deEmphasis += 0.08f * (sample - _deEmphasis);
                sample = _deEmphasis;

                sample *= 20f * volume;
                sample = MathF.Tanh(sample);
                audio.Add(sample);
            }
        }

        WriteFloatAudio(audio);
    }

    /// <summary>
    /// Envelope detector: magnitude per IQ pair, averaged per decimation block, with the carrier's
    /// mean removed by a DC tracker slower than the NFM one (0.001), then gain 4 × volume and hard
    /// clipping to -1..1.
    /// </summary>
    private void DemodulateAm(byte[] iq, int length, float volume)
    {
        var decimation = Math.Max(1, (int)(Options.SampleRate / AudioSampleRate));
        var audio = new List<float>(length / 2 / decimation + 1);

        for (var i = 0; i + 1 < length; i += 2)
        {
            var sampleI = (iq[i] - 127.5f) / 127.5f;
            var sampleQ = (iq[i + 1] - 127.5f) / 127.5f;
            var magnitude = MathF.Sqrt(sampleI * sampleI + sampleQ * sampleQ);

            _audioAccumulator += magnitude;
            _audioDecimationCounter++;

            if (_audioDecimationCounter >= decimation)
            {
                var sample = (float)(_audioAccumulator / _audioDecimationCounter);
                _audioAccumulator = 0.0;
                _audioDecimationCounter = 0;

                _audioDc += 0.001f * (sample - _audioDc);
                sample -= _audioDc;

                sample = Math.Clamp(sample * 4f * volume, -1f, 1f);
                audio.Add(sample);
            }
        }

        WriteFloatAudio(audio);
    }

    /// <summary>
    /// Shared output path: denoises in place, computes RMS and peak for AudioSamplesAvailable, then
    /// appends the block to the playback buffer. After stop the buffer is null and only the event
    /// fires.
    /// </summary>
    private void WriteFloatAudio(List<float> samples)
    {
        if (samples == null || samples.Count == 0)
        {
            return;
        }

        var audio = samples.ToArray();
        _audioDenoiser.Process(audio);

        double sumSquares = 0.0;
        var peak = 0f;

        for (var i = 0; i < audio.Length; i++)
        {
            var sample = audio[i];
            sumSquares += sample * sample;
            var abs = MathF.Abs(sample);

            if (abs > peak)
            {
                peak = abs;
            }
        }

        var rms = (float)Math.Sqrt(sumSquares / audio.Length);
        AudioSamplesAvailable?.Invoke(this, new AudioSamplesEventArgs(audio, rms, peak));

        if (_audioBuffer == null)
        {
            return;
        }

        // Four bytes per float to match the IEEE float wave format.
        var bytes = new byte[audio.Length * 4];
        Buffer.BlockCopy(audio, 0, bytes, 0, bytes.Length);

        // Restarts playback when the output is no longer playing, for example after
        // PlaybackStopped.
        if (_waveOut != null && _waveOut.PlaybackState != PlaybackState.Playing)
        {
            _waveOut.Play();
        }

        _audioBuffer.AddSamples(bytes, 0, bytes.Length);
    }

    private void ClearAudioBuffer()
    {
        _audioBuffer?.ClearBuffer();
    }

    /// <summary>
    /// Called on every retune, after a peak retune and at stop; it also flushes queued playback.
    /// </summary>
    private void ResetDemodulatorState()
    {
        _audioDenoiser.Reset();
        _sideband.Reset();
        _previousI = 0f;
        _previousQ = 0f;
        _audioDc = 0f;
        _deEmphasis = 0f;
        _audioDecimationCounter = 0;
        _audioAccumulator = 0.0;
        ClearAudioBuffer();
        _filteredI = 0f;
        _filteredQ = 0f;
    }

    /// <summary>
    /// Exponential average; at or below -119.9 the history counts as empty and the raw value is
    /// taken as is. Example with factor 0.35: previous -60, raw -40 gives 0.35 × -40 + 0.65 × -60 =
    /// -53.
    /// </summary>
    private double SmoothSignalLevel(double rawDb)
    {
        lock (_stateLock)
        {
            var factor = Math.Clamp(Options.SignalSmoothingFactor, 0.01, 1.0);
            _smoothedLevelDb = _smoothedLevelDb <= -119.9
                ? rawDb
                : factor * rawDb + (1.0 - factor) * _smoothedLevelDb;
            return _smoothedLevelDb;
        }
    }

    /// <summary>
    /// Slow average with weight 0.02 for the new value, about 50 reads to follow a change, skipped
    /// while the squelch is open. Example: floor -50 and reading -40 give -49.8.
    /// </summary>
    private void UpdateNoiseFloor(double levelDb)
    {
        lock (_stateLock)
        {
            if (_squelchOpen)
            {
                return;
            }

            var factor = 0.02;
            _noiseFloorDb = _noiseFloorDb <= -119.9
                ? levelDb
                : factor * levelDb + (1.0 - factor) * _noiseFloorDb;
        }
    }

    /// <summary>
    /// Linear search by absolute frequency distance over enabled, not skipped memories (temporary
    /// skips still count); ties keep the lower index, and -1 means none.
    /// </summary>
    private int GetNearestEnabledChannelIndex(uint frequencyHz)
    {
        lock (_channelLock)
        {
            var bestIndex = -1;
            var bestDistance = ulong.MaxValue;

            for (var i = 0; i < _channels.Count; i++)
            {
                var channel = _channels[i];

                if (!channel.Enabled || channel.Skip)
                {
                    continue;
                }

                ulong distance = channel.FrequencyHz >= frequencyHz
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
    /// Moves the receiver to the latest spectrum peak once per visit, for Nfm, Am and Raw only,
    /// when PeakMemory is off and the option is on. The peak must be at most 500 ms old, within
    /// 2000 Hz of the memory, at least MinimumPeakLevelDbFs, at least MinimumPeakRetuneOffsetHz
    /// away, and stay within PeakStabilityToleranceHz of one candidate for
    /// PeakStabilityMilliseconds. Example: memory 145500000 and peak 145501500 give +1500 Hz, which
    /// starts a candidate and retunes after 250 ms.
    /// </summary>
    private bool TryTuneToSpectrumPeak(MemoryChannel currentChannel, CancellationToken cancellationToken, out MemoryChannel tunedChannel)
    {
        tunedChannel = currentChannel;

        var modulation = currentChannel.Modulation;
        var excludedMode = modulation is DemodulationMode.DStar or DemodulationMode.Ysf
            or DemodulationMode.Usb or DemodulationMode.Lsb or DemodulationMode.Cw
            or DemodulationMode.Cwr or DemodulationMode.Dsb;

        if (excludedMode || PeakMemory.Enabled || !Options.EnableAutomaticPeakTuning || _device == null)
        {
            return false;
        }

        uint peakFrequencyHz;
        double peakLevelDb;
        DateTime peakUtc;
        bool alreadyTuned;

        lock (_stateLock)
        {
            peakFrequencyHz = _latestSpectrumPeakFrequencyHz;
            peakLevelDb = _latestSpectrumPeakLevelDb;
            peakUtc = _latestSpectrumPeakUtc;
            alreadyTuned = _autoPeakTuned;
        }

        if (alreadyTuned || peakFrequencyHz == 0 || peakUtc == DateTime.MinValue)
        {
            return false;
        }

        if (DateTime.UtcNow - peakUtc > TimeSpan.FromMilliseconds(500))
        {
            return false;
        }

        var offsetHz = (long)peakFrequencyHz - currentChannel.FrequencyHz;

        // A fixed 2000 Hz window independent of the options; farther peaks reset the candidate.
        if (Math.Abs(offsetHz) > 2000)
        {
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
            return false;
        }

        if (peakLevelDb < Options.MinimumPeakLevelDbFs)
        {
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
            return false;
        }

        if (Math.Abs(offsetHz) < Options.MinimumPeakRetuneOffsetHz)
        {
            _peakCandidateFrequencyHz = 0;
            _peakCandidateSinceUtc = DateTime.MinValue;
            return false;
        }

        if (_peakCandidateFrequencyHz == 0 ||
            Math.Abs((long)peakFrequencyHz - _peakCandidateFrequencyHz) > Options.PeakStabilityToleranceHz)
        {
            _peakCandidateFrequencyHz = peakFrequencyHz;
            _peakCandidateSinceUtc = DateTime.UtcNow;
            return false;
        }

        if (DateTime.UtcNow - _peakCandidateSinceUtc < TimeSpan.FromMilliseconds(Options.PeakStabilityMilliseconds))
        {
            return false;
        }

        // The nearest memory to the original frequency is recorded so scanning resumes after it,
        // not after whatever index the auto-peak copy follows.
        var nearestIndex = GetNearestEnabledChannelIndex(currentChannel.FrequencyHz);

        // The retune uses a clone carrying the peak frequency and an AUTO PEAK name; the stored
        // memory is untouched, and the loop continues with this copy.
        tunedChannel = currentChannel.Clone();
        tunedChannel.FrequencyHz = peakFrequencyHz;
        tunedChannel.Name = $"AUTO PEAK {peakFrequencyHz / 1000000.0:F6} MHz";

        _device.SetCenterFrequency(peakFrequencyHz);
        _device.ResetBuffer();
        ResetDemodulatorState();

        _smoothedLevelDb = -120.0;
        _signalCandidateSinceUtc = DateTime.MinValue;
        _lastSpectrumUtc = DateTime.MinValue;

        lock (_stateLock)
        {
            _autoPeakTuned = true;
            _autoPeakFrequencyHz = peakFrequencyHz;
            _resumeFromNearestChannelIndex = nearestIndex;
            // The squelch was already open for this memory, so the flag is set directly without
            // another SignalDetected, and _signalChannel still points at the original memory.
            _squelchOpen = true;
            _lastSignalUtc = DateTime.UtcNow;
            _state = _manualHold ? ScannerState.Hold : ScannerState.Receiving;
        }

        RaiseChannelChanged(tunedChannel);
        RaiseStatus($"Automatic peak tuning: {peakFrequencyHz / 1000000.0:F6} MHz. Offset from memory: {offsetHz:+0;-0;0} Hz.");
        SleepWithCancellation(Options.TunerSettleMilliseconds, cancellationToken);
        return true;
    }

    /// <summary>
    /// Circular search starting after current, checking each memory once with current itself last;
    /// values below -1 act as -1, so the search starts at 0. Example with 4 memories and current 3:
    /// checks 0, 1, 2, 3. Also removes expired temporary skips on the way.
    /// </summary>
    private int GetNextEnabledChannelIndex(int current)
    {
        lock (_channelLock)
        {
            if (_channels.Count == 0)
            {
                return -1;
            }

            if (current < -1)
            {
                current = -1;
            }

            for (var step = 1; step <= _channels.Count; step++)
            {
                var index = (current + step) % _channels.Count;
                var channel = _channels[index];

                if (channel.Enabled && !channel.Skip && !IsTemporarilySkippedLocked(channel))
                {
                    return index;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Circular search backwards; a negative current is treated as 0, so the search starts at the
    /// last memory.
    /// </summary>
    private int GetPreviousEnabledChannelIndex(int current)
    {
        lock (_channelLock)
        {
            if (_channels.Count == 0)
            {
                return -1;
            }

            if (current < 0)
            {
                current = 0;
            }

            for (var step = 1; step <= _channels.Count; step++)
            {
                // The double modulo keeps the index non-negative: current 0, step 1 and 5 memories
                // give ((-1 % 5) + 5) % 5 = 4.
                var index = ((current - step) % _channels.Count + _channels.Count) % _channels.Count;
                var channel = _channels[index];

                if (channel.Enabled && !channel.Skip && !IsTemporarilySkippedLocked(channel))
                {
                    return index;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// In-place iterative radix-2 FFT; the length must be a power of two. The first loop reorders
    /// into bit-reversed order, then butterflies of size 2, 4, ... n combine halves with twiddles
    /// exp(-2πik/size), advanced by multiplying a unit step.
    /// </summary>
    private static void PerformFft(Complex[] buffer)
    {
        var n = buffer.Length;

        // For n = 8 this swaps index 1 with 4 and 3 with 6; the i < j test swaps each pair once.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;

            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }

            j ^= bit;

            if (i < j)
            {
                (buffer[i], buffer[j]) = (buffer[j], buffer[i]);
            }
        }

        for (var size = 2; size <= n; size <<= 1)
        {
            var angle = -2.0 * Math.PI / size;
            var step = new Complex(Math.Cos(angle), Math.Sin(angle));

            for (var start = 0; start < n; start += size)
            {
                var twiddle = Complex.One;
                var half = size / 2;

                for (var k = 0; k < half; k++)
                {
                    var even = buffer[start + k];
                    var odd = twiddle * buffer[start + k + half];
                    buffer[start + k] = even + odd;
                    buffer[start + k + half] = even - odd;
                    twiddle *= step;
                }
            }
        }
    }

    /// <summary>
    /// Uses the last 2048 IQ pairs of the read: removes their mean, applies a Hann window,
    /// transforms, and rotates bins so index 0 is the most negative frequency. Levels are magnitude
    /// / 2048 in dB, clamped to -120..0. The rounded peak feeds TryTuneToSpectrumPeak through the
    /// latest-peak fields, and with PeakMemory enabled and no hold, PeakMemory.Select sets
    /// _peakMemoryTarget.
    /// </summary>
    private void RaiseSpectrum(byte[] iqBuffer, int length)
    {
        if (length < SpectrumFftSize * 2)
        {
            return;
        }

        var sampleRate = ActualSampleRate > 0 ? ActualSampleRate : Options.SampleRate;
        var centerFrequencyHz = ActualCenterFrequencyHz;
        var fft = new Complex[SpectrumFftSize];
        var sampleCount = length / 2;
        // Example: 8192 pairs start at pair 6144 and use pairs 6144..8191.
        var startSample = Math.Max(0, sampleCount - SpectrumFftSize);

        var meanI = 0.0;
        var meanQ = 0.0;

        for (var i = 0; i < SpectrumFftSize; i++)
        {
            var offset = (startSample + i) * 2;
            meanI += (iqBuffer[offset] - 127.5) / 127.5;
            meanQ += (iqBuffer[offset + 1] - 127.5) / 127.5;
        }

        meanI /= SpectrumFftSize;
        meanQ /= SpectrumFftSize;

        for (var i = 0; i < SpectrumFftSize; i++)
        {
            var offset = (startSample + i) * 2;
            var sampleI = (iqBuffer[offset] - 127.5) / 127.5 - meanI;
            var sampleQ = (iqBuffer[offset + 1] - 127.5) / 127.5 - meanQ;
            // Hann window, 0 at both ends and 1 in the middle, to reduce leakage between bins.
            var window = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / (SpectrumFftSize - 1));
            fft[i] = new Complex(sampleI * window, sampleQ * window);
        }

        PerformFft(fft);

        var levels = new double[SpectrumFftSize];
        var peakLevelDb = -120.0;
        var peakBin = 0;

        for (var i = 0; i < SpectrumFftSize; i++)
        {
            // FFT shift: output 0 takes FFT bin 1024 (-fs/2), and output 1024 takes bin 0 (DC).
            var shifted = (i + SpectrumFftSize / 2) % SpectrumFftSize;
            var magnitude = fft[shifted].Magnitude / SpectrumFftSize;
            var levelDb = magnitude <= 1e-12 ? -120.0 : 20.0 * Math.Log10(magnitude);
            levelDb = Math.Clamp(levelDb, -120.0, 0.0);
            levels[i] = levelDb;

            // Bins 1021..1027 are left out of the peak search, about ±350 Hz at 240 kHz, so the DC
            // spike cannot become the peak.
            var nearDc = Math.Abs(i - SpectrumFftSize / 2) <= 3;

            if (!nearDc && levelDb > peakLevelDb)
            {
                peakLevelDb = levelDb;
                peakBin = i;
            }
        }

        var binWidthHz = sampleRate / (double)SpectrumFftSize;
        var startOffsetHz = -(double)sampleRate / 2.0;
        // Example at 240000 Hz with centre 145500000: bin 1100 gives -120000 + 1100 × 117.1875 =
        // 8906.25 Hz, so 145508906.25 Hz, rounded to 145509000 on a 500 Hz grid.
        var peakOffsetHz = startOffsetHz + peakBin * binWidthHz;
        var peakFrequency = centerFrequencyHz + peakOffsetHz;
        peakFrequency = Math.Clamp(peakFrequency, 1.0, uint.MaxValue);
        var peakFrequencyHz = RoundFrequency((uint)Math.Round(peakFrequency), Options.PeakFrequencyRoundingHz);

        lock (_stateLock)
        {
            _latestSpectrumPeakFrequencyHz = peakFrequencyHz;
            _latestSpectrumPeakLevelDb = peakLevelDb;
            _latestSpectrumPeakUtc = DateTime.UtcNow;
        }

        if (PeakMemory.Enabled && !_manualHold)
        {
            lock (_channelLock)
            {
                // Runs under _channelLock with only usable memories; CurrentChannel re-enters
                // _channelLock, which Monitor allows, and then takes _stateLock.
                _peakMemoryTarget = PeakMemory.Select(
                    levels,
                    startOffsetHz,
                    binWidthHz,
                    centerFrequencyHz,
                    CurrentChannel?.Id ?? Guid.Empty,
                    _channels
                        .Where(c => c.Enabled && !c.Skip && !IsTemporarilySkippedLocked(c))
                        .Select(c => new RadioPeakMemory.Memory(c.Id, c.FrequencyHz, c.Modulation.ToString())),
                    DateTime.UtcNow);
            }
        }

        SpectrumAvailable?.Invoke(
            this,
            new SpectrumEventArgs(levels, startOffsetHz, binWidthHz, peakOffsetHz, peakLevelDb, centerFrequencyHz));
    }

    /// <summary>
    /// A step of 1 or less returns the input; otherwise it rounds to the nearest step with banker's
    /// rounding at exact halves, so 750 with step 500 becomes 1000, while 250 rounds to 0 and is
    /// clamped to 1.
    /// </summary>
    private static uint RoundFrequency(uint frequencyHz, int stepHz)
    {
        if (stepHz <= 1)
        {
            return frequencyHz;
        }

        var rounded = Math.Round((double)frequencyHz / stepHz) * stepHz;
        return (uint)Math.Clamp(rounded, 1.0, uint.MaxValue);
    }

    /// <summary>
    /// Mean of I² + Q² over all pairs in dBFS: full scale clamps to 0, bytes at 127 and 128 give
    /// about -45 dBFS, and no pairs or power up to 1e-12 return -120.
    /// </summary>
    private static double CalculatePowerDbFs(byte[] buffer, int length)
    {
        if (length < 2)
        {
            return -120.0;
        }

        var sum = 0.0;
        var count = 0;

        for (var i = 0; i + 1 < length; i += 2)
        {
            var sampleI = (buffer[i] - 127.5) / 127.5;
            var sampleQ = (buffer[i + 1] - 127.5) / 127.5;
            sum += sampleI * sampleI + sampleQ * sampleQ;
            count++;
        }

        if (count == 0)
        {
            return -120.0;
        }

        var power = sum / count;

        if (power <= 1e-12)
        {
            return -120.0;
        }

        return Math.Clamp(10.0 * Math.Log10(power), -120.0, 0.0);
    }

    /// <summary>
    /// The state is captured under the lock and the event raised outside it.
    /// </summary>
    private void RaiseStatus(string message)
    {
        ScannerState state;

        lock (_stateLock)
        {
            state = _state;
        }

        StatusChanged?.Invoke(this, new ScannerStatusEventArgs(state, message));
    }

    private void RaiseChannelChanged(MemoryChannel channel)
    {
        ChannelChanged?.Invoke(this, new MemoryChannelEventArgs(channel.Clone()));
    }

    private void RaiseSignalLevel(MemoryChannel channel, double levelDb)
    {
        double noiseFloorDb;
        bool squelchOpen;

        lock (_stateLock)
        {
            noiseFloorDb = _noiseFloorDb;
            squelchOpen = _squelchOpen;
        }

        SignalLevelChanged?.Invoke(this, new SignalLevelEventArgs(channel.Clone(), levelDb, noiseFloorDb, squelchOpen));
    }

    private void RaiseError(string message, Exception exception)
    {
        Trace.WriteLine($"{message}{Environment.NewLine}{exception}");
        ErrorOccurred?.Invoke(this, new ScannerErrorEventArgs(message, exception));
    }

    /// <summary>
    /// Teardown that can run more than once: closes a signal still open, resets digital state,
    /// stops and disposes audio and device while ignoring their errors, disposes the token source,
    /// and clears every handle so IsDeviceOpen and a later StartAsync see nothing left over.
    /// </summary>
    private void CleanupAfterStop()
    {
        // A signal still open when scanning stops ends with it.
        if (_signalChannel != null)
        {
            CloseSquelch(_signalChannel);
        }

        ResetDigitalSignal();

        try
        {
            _waveOut?.Stop();
            _waveOut?.Dispose();
        }
        catch
        {
        }

        _waveOut = null;
        _audioBuffer = null;

        try
        {
            _device?.Dispose();
        }
        catch
        {
        }

        _device = null;
        _scanCts?.Dispose();
        _scanCts = null;
        _scanTask = null;
        ResetDemodulatorState();
    }

    /// <summary>
    /// Waits on the token's handle: returns after the full time, throws OperationCanceledException
    /// when cancelled during the wait, and returns at once for zero or negative times.
    /// </summary>
    private static void SleepWithCancellation(int milliseconds, CancellationToken cancellationToken)
    {
        if (milliseconds <= 0)
        {
            return;
        }

        if (cancellationToken.WaitHandle.WaitOne(milliseconds))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// Reads up to the first zero byte, or the whole buffer if there is none.
    /// </summary>
    private static string DecodeZeroTerminatedAscii(byte[] bytes)
    {
        var length = Array.IndexOf(bytes, (byte)0);

        if (length < 0)
        {
            length = bytes.Length;
        }

        return Encoding.ASCII.GetString(bytes, 0, length);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// Sets the flag first so public methods throw from here on, stops synchronously and falls back
    /// to plain cleanup if stopping throws, then detaches and disposes the decoder, ignoring its
    /// errors. Later calls return at once.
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
            CleanupAfterStop();
        }

        try
        {
            _digitalDecoder.DecodedAudioAvailable -= DigitalDecoder_DecodedAudioAvailable;
            _digitalDecoder.DiagnosticMessage -= DigitalDecoder_DiagnosticMessage;
            _digitalDecoder.Dispose();
        }
        catch
        {
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Owns one native handle, opened in the constructor and closed in Dispose, plus a lazily
    /// created buffered reader that ResetBuffer discards. Calls after Dispose throw
    /// ObjectDisposedException, and setters throw RtlSdrException with the driver code on a
    /// non-zero return.
    /// </summary>
    private sealed class RtlSdrDevice : IDisposable
    {
        private IntPtr _handle;
        private bool _disposed;
        private RtlBufferedIqReader _reader;

        public uint GetCenterFrequency()
        {
            EnsureNotDisposed();
            return NativeMethods.rtlsdr_get_center_freq(_handle);
        }

        public uint GetSampleRate()
        {
            EnsureNotDisposed();
            return NativeMethods.rtlsdr_get_sample_rate(_handle);
        }

        /// <summary>
        /// Counts devices first so no device or a bad index fails with its own message before
        /// rtlsdr_open; a zero return code with a null handle is rejected as well.
        /// </summary>
        public RtlSdrDevice(uint index)
        {
            var count = NativeMethods.rtlsdr_get_device_count();

            if (count == 0)
            {
                throw new RtlSdrException("Nie wykryto żadnego RTL-SDR. Sprawdź USB i sterownik WinUSB.");
            }

            if (index >= count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Dostępnych urządzeń: {count}.");
            }

            var rc = NativeMethods.rtlsdr_open(out _handle, index);
            EnsureSuccess(rc, $"Nie można otworzyć RTL-SDR #{index}. Urządzenie może być zajęte przez SDR# lub inny program.");

            if (_handle == IntPtr.Zero)
            {
                throw new RtlSdrException("rtlsdr_open zwrócił pusty uchwyt urządzenia.");
            }
        }

        /// <summary>
        /// After a successful set it reads the frequency back and rejects 0 as unconfirmed; any
        /// non-zero value passes, even one that differs from the request.
        /// </summary>
        public void SetCenterFrequency(uint frequencyHz)
        {
            EnsureNotDisposed();

            var rc = NativeMethods.rtlsdr_set_center_freq(_handle, frequencyHz);
            EnsureSuccess(rc, $"Nie można ustawić częstotliwości {frequencyHz / 1000000.0:F6} MHz.");

            var actual = NativeMethods.rtlsdr_get_center_freq(_handle);

            if (actual == 0)
            {
                throw new RtlSdrException("RTL-SDR nie potwierdził ustawienia częstotliwości.");
            }
        }

        /// <summary>
        /// Same read-back rule as SetCenterFrequency: only 0 is rejected.
        /// </summary>
        public void SetSampleRate(uint sampleRate)
        {
            EnsureNotDisposed();

            var rc = NativeMethods.rtlsdr_set_sample_rate(_handle, sampleRate);
            EnsureSuccess(rc, $"Nie można ustawić sample rate {sampleRate}.");

            var actual = NativeMethods.rtlsdr_get_sample_rate(_handle);

            if (actual == 0)
            {
                throw new RtlSdrException("RTL-SDR nie potwierdził sample rate.");
            }
        }

        public void SetFrequencyCorrection(int ppm)
        {
            EnsureNotDisposed();
            var rc = NativeMethods.rtlsdr_set_freq_correction(_handle, ppm);
            EnsureSuccess(rc, $"Nie można ustawić korekcji {ppm} ppm.");
        }

        public void SetTunerGainMode(bool manual)
        {
            EnsureNotDisposed();
            var rc = NativeMethods.rtlsdr_set_tuner_gain_mode(_handle, manual ? 1 : 0);
            EnsureSuccess(rc, "Nie można ustawić trybu wzmocnienia tunera.");
        }

        /// <summary>
        /// Calls rtlsdr_get_tuner_gains twice, first with null for the count, then to fill the
        /// array, and sets the listed gain closest to the request.
        /// </summary>
        public void SetNearestTunerGain(int requestedTenthsDb)
        {
            EnsureNotDisposed();
            var gainCount = NativeMethods.rtlsdr_get_tuner_gains(_handle, null);

            if (gainCount <= 0)
            {
                throw new RtlSdrException("Nie udało się pobrać dostępnych wzmocnień tunera.");
            }

            var gains = new int[gainCount];
            var actualCount = NativeMethods.rtlsdr_get_tuner_gains(_handle, gains);

            if (actualCount <= 0)
            {
                throw new RtlSdrException("Nie udało się odczytać listy wzmocnień tunera.");
            }

            // OrderBy is a stable sort, so on a tie, such as 300 between 290 and 310, the gain
            // listed first wins.
            var nearest = gains
                .OrderBy(x => Math.Abs(x - requestedTenthsDb))
                .First();

            var rc = NativeMethods.rtlsdr_set_tuner_gain(_handle, nearest);
            EnsureSuccess(rc, $"Nie można ustawić wzmocnienia {nearest / 10.0:F1} dB.");
        }

        public void SetAgcMode(bool enabled)
        {
            EnsureNotDisposed();
            var rc = NativeMethods.rtlsdr_set_agc_mode(_handle, enabled ? 1 : 0);
            EnsureSuccess(rc, "Nie można ustawić RTL AGC.");
        }

        /// <summary>
        /// A failure while disabling is ignored; only a failed enable throws.
        /// </summary>
        public void SetOffsetTuning(bool enabled)
        {
            EnsureNotDisposed();
            var rc = NativeMethods.rtlsdr_set_offset_tuning(_handle, enabled ? 1 : 0);

            if (rc != 0 && enabled)
            {
                throw new RtlSdrException("Ten tuner lub sterownik nie obsługuje offset tuning.");
            }
        }

        /// <summary>
        /// Disposes the reader before rtlsdr_reset_buffer; the next ReadBuffered creates a fresh
        /// one.
        /// </summary>
        public void ResetBuffer()
        {
            EnsureNotDisposed();
            _reader?.Dispose();
            _reader = null;

            var rc = NativeMethods.rtlsdr_reset_buffer(_handle);
            EnsureSuccess(rc, "Nie można zresetować bufora RTL-SDR.");
        }

        /// <summary>
        /// The reader is sized from the first buffer passed in after each reset.
        /// </summary>
        public int ReadBuffered(byte[] buffer, CancellationToken cancellationToken)
        {
            EnsureNotDisposed();
            _reader ??= new RtlBufferedIqReader(_handle, buffer.Length);
            return _reader.Read(buffer, cancellationToken);
        }

        private static void EnsureSuccess(int result, string message)
        {
            if (result != 0)
            {
                throw new RtlSdrException($"{message} Kod librtlsdr: {result}.");
            }
        }

        private void EnsureNotDisposed()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
        }

        /// <summary>
        /// Disposes the reader first, then closes the handle once and zeroes it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _reader?.Dispose();
            _reader = null;
            _disposed = true;

            if (_handle != IntPtr.Zero)
            {
                NativeMethods.rtlsdr_close(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Cdecl P/Invoke signatures for librtlsdr, loaded by the name rtlsdr. The int results are 0 on
    /// success, which EnsureSuccess checks; the get-frequency and get-rate calls return 0 on
    /// failure.
    /// </summary>
    private static class NativeMethods
    {
        private const string DllName = "rtlsdr";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint rtlsdr_get_device_count();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr rtlsdr_get_device_name(uint index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_get_device_usb_strings(
            uint index,
            [Out] byte[] manufacturer,
            [Out] byte[] product,
            [Out] byte[] serial);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_open(out IntPtr device, uint index);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_close(IntPtr device);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_center_freq(IntPtr device, uint frequencyHz);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint rtlsdr_get_center_freq(IntPtr device);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_freq_correction(IntPtr device, int ppm);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_sample_rate(IntPtr device, uint sampleRate);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint rtlsdr_get_sample_rate(IntPtr device);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_tuner_gain_mode(IntPtr device, int manual);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_tuner_gain(IntPtr device, int gainTenthsDb);

        /// <summary>
        /// With a null array it returns the number of gains; with an array it fills it with gains
        /// in tenths of a dB.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_get_tuner_gains(IntPtr device, [Out] int[] gains);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_agc_mode(IntPtr device, int enabled);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_set_offset_tuning(IntPtr device, int enabled);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_reset_buffer(IntPtr device);

        /// <summary>
        /// Blocking read that fills up to length bytes and reports the count in bytesRead.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int rtlsdr_read_sync(
            IntPtr device,
            [Out] byte[] buffer,
            int length,
            out int bytesRead);
    }
}
