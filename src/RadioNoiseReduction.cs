/*
 * Holds denoise settings and a noise-learning request counter, and cleans audio in place with a
 * spectral filter that works on 1024-sample frames overlapping by half. Process damps
 * single-sample clicks and queues samples. On each full frame, ProcessFrame sets per-bin gains
 * from a tracked noise floor, a voice band and a notch, then overlap-adds the result. Output lags
 * input by 1024 samples.
 */
namespace LandaLia;
using System;
using System.Numerics;
using System.Threading;

public sealed class RadioNoiseReduction
{
    private RadioNoiseSettings _settings = new(false, 0.5, 0.25, 4000, 0, 0.50);
    /// <summary>
    /// Learning is pending while the request counter is ahead of the version the denoiser last
    /// reported as finished.
    /// </summary>
    private int _learnRequested, _learnCompleted;
    public RadioNoiseSettings Settings => Volatile.Read(ref _settings);
    public int LearnVersion => Volatile.Read(ref _learnRequested);
    public bool Learning => LearnVersion != Volatile.Read(ref _learnCompleted);
    public void CompleteLearning(int version) => Volatile.Write(ref _learnCompleted, version);
    public void LearnNoise() => Interlocked.Increment(ref _learnRequested);
    public void Update(RadioNoiseSettings value) => Volatile.Write(ref _settings,
        value with { Strength = Limit(value.Strength, 0, 1), Impulses = Limit(value.Impulses, 0, 1),
            VoiceBandHz = Limit(value.VoiceBandHz, 1800, 12000), NotchHz = Limit(value.NotchHz, 0, 6000),
            Waterfall = Limit(value.Waterfall, 0, 1) });
    /// <summary>
    /// NaN or infinity falls back to min instead of being clamped.
    /// </summary>
    private static double Limit(double value, double min, double max) => double.IsFinite(value) ? Math.Clamp(value, min, max) : min;
}

