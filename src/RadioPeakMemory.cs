/*
 * Looks for a strong signal near the receive frequency that matches exactly one stored memory. It
 * reports that memory only after seeing it on calls no more than 600 ms apart for at least 90 ms.
 * Any failed check clears the pending candidate, and a report starts a two-second cooldown.
 */
namespace LandaLia;
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class RadioPeakMemory
{
    public volatile bool Enabled;
    public volatile uint ReceiveFrequencyHz;
    public double HalfSpanHz { get; set; }
    public double ReferenceDb { get; set; } = -20;
    Guid _candidate;
    uint _center;
    DateTime _since, _last, _cooldown;

    public Guid? Select(double[] levels, double start, double bin, uint center, Guid current, IEnumerable<Memory> memories, DateTime now)
    {
        if (!Enabled || now < _cooldown || levels.Length < 8 || bin <= 0) { _candidate = Guid.Empty; return null; }
        var peak = -1; var value = -200d; double receiveHz = ReceiveFrequencyHz > 0 ? ReceiveFrequencyHz : center;
        // This is the distance from the receive frequency to the nearer spectrum edge; a receive
        // frequency outside the spectrum makes it negative, so no bin qualifies.
        var span = Math.Min(receiveHz - (center + start), center + start + (levels.Length - 1) * bin - receiveHz);
        var half = HalfSpanHz > 0 ? Math.Min(HalfSpanHz, span) : span;
        var values = new List<double>();
        for (var i = 0; i < levels.Length; i++)
        {
            var offset = start + i * bin;
            if (!double.IsFinite(levels[i]) || Math.Abs(center + offset - receiveHz) > half) continue;
            values.Add(levels[i]);
            // Bins within three of the centre cannot be the peak.
            if (Math.Abs(offset) > 3 * bin && levels[i] > value) { value = levels[i]; peak = i; }
        }
        values.Sort();
        // The peak must be no more than 32 dB under ReferenceDb and stand 15 dB above the window's
        // median.
        if (peak < 0 || values.Count == 0 || value < ReferenceDb - 32 || value - values[values.Count / 2] < 15) { _candidate = Guid.Empty; return null; }
        var frequency = center + start + peak * bin;
        var currentBin = (int)Math.Round((receiveHz - center - start) / bin);
        // There is no switch if the receive frequency already holds a signal within 3 dB of the
        // peak.
        for (var i = Math.Max(0, currentBin - 3); i <= Math.Min(levels.Length - 1, currentBin + 3); i++)
            if (double.IsFinite(levels[i]) && levels[i] >= value - 3) { _candidate = Guid.Empty; return null; }
        // The tolerance is 1.5 bins, kept between 500 and 2500 Hz; a 1000 Hz bin gives 1500.
        var tolerance = Math.Max(500, Math.Min(2500, bin * 1.5));
        var matches = memories.Where(m => m.Modulation != "Raw" && Math.Abs(m.FrequencyHz - frequency) <= tolerance).ToArray();
        // Ambiguous matches, or a match that is already current, are rejected.
        if (matches.Length == 0 || matches.Select(m => (m.FrequencyHz, m.Modulation)).Distinct().Count() != 1 || matches.Any(m => m.Id == current)) { _candidate = Guid.Empty; return null; }
        var match = matches[0];
        if (_candidate != match.Id || _center != center || now - _last > TimeSpan.FromMilliseconds(600)) { _candidate = match.Id; _center = center; _since = now; _last = now; return null; }
        _last = now; if (now - _since < TimeSpan.FromMilliseconds(90)) return null;
        _candidate = Guid.Empty; _cooldown = now.AddSeconds(2);
        return match.Id;
    }
    public sealed record Memory(Guid Id, uint FrequencyHz, string Modulation);
}
