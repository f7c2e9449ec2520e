/*
 * Produces a 48 kHz stream of AM or FM detector values from 16-bit I/Q blocks. Both modes use a
 * fixed 6 kHz channel filter, and the output is hard-clamped rather than shaped as audio. Each
 * input sample is shifted by offsetHz, filtered by three biquad stages per rail, and resampled by
 * linear interpolation between the previous and current filtered samples. State persists across
 * calls and is rebuilt only when the rate, mode, offset or clamped deviation changes. Reset forces
 * that rebuild on the next call.
 */
using System;
using System.Collections.Generic;

namespace LandaLia;

internal sealed class SdrPlayDigitalDiscriminator
{
    private double _rate, _oscI = 1, _oscQ, _phase, _lastI, _lastQ, _previousI, _previousQ, _carrier, _dc;
    private bool _am, _hasPrevious;
    private double _offset, _rotationI, _rotationQ;
    private int _oscCount;
    private double _fmDeviation;
    private readonly LowPass[] _i = new LowPass[3], _q = new LowPass[3];

    public void Reset()
    {
        _rate = 0;
    }

    public float[] Process(short[] inputI, short[] inputQ, double rate, bool am,
        float volume, double offsetHz = 0, double fmDeviationHz = 5000)
    {
        if (_rate != rate || _am != am || _offset != offsetHz ||
            _fmDeviation != Math.Clamp(fmDeviationHz, 2500, 5000))
        {
            // Deviation is clamped to 2500–5000 Hz, and the test above compares the clamped
            // request, so a value outside that range does not rebuild state on every call.
            _rate = rate; _am = am; _fmDeviation = Math.Clamp(fmDeviationHz, 2500, 5000); _offset = offsetHz;
            _oscI = 1; _oscQ = 0; _oscCount = 0;
            _rotationI = Math.Cos(-2 * Math.PI * offsetHz / rate);
            _rotationQ = Math.Sin(-2 * Math.PI * offsetHz / rate);
            _phase = _lastI = _lastQ = _previousI = _previousQ = _carrier = _dc = 0; _hasPrevious = false;
            var q = new[] { .5176380902, .7071067812, 1.931851653 };
            for (var stage = 0; stage < 3; stage++)
            {
                // The cutoff stays fixed, but _fmDeviation still takes part in the rebuild test
                // and scales the FM output.
                double cutoff = 6000;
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
                // The oscillator is scaled back to unit length every 4096 samples so rounding does
                // not slowly change its gain.
                if (++_oscCount == 4096)
                {
                    double normalisation = 1 / Math.Sqrt(_oscI * _oscI + _oscQ * _oscQ);
                    _oscI *= normalisation; _oscQ *= normalisation; _oscCount = 0;
                }
            }
            for (var stage = 0; stage < 3; stage++)
            {
                x = _i[stage].Process(x); y = _q[stage].Process(y);
            }

            _phase += step;
            // Inputs that do not reach the next output instant only update the interpolation
            // history. At 192000 Hz the step is 0.25, so three of every four inputs take this
            // path.
            if (_phase < 1)
            {
                _lastI = x; _lastQ = y;
                continue;
            }
            _phase -= 1;
            // This is the fraction of the way from the previous to the current filtered sample at
            // which the output instant falls; a leftover phase of 0 gives 1, which selects the
            // current sample.
            double time = 1 - _phase / step;
            double qi = _lastI + time * (x - _lastI), qq = _lastQ + time * (y - _lastQ), value;
            if (am)
            {
                double level = Math.Sqrt(qi * qi + qq * qq);
                _carrier += .002 * (level - _carrier);
                value = (level - _carrier) / Math.Max(.0001, _carrier);
            }
            else
            {
                // The conjugate product of consecutive outputs gives the phase step. Multiplied by
                // 48000/(2π) it is in Hz, and dividing by the deviation makes a full-deviation
                // swing read 1. The first output after a rebuild is 0.
                value = _hasPrevious
                    ? Math.Atan2(_previousI * qq - _previousQ * qi,
                        _previousI * qi + _previousQ * qq) *
                      48000.0 / (2 * Math.PI * _fmDeviation)
                    : 0;
            }

            _previousI = qi; _previousQ = qq; _hasPrevious = true;
            // A very slow tracker, moving 0.0005 of the gap per output, removes the lingering
            // offset. Volume is applied next, and the result is clamped to [-1, 1].
            _dc += .0005 * (value - _dc);
            output.Add((float)Math.Clamp((value - _dc) * volume, -1, 1));
            _lastI = x; _lastQ = y;
        }

        return output.ToArray();
    }

    private sealed class LowPass
    {
        /// <summary>
        /// A biquad low-pass designed by the bilinear transform and run in transposed direct form
        /// II; _z1 and _z2 carry its state between samples.
        /// </summary>
        private readonly double _b0, _b1, _b2, _a1, _a2; private double _z1, _z2;

        public LowPass(double rate, double cutoff, double quality)
        {
            double w = 2 * Math.PI * cutoff / rate;
            double cosine = Math.Cos(w);
            double alpha = Math.Sin(w) / (2 * quality);
            _b0 = (1 - cosine) / (2 * (1 + alpha));
            _b1 = 2 * _b0;
            _b2 = _b0;
            _a1 = -2 * cosine / (1 + alpha);
            _a2 = (1 - alpha) / (1 + alpha);
        }

        public double Process(double x)
        {
            double y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }
    }
}