public sealed class RadioAudioDenoiser
{
  public RadioNoiseReduction Control { get; set; } = new();
  const int N = 1024, Hop = 512, Rate = 48000;
  readonly object _sync = new();
  readonly double[] _input = new double[N], _overlap = new double[N], _ready = new double[Hop], _window = new double[N], _noise = new double[513], _gain = new double[513];
  readonly Complex[] _fft = new Complex[N];
  int _fill = Hop, _read = Hop, _frames, _learnVersion, _learnFrames;
  bool _enabled;
  double _previous, _envelope = .01;
  /// <summary>
  /// Square-root Hann on both analysis and synthesis multiplies to Hann, whose copies spaced 512
  /// samples apart sum to one.
  /// </summary>
  public RadioAudioDenoiser() { for (var i = 0; i < N; i++) _window[i] = Math.Sqrt(.5 - .5 * Math.Cos(Math.PI * 2 * i / N)); Array.Fill(_gain, 1); }
  /// <summary>
  /// An outstanding learn request leaves the version one behind, so the next Process restarts
  /// learning instead of dropping it.
  /// </summary>
  public void Reset() { lock (_sync) { Array.Clear(_input); Array.Clear(_overlap); Array.Clear(_ready); Array.Clear(_noise); Array.Fill(_gain, 1); _fill = _read = Hop; _frames = _learnFrames = 0; _previous = 0; _envelope = .01; _learnVersion = Control.Learning ? Control.LearnVersion - 1 : Control.LearnVersion; } }
  public void Process(float[] samples)
  {
    lock (_sync)
    {
      var settings = Control.Settings;
      if (settings.Enabled != _enabled) { Reset(); _enabled = settings.Enabled; }
      if (!_enabled) return;
      // 93 frames of 512 new samples is about one second at 48000 Hz.
      if (_learnVersion != Control.LearnVersion) { _learnVersion = Control.LearnVersion; _learnFrames = 93; Array.Clear(_noise); }
      for (var index = 0; index < samples.Length; index++)
      {
        var sample = float.IsFinite(samples[index]) ? Math.Clamp((double)samples[index], -1, 1) : 0;
        var next = index + 1 < samples.Length && float.IsFinite(samples[index + 1]) ? samples[index + 1] : sample;
        // An Impulses setting of 0 gives nine times the envelope and 1 gives three times, never
        // below 0.025.
        var threshold = Math.Max(.025, _envelope * (9 - 6 * settings.Impulses));
        // A click must be large and differ from both neighbours; it is pulled toward their
        // midpoint by the Impulses fraction.
        if (settings.Impulses > 0 && Math.Abs(sample) > threshold && Math.Abs(sample - _previous) > threshold && Math.Abs(sample - next) > threshold) sample += settings.Impulses * ((_previous + next) / 2 - sample);
        _envelope += .002 * (Math.Abs(sample) - _envelope); _previous = sample;
        var output = _read < Hop ? _ready[_read++] : 0; samples[index] = (float)Math.Clamp(double.IsFinite(output) ? output : 0, -1, 1);
        _input[_fill++] = sample;
        if (_fill == N) ProcessFrame(settings);
      }
    }
  }
  void ProcessFrame(RadioNoiseSettings settings)
  {
    for (var i = 0; i < N; i++) _fft[i] = new(_input[i] * _window[i], 0);
    Transform(_fft, false);
    var learning = _learnFrames > 0;
    for (var bin = 0; bin <= Hop; bin++)
    {
      var power = _fft[bin].Magnitude * _fft[bin].Magnitude;
      // Outside learning, the floor is seeded at 15% of the first frame's power. After that it
      // falls fast, rises slowly while power is under twice its level, and barely moves above
      // that, so speech does not lift it.
      if (learning) _noise[bin] += power / 93; else if (_frames == 0) _noise[bin] = power * .15; else _noise[bin] += (power < _noise[bin] ? .1 : power < _noise[bin] * 2 ? .025 : .0005) * (power - _noise[bin]);
      var amount = Math.Pow(10, -24 * settings.Strength / 20);
      // Strength 0.5 with power twice the floor gives 1 - 1.25 × 0.5 = 0.375 and a gain of about
      // 0.61, but never a cut deeper than 12 dB.
      var spectral = Math.Sqrt(Math.Max(amount * amount, 1 - settings.Strength * 2.5 * _noise[bin] / Math.Max(1e-16, power)));
      var hz = bin * (double)Rate / N;
      // Bins are 46.875 Hz apart; gain ramps in up to 120 Hz and fades out over the 1000 Hz above
      // VoiceBandHz.
      var voice = Math.Min(1, hz / 120) * (hz <= settings.VoiceBandHz ? 1 : Math.Max(0, 1 - (hz - settings.VoiceBandHz) / 1000));
      var notch = settings.NotchHz > 0 ? Math.Min(1, Math.Abs(hz - settings.NotchHz) / 120) : 1;
      var target = spectral * voice * notch;
      _gain[bin] += .35 * (target - _gain[bin]); _fft[bin] *= _gain[bin];
      // Mirrored bins get the same gain so the inverse stays real.
      if (bin > 0 && bin < Hop) _fft[N - bin] *= _gain[bin];
    }
    if (learning && --_learnFrames == 0) Control.CompleteLearning(_learnVersion);
    _frames++; Transform(_fft, true);
    for (var i = 0; i < N; i++) _overlap[i] += _fft[i].Real * _window[i];
    // The first half is now complete and becomes the next 512 output samples.
    Array.Copy(_overlap, _ready, Hop); _read = 0;
    Array.Copy(_overlap, Hop, _overlap, 0, Hop); Array.Clear(_overlap, Hop, Hop);
    Array.Copy(_input, Hop, _input, 0, Hop); _fill = Hop;
  }
  static void Transform(Complex[] data, bool inverse)
  {
    for (int i = 1, j = 0; i < data.Length; i++) { var bit = data.Length >> 1; for (; (j & bit) != 0; bit >>= 1) j ^= bit; j ^= bit; if (i < j) (data[i], data[j]) = (data[j], data[i]); }
    for (var length = 2; length <= data.Length; length <<= 1)
    {
      var angle = (inverse ? 2 : -2) * Math.PI / length; var wLength = Complex.FromPolarCoordinates(1, angle);
      for (var start = 0; start < data.Length; start += length)
      {
        var w = Complex.One;
        for (var pair = 0; pair < length / 2; pair++)
        {
          var a = data[start + pair]; var b = data[start + pair + length / 2] * w;
          data[start + pair] = a + b; data[start + pair + length / 2] = a - b; w *= wLength;
        }
      }
    }
    // Scaling by the length makes a forward pass followed by an inverse pass return the input.
    if (inverse) for (var i = 0; i < data.Length; i++) data[i] /= data.Length;
  }
}
