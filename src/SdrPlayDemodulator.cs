/*
 * Turns blocks of 16-bit I/Q samples into 48 kHz AM or FM audio. Each sample is shifted by
 * offsetHz with a rotating oscillator, low-passed by three biquad stages per rail, resampled by
 * linear interpolation and detected. The result then has DC removed, is smoothed and is
 * soft-limited. State carries across calls and is rebuilt only when the rate, mode, offset or
 * clamped deviation changes.
 */
using System;
using System.Collections.Generic;

namespace LandaLia;

internal sealed class SdrPlayDemodulator
{
    private double _rate;
    private double _oscI = 1, _oscQ, _phase, _lastI, _lastQ, _previousI, _previousQ, _carrier, _dc, _voice;
    private bool _am, _hasPrevious;
    private double _offset, _rotationI, _rotationQ;
    private int _oscCount;
    private double _fmDeviation;
    private readonly LowPass[] _i = new LowPass[3];
    private readonly LowPass[] _q = new LowPass[3];

    /// <summary>
    /// A zero rate differs from any real rate, so the next Process call rebuilds every filter and
    /// accumulator.
    /// </summary>
    public void Reset() { _rate = 0; }

    public float[] Process(short[] inputI, short[] inputQ, double rate, bool am, float volume, double offsetHz = 0, double fmDeviationHz = 5000)
    {
        if (_rate != rate || _am != am || _offset != offsetHz || _fmDeviation != Math.Clamp(fmDeviationHz, 2500, 5000))
        {
            // Deviation is clamped to 2500–5000 Hz, and the test above compares the clamped
            // request, so a value outside that range does not rebuild state on every call.
            _rate = rate; _am = am; _fmDeviation = Math.Clamp(fmDeviationHz, 2500, 5000); _offset = offsetHz;
            _oscI = 1; _oscQ = 0; _oscCount = 0;
            _rotationI = Math.Cos(-2 * Math.PI * offsetHz / rate);
            _rotationQ = Math.Sin(-2 * Math.PI * offsetHz / rate);
            _phase = _lastI = _lastQ = _previousI = _previousQ = _carrier = _dc = _voice = 0; _hasPrevious = false;
            // These are the Q values of a sixth-order Butterworth low-pass split into three
            // second-order stages.
            double[] q = { 0.5176380902, 0.7071067812, 1.931851653 };
            for (var stage = 0; stage < 3; stage++)
            {
                // AM uses 6 kHz; FM uses 12 kHz above the 2500 Hz deviation floor and 8.5 kHz at
                // the floor.
                double cutoff = am ? 6000 : _fmDeviation > 2500 ? 12000.0 : 8500.0;
                _i[stage] = new(rate, cutoff, q[stage]); _q[stage] = new(rate, cutoff, q[stage]);
            }
        }
        var output = new List<float>((int)(inputI.Length * 48000 / rate) + 1);
        double step = 48000.0 / rate;
        for (var n = 0; n < inputI.Length; n++)
        {
            double x = inputI[n] / 32768.0, y = inputQ[n] / 32768.0;
            if (_offset != 0)
            {
                var ox = x * _oscI - y * _oscQ; y = x * _oscQ + y * _oscI; x = ox;
                var nextI = _oscI * _rotationI - _oscQ * _rotationQ;
                _oscQ = _oscI * _rotationQ + _oscQ * _rotationI; _oscI = nextI;
                // Repeated complex multiplication lets rounding drift the oscillator's magnitude,
                // so it is scaled back to unit length every 4096 samples.
                if (++_oscCount == 4096) { double scale = 1 / Math.Sqrt(_oscI * _oscI + _oscQ * _oscQ); _oscI *= scale; _oscQ *= scale; _oscCount = 0; }
            }
            for (var stage = 0; stage < 3; stage++) { x = _i[stage].Process(x); y = _q[stage].Process(y); }
            _phase += step;
            if (_phase >= 1)
            {
                // Here t is how far between the previous and current filtered samples the output
                // instant falls; at 96000 Hz the step is 0.5, so every second input crosses 1 with
                // phase 0, and t is 1, the current sample.
                _phase -= 1; double t = 1 - _phase / step;
                double qi = _lastI + t * (x - _lastI), qq = _lastQ + t * (y - _lastQ), detected;
                // AM is the envelope's relative departure from its slow average, with the .0001
                // floor keeping the division finite after a rebuild. FM is the phase step between
                // outputs scaled so a swing equal to the deviation reads 1, so 2500 Hz at 5000 Hz
                // deviation gives 0.5.
                if (am)
                {
                    double level = Math.Sqrt(qi * qi + qq * qq);
                    _carrier += .002 * (level - _carrier);
                    detected = (level - _carrier) / Math.Max(.0001, _carrier);
                }
                else detected = _hasPrevious ? Math.Atan2(_previousI * qq - _previousQ * qi, _previousI * qi + _previousQ * qq) * 48000.0 / (2 * Math.PI * _fmDeviation) : 0;
                _previousI = qi; _previousQ = qq; _hasPrevious = true;
                _dc += .005 * (detected - _dc);
                // _dc follows the slow offset, _voice smooths what remains, and tanh keeps the
                // output strictly between -1 and 1.
                _voice += .32 * (detected - _dc - _voice);
                output.Add((float)Math.Tanh(_voice * volume * .7));
            }
            _lastI = x; _lastQ = y;
        }
        return output.ToArray();
    }

    private sealed class LowPass
    {
        private readonly double _b0, _b1, _b2, _a1, _a2; private double _z1, _z2;
        public LowPass(double rate, double cutoff, double quality)
        {
            double w = 2 * Math.PI * cutoff / rate, c = Math.Cos(w), alpha = Math.Sin(w) / (2 * quality);
            _b0 = (1 - c) / (2 * (1 + alpha)); _b1 = 2 * _b0; _b2 = _b0; _a1 = -2 * c / (1 + alpha); _a2 = (1 - alpha) / (1 + alpha);
        }
        public double Process(double x) { double y = _b0 * x + _z1; _z1 = _b1 * x - _a1 * y + _z2; _z2 = _b2 * x - _a2 * y; return y; }
    }
}
