/*
 * Times a scanner's stop on one channel. IsOpen keeps audio open for a hang period after the last
 * voice, never less than 650 ms. CanAdvance decides when the scan may move on, and it waits longer
 * once a carrier has been seen. The carrier flag stays set until Reset.
 */
using System;

namespace LandaLia;

internal sealed class SdrPlayDigitalScanGate
{
    internal const int MinimumDwellMilliseconds = 650;
    internal const int AcquisitionMilliseconds = 1400;
    internal const int MinimumHangMilliseconds = 650;

    private DateTime _lastVoiceUtc = DateTime.MinValue;
    private bool _carrierSeen;

    public void Reset()
    {
        _lastVoiceUtc = DateTime.MinValue;
        _carrierSeen = false;
    }

    public void ObserveVoice(DateTime now)
    {
        _lastVoiceUtc = now;
    }

    public bool IsOpen(DateTime now, int hangMilliseconds)
    {
        return _lastVoiceUtc != DateTime.MinValue &&
               now - _lastVoiceUtc < TimeSpan.FromMilliseconds(
                   Math.Max(MinimumHangMilliseconds, hangMilliseconds));
    }

    public bool CanAdvance(DateTime now, DateTime tunedUtc,
        bool carrierPresent, int dwellMilliseconds)
    {
        _carrierSeen |= carrierPresent;
        int requiredDwell = Math.Max(MinimumDwellMilliseconds, dwellMilliseconds);
        // For example, a 500 ms dwell becomes 650 ms, or 1400 ms once any carrier has been seen.
        if (_carrierSeen) requiredDwell = Math.Max(requiredDwell,
            AcquisitionMilliseconds);
        return now - tunedUtc >= TimeSpan.FromMilliseconds(requiredDwell);
    }
}
