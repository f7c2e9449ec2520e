/*
 * Wraps an SdrPlayMemoryScanner engine behind its own channel, option, event and state types. The
 * constructor subscribes to each engine event and re-raises it with this object as sender. Engine
 * channels are turned into this class's MemoryChannel by Convert, which merges the engine's name,
 * frequency and group into the locally stored settings. Options writes through to the engine's
 * option object, so a change takes effect on the engine at once. Channel lists are copied on the
 * way in and cloned on the way out under _sync, and control calls such as start, stop, hold and
 * step go straight to the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LandaLia
{
    public sealed class SdrPlayFeatureScanner : IDisposable
    {
        /// <summary>
        /// A live view over Engine.Options rather than a copy: every property except
        /// ReadBufferLength and EmptyListWaitMilliseconds reads and writes the engine's option
        /// object.
        /// </summary>
        public SdrPlayFeatureScanner.ScannerOptions Options { get; }
        /// <summary>
        /// Initialised before the constructor body runs, so the constructor can wrap Engine.Options
        /// and subscribe to its events.
        /// </summary>
        public SdrPlayMemoryScanner Engine { get; } = new SdrPlayMemoryScanner();
        /// <summary>
        /// Guards reads of _channels and its replacement in SetChannels; calls into the engine are
        /// made outside this lock.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Holds validated clones in the order given to SetChannels. CurrentChannel finds an entry
        /// by the engine's index, not by Id, so it needs the engine to keep the same order and
        /// count.
        /// </summary>
        private List<SdrPlayFeatureScanner.MemoryChannel> _channels = new();

        /// <summary>
        /// Options is built first; because it wraps Engine.Options, the defaults written next (2
        /// MHz sample rate, AGC off, 5 kHz FM deviation) also show through Options and replace
        /// whatever the engine held. The lambdas are never detached, so they live as long as
        /// Engine.
        /// </summary>
        public SdrPlayFeatureScanner()
        {
            Options = new SdrPlayFeatureScanner.ScannerOptions(Engine.Options);
            Engine.Options.SampleRate = 2_000_000;
            Engine.Options.EnableAgc = false;
            Engine.Options.FmDeviationHz = 5000;
            // The state is read at the moment the engine raises the event, because the engine's
            // arguments carry only a message.
            Engine.StatusChanged += (_, e) => StatusChanged?.Invoke(this, new SdrPlayFeatureScanner.ScannerStatusEventArgs(State, e.Message));
            // Each forwarded channel event gets a fresh clone from Convert, so handlers cannot
            // change the stored list.
            Engine.ChannelChanged += (_, e) => ChannelChanged?.Invoke(this, new SdrPlayFeatureScanner.MemoryChannelEventArgs(Convert(e.Channel)));
            Engine.SignalDetected += (_, e) => SignalDetected?.Invoke(this, new SdrPlayFeatureScanner.MemoryChannelEventArgs(Convert(e.Channel)));
            Engine.SignalLost += (_, e) => SignalLost?.Invoke(this, new SdrPlayFeatureScanner.MemoryChannelEventArgs(Convert(e.Channel)));
            Engine.SignalLevelChanged += (_, e) => SignalLevelChanged?.Invoke(this, new SdrPlayFeatureScanner.SignalLevelEventArgs(Convert(e.Channel), e.LevelDb, e.NoiseFloorDb, e.SquelchOpen));
            // The sample array is forwarded as the same reference, with no copy made here.
            Engine.AudioSamplesAvailable += (_, e) => AudioSamplesAvailable?.Invoke(this, new SdrPlayFeatureScanner.AudioSamplesEventArgs(e.Samples, e.Rms, e.Peak));
            Engine.SpectrumAvailable += (_, e) => SpectrumAvailable?.Invoke(this, new SdrPlayFeatureScanner.SpectrumEventArgs(e.LevelsDb, e.StartOffsetHz, e.BinWidthHz, e.PeakOffsetHz, e.PeakLevelDb, e.CenterFrequencyHz));
            // Message is taken from the exception, and the exception itself is passed along as
            // well.
            Engine.ErrorOccurred += (_, e) => ErrorOccurred?.Invoke(this, new SdrPlayFeatureScanner.ScannerErrorEventArgs(e.Exception.Message, e.Exception));
        }

        /// <summary>
        /// Looks up the stored channel by Id and overwrites Name, FrequencyHz and Group with the
        /// engine's values. Modulation, squelch, volume and the other settings keep their local
        /// values. Example: stored Id X has SquelchDb -40 and the engine reports X at 145500000 Hz,
        /// so the result has SquelchDb -40 and 145500000 Hz. An unknown Id yields a new channel
        /// with the class defaults plus those three fields.
        /// </summary>
        private SdrPlayFeatureScanner.MemoryChannel Convert(SdrPlayMemoryScanner.MemoryChannel c)
        {
            lock (_sync)
            {
                // Cloning before the writes keeps the stored entry unchanged. If Ids repeat, the
                // first match wins.
                var existing = _channels.FirstOrDefault(x => x.Id == c.Id)?.Clone() ?? new SdrPlayFeatureScanner.MemoryChannel { Id = c.Id };
                existing.Name = c.Name;
                existing.FrequencyHz = c.FrequencyHz;
                existing.Group = c.Group;
                return existing;
            }
        }

        /// <summary>
        /// Returns a snapshot array of clones. Editing a returned channel changes nothing in the
        /// scanner; SetChannels is the only way to update the list.
        /// </summary>
        public IReadOnlyList<SdrPlayFeatureScanner.MemoryChannel> Channels { get { lock (_sync) return _channels.Select(c => c.Clone()).ToArray(); } }
        /// <summary>
        /// Matches by position: with three channels, index 2 returns a clone of the third, while
        /// index 3 or -1 returns null.
        /// </summary>
        public SdrPlayFeatureScanner.MemoryChannel? CurrentChannel { get { lock (_sync) return Engine.CurrentChannelIndex is >= 0 and var i && i < _channels.Count ? _channels[i].Clone() : null; } }
        public int CurrentChannelIndex => Engine.CurrentChannelIndex;
        /// <summary>
        /// The cast works by numeric value with no check, so it relies on the engine's states
        /// sharing the numbering of ScannerState.
        /// </summary>
        public SdrPlayFeatureScanner.ScannerState State => (SdrPlayFeatureScanner.ScannerState)Engine.State;
        public bool IsSquelchOpen => Engine.IsSquelchOpen;
        public bool IsScanPaused => Engine.IsHolding;
        public bool IsDeviceOpen => Engine.IsDeviceOpen;
        public bool IsAutomaticallyTunedToPeak => Engine.IsAutomaticallyTunedToPeak;
        public uint AutomaticPeakFrequencyHz => Engine.AutomaticPeakFrequencyHz;
        public uint ActualCenterFrequencyHz => Engine.ActualCenterFrequencyHz;
        public uint ActualSampleRate => Engine.ActualSampleRate;
        public double CurrentSignalDb => Engine.CurrentSignalDb;

        public event EventHandler<ScannerStatusEventArgs>? StatusChanged;
        public event EventHandler<SignalLevelEventArgs>? SignalLevelChanged;
        public event EventHandler<MemoryChannelEventArgs>? ChannelChanged;
        public event EventHandler<MemoryChannelEventArgs>? SignalDetected;
        public event EventHandler<MemoryChannelEventArgs>? SignalLost;
        public event EventHandler<ScannerErrorEventArgs>? ErrorOccurred;
        public event EventHandler<AudioSamplesEventArgs>? AudioSamplesAvailable;
        public event EventHandler<SpectrumEventArgs>? SpectrumAvailable;

        /// <summary>
        /// All copies are validated before the engine is touched, so one invalid channel throws and
        /// nothing changes. Modulation is converted by enum name; Enum.Parse throws if the engine's
        /// enum has no member with the same name.
        /// </summary>
        public void SetChannels(IEnumerable<SdrPlayFeatureScanner.MemoryChannel> channels)
        {
            // MemberwiseClone is shallow, but every member is a value type, Guid or string, so
            // each copy is independent of the caller's object.
            var copied = channels.Select(c => c.Clone()).ToList();
            foreach (var c in copied) c.Validate();
            // The engine takes the list first, so one it refuses (outside 10 kHz to 2 GHz) leaves
            // both lists as they were. The list is replaced under the lock while the engine is
            // updated outside it, so Convert and CurrentChannel may briefly see the engine's new
            // list alongside the old one.
            Engine.SetChannels(copied.Select(c => new SdrPlayMemoryScanner.MemoryChannel
            {
                Id = c.Id,
                Name = c.Name,
                FrequencyHz = c.FrequencyHz,
                Group = c.Group,
                Description = c.Description,
                Enabled = c.Enabled,
                Skip = c.Skip,
                Priority = c.Priority,
                SquelchDb = c.SquelchDb,
                HangMilliseconds = c.HangMilliseconds,
                AudioVolume = c.AudioVolume,
                ScanPauseSeconds = c.ScanPauseSeconds,
                ScanResumeSeconds = c.ScanResumeSeconds,
                Modulation = Enum.Parse<SdrPlayMemoryScanner.DemodulationMode>(c.Modulation.ToString())
            }));
            // Only the copies are stored, so later edits to the caller's objects have no effect.
            lock (_sync) _channels = copied;
        }

        /// <summary>
        /// The unsigned start index is cast to the engine's int index, and the cancellation token
        /// is passed through.
        /// </summary>
        public Task StartAsync(uint index = 0, CancellationToken cancellationToken = default) => Engine.StartAsync((int)index, cancellationToken);
        public Task StopAsync() => Engine.StopAsync();
        public void Hold() => Engine.Hold();
        public void Resume() => Engine.Resume();
        public void Next() => Engine.Next();
        public void Previous() => Engine.Previous();
        public void ScanNextChannel() => Engine.ScanNextChannel();

        /// <summary>
        /// Steps only while the engine is holding; otherwise it returns false and leaves the
        /// position unchanged, so the caller can tell whether a move happened.
        /// </summary>
        public bool NextMemoryWhilePaused()
        {
            if (!IsScanPaused) return false;
            Engine.Next();
            return true;
        }

        public bool PreviousMemoryWhilePaused()
        {
            if (!IsScanPaused) return false;
            Engine.Previous();
            return true;
        }

        /// <summary>
        /// The channel is captured before the engine is asked to skip it, so the returned value is
        /// the channel that was skipped. It returns null when no channel is current or when until,
        /// converted to UTC, is not in the future. The engine receives the original until value.
        /// </summary>
        public SdrPlayFeatureScanner.MemoryChannel? TemporarilySkipCurrentChannelUntil(DateTime until)
        {
            var current = CurrentChannel;
            if (current == null || until.ToUniversalTime() <= DateTime.UtcNow) return null;
            Engine.SkipCurrentUntil(until);
            return current;
        }

        /// <summary>
        /// Keys are channel Ids and values are the times until which each channel is skipped. The
        /// dictionary is handed to the engine as it is.
        /// </summary>
        public void SetTemporaryChannelSkips(Dictionary<Guid, DateTime> skips) => Engine.SetTemporaryChannelSkips(skips);

        /// <summary>
        /// Clamps to the same -120 to 0 dB range that Validate accepts for a channel squelch: -150
        /// becomes -120 and 5 becomes 0.
        /// </summary>
        public void SetGlobalSquelch(double db) => Options.GlobalSquelchDb = Math.Clamp(db, -120, 0);

        /// <summary>
        /// Both values go through Options into the engine's options, and ApplyGainSettings then
        /// asks the engine to use them.
        /// </summary>
        public void ApplyTunerSettingsLive(bool enableSdrPlayAgc, int gainTenthsDb)
        {
            Options.EnableSdrPlayAgc = enableSdrPlayAgc;
            Options.TunerGainTenthsDb = gainTenthsDb;
            Engine.ApplyGainSettings();
        }

        /// <summary>
        /// Only the engine is disposed; handlers attached to this object's events stay attached.
        /// </summary>
        public void Dispose() => Engine.Dispose();

        /// <summary>
        /// Mutable per-memory settings; Id is the key that Convert and the temporary skips use to
        /// match channels.
        /// </summary>
        public sealed class MemoryChannel
        {
            public Guid Id { get; set; } = Guid.NewGuid();
            public string Name { get; set; } = "New channel";
            public uint FrequencyHz { get; set; }
            public int ScanPauseSeconds { get; set; } = -1;
            public int ScanResumeSeconds { get; set; } = 5;
            public bool Enabled { get; set; } = true;
            public float AudioVolume { get; set; } = 1.0f;
            public string Group { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public SdrPlayFeatureScanner.DemodulationMode Modulation { get; set; }
            public double? SquelchDb { get; set; }
            public int? HangMilliseconds { get; set; }
            public bool Skip { get; set; }
            public bool Priority { get; set; }

            /// <summary>
            /// A null SquelchDb or HangMilliseconds passes, because the range patterns do not match
            /// null. The frequency is only checked against zero here.
            /// </summary>
            public void Validate()
            {
                if (FrequencyHz == 0) throw new InvalidOperationException($"Kanał '{Name}' ma częstotliwość 0 Hz.");
                if (SquelchDb is < -120 or > 0) throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłowy squelch.");
                if (HangMilliseconds is < 0 or > 60000) throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłowy hang time.");
                if (AudioVolume is < 0 or > 5) throw new InvalidOperationException($"Kanał '{Name}' ma nieprawidłową głośność.");
            }

            public SdrPlayFeatureScanner.MemoryChannel Clone() => (SdrPlayFeatureScanner.MemoryChannel)MemberwiseClone();
            /// <summary>
            /// Shows the frequency in MHz with five decimals in the current culture, e.g. 145500000
            /// gives 145.50000 MHz.
            /// </summary>
            public override string ToString() => $"{Name} - {FrequencyHz / 1_000_000.0:F5} MHz";
        }

        public sealed class SdrPlayDeviceInfo
        {
            public uint Index { get; init; }
            public string Name { get; init; } = string.Empty;
            public string Manufacturer { get; init; } = string.Empty;
            public string Product { get; init; } = string.Empty;
            public string Serial { get; init; } = string.Empty;
            /// <summary>
            /// The serial is added in brackets only when it is not blank, e.g. "0: Name [123]".
            /// </summary>
            public override string ToString() => $"{Index}: {Name}{(string.IsNullOrWhiteSpace(Serial) ? "" : " [" + Serial + "]")}";
        }

        public sealed class SpectrumEventArgs : EventArgs
        {
            public double[] LevelsDb { get; }
            public double StartOffsetHz { get; }
            public double BinWidthHz { get; }
            public double PeakOffsetHz { get; }
            public double PeakLevelDb { get; }
            public uint CenterFrequencyHz { get; }
            public SpectrumEventArgs(double[] levelsDb, double startOffsetHz, double binWidthHz, double peakOffsetHz, double peakLevelDb, uint centerFrequencyHz)
            { LevelsDb = levelsDb; StartOffsetHz = startOffsetHz; BinWidthHz = binWidthHz; PeakOffsetHz = peakOffsetHz; PeakLevelDb = peakLevelDb; CenterFrequencyHz = centerFrequencyHz; }
        }

        public sealed class AudioSamplesEventArgs : EventArgs
        {
            public AudioSamplesEventArgs(float[] samples, float rms, float peak)
            { Samples = samples; Rms = rms; Peak = peak; }
            public float[] Samples { get; }
            public float Rms { get; }
            public float Peak { get; }
        }

        public sealed class ScannerStatusEventArgs : EventArgs
        {
            public ScannerStatusEventArgs(SdrPlayFeatureScanner.ScannerState state, string message)
            { State = state; Message = message; }
            public SdrPlayFeatureScanner.ScannerState State { get; }
            public string Message { get; }
        }

        public sealed class MemoryChannelEventArgs : EventArgs
        {
            public MemoryChannelEventArgs(SdrPlayFeatureScanner.MemoryChannel channel)
            { Channel = channel; }
            public SdrPlayFeatureScanner.MemoryChannel Channel { get; }
        }

        public sealed class SignalLevelEventArgs : EventArgs
        {
            public SignalLevelEventArgs(SdrPlayFeatureScanner.MemoryChannel channel, double levelDb, double noiseFloorDb, bool squelchOpen)
            { Channel = channel; LevelDb = levelDb; NoiseFloorDb = noiseFloorDb; SquelchOpen = squelchOpen; }
            public SdrPlayFeatureScanner.MemoryChannel Channel { get; }
            public double LevelDb { get; }
            public double NoiseFloorDb { get; }
            public bool SquelchOpen { get; }
        }

        public sealed class ScannerErrorEventArgs : EventArgs
        {
            public ScannerErrorEventArgs(string message, Exception exception)
            { Message = message; Exception = exception; }
            public string Message { get; }
            public Exception Exception { get; }
        }

        public sealed class RtlSdrException : Exception
        {
            public RtlSdrException(string message) : base(message) { }
            public RtlSdrException(string message, Exception innerException) : base(message, innerException) { }
        }

        /// <summary>
        /// Created only inside the assembly, around the engine's option object.
        /// </summary>
        public sealed class ScannerOptions
        {
            private readonly SdrPlayMemoryScanner.ScannerOptions _core;
            /// <summary>
            /// This value and EmptyListWaitMilliseconds are stored here alone and are not passed to
            /// the engine.
            /// </summary>
            public int ReadBufferLength { get; set; } = 16 * 1024;
            public int EmptyListWaitMilliseconds { get; set; } = 500;

            internal ScannerOptions(SdrPlayMemoryScanner.ScannerOptions core) => _core = core;
            public uint SampleRate { get => (uint)_core.SampleRate; set => _core.SampleRate = value; }
            public int FrequencyCorrectionPpm { get => (int)_core.FrequencyCorrectionPpm; set => _core.FrequencyCorrectionPpm = value; }
            /// <summary>
            /// Maps gain in tenths of a dB to the engine's gain reduction: reduction = clamp(59 -
            /// value/10, 20, 59) using integer division, and reading returns (59 - reduction) * 10.
            /// Setting 305 gives 29 and reads back 300. Setting 405 clamps to 20 and reads back
            /// 390. Setting null or a negative value gives 59 and reads back 0. Reading never
            /// returns null.
            /// </summary>
            public int? TunerGainTenthsDb { get => (59 - _core.ManualGainReductionDb) * 10; set => _core.ManualGainReductionDb = Math.Clamp(59 - (value ?? 0) / 10, 20, 59); }
            public bool EnableSdrPlayAgc { get => _core.EnableAgc; set => _core.EnableAgc = value; }
            public bool EnableOffsetTuning { get => _core.EnableOffsetTuning; set => _core.EnableOffsetTuning = value; }
            public int ScanResumeDelayMilliseconds { get => _core.ScanResumeDelayMilliseconds; set => _core.ScanResumeDelayMilliseconds = value; }
            public int ChannelDwellMilliseconds { get => _core.ChannelDwellMilliseconds; set => _core.ChannelDwellMilliseconds = value; }
            public int TunerSettleMilliseconds { get => _core.TunerSettleMilliseconds; set => _core.TunerSettleMilliseconds = value; }
            public int SquelchOpenDelayMilliseconds { get => _core.SquelchOpenDelayMilliseconds; set => _core.SquelchOpenDelayMilliseconds = value; }
            public int SquelchHangMilliseconds { get => _core.SquelchHangMilliseconds; set => _core.SquelchHangMilliseconds = value; }
            public double GlobalSquelchDb { get => _core.GlobalSquelchDb; set => _core.GlobalSquelchDb = value; }
            public double SquelchHysteresisDb { get => _core.SquelchHysteresisDb; set => _core.SquelchHysteresisDb = value; }
            public double SignalSmoothingFactor { get => _core.SignalSmoothingFactor; set => _core.SignalSmoothingFactor = value; }
            public double SquelchAboveNoiseDb { get => _core.SquelchAboveNoiseDb; set => _core.SquelchAboveNoiseDb = value; }
            public bool EnableAutomaticPeakTuning { get => _core.EnableAutomaticPeakTuning; set => _core.EnableAutomaticPeakTuning = value; }
            public int PeakStabilityMilliseconds { get => _core.PeakStabilityMilliseconds; set => _core.PeakStabilityMilliseconds = value; }
            public double PeakStabilityToleranceHz { get => _core.PeakStabilityToleranceHz; set => _core.PeakStabilityToleranceHz = value; }
            public double MinimumPeakRetuneOffsetHz { get => _core.MinimumPeakRetuneOffsetHz; set => _core.MinimumPeakRetuneOffsetHz = value; }
            public double MinimumPeakLevelDbFs { get => _core.MinimumPeakLevelDbFs; set => _core.MinimumPeakLevelDbFs = value; }
            public uint PeakFrequencyRoundingHz { get => _core.PeakFrequencyRoundingHz; set => _core.PeakFrequencyRoundingHz = value; }
        }
        /// <summary>
        /// Member names must match the engine's demodulation enum, because SetChannels converts by
        /// name.
        /// </summary>
        public enum DemodulationMode
        {
            Nfm = 0,
            Am = 1,
            DStar = 2,
            Ysf = 3,
            Raw = 4,
            Usb = 5,
            Lsb = 6,
            Cw = 7,
            Cwr = 8,
            Dsb = 9
        }
        /// <summary>
        /// Numeric values matter, because State casts the engine's state to this enum by number.
        /// </summary>
        public enum ScannerState
        {
            Stopped = 0,
            Starting = 1,
            Scanning = 2,
            Receiving = 3,
            Hold = 4,
            Stopping = 5,
            Faulted = 6
        }
    }
}
