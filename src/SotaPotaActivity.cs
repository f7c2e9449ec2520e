using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace LandaLia;

public sealed class RadioActivationSpot
{
    public RadioActivationProgram Program { get; set; }

    public string ActivatorCallsign { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string LocationDescription { get; set; } = string.Empty;
    public string Grid { get; set; } = string.Empty;

    public double? FrequencyKHz { get; set; }
    public string Mode { get; set; } = string.Empty;

    public DateTimeOffset SpotTimeUtc { get; set; }

    public string Comments { get; set; } = string.Empty;
    public string Spotter { get; set; } = string.Empty;

    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? DistanceKm { get; set; }

    public string ProgramText
    {
        get
        {
            // Any Program value other than Sota is labelled POTA, including values added to the
            // enum later.
            return Program switch
            {
                RadioActivationProgram.Sota => "SOTA",
                _ => "POTA"
            };
        }
    }

    public string Icon
    {
        get
        {
            return Program switch
            {
                RadioActivationProgram.Sota => "🏔",
                _ => "🌳"
            };
        }
    }

    public string FrequencyText
    {
        get
        {
            if (FrequencyKHz == null)
            {
                return "Unknown frequency";
            }

            double FrequencyKHzValue = FrequencyKHz.Value;

            // From 1000 kHz up the value is shown in MHz with three decimals, so 14062 kHz reads
            // "14.062 MHz"; below that it stays in kHz, so 475.5 reads "475.5 kHz".
            if (FrequencyKHzValue >= 1000)
            {
                return $"{FrequencyKHzValue / 1000:0.000} MHz";
            }

            return $"{FrequencyKHzValue:0.0} kHz";
        }
    }

    public string AgeText
    {
        get
        {
            // A future SpotTimeUtc gives a negative age, which is under one minute and so shows
            // "Now".
            TimeSpan Age = DateTimeOffset.UtcNow - SpotTimeUtc;

            if (Age.TotalMinutes < 1)
            {
                return "Now";
            }

            if (Age.TotalHours < 1)
            {
                // Math.Max keeps the text at "1 min ago" or more, since whole minutes are cut
                // down, so 61.9 s reads as 1 min.
                return $"{Math.Max(1, (int)Age.TotalMinutes)} min ago";
            }

            // Hours are truncated, so an age of 2 h 59 min shows "2 h ago".
            return $"{(int)Age.TotalHours} h ago";
        }
    }

    public string DisplayText
    {
        get
        {
            // The leading space is built in here so an empty mode leaves no extra space after the
            // frequency.
            string ModeText = string.IsNullOrWhiteSpace(Mode)
                ? string.Empty
                : $" {Mode}";

            // With no location name only the reference is shown, with no dangling dash.
            string LocationText = string.IsNullOrWhiteSpace(LocationName)
                ? Reference
                : $"{Reference} – {LocationName}";

            return $"{Icon} {ActivatorCallsign} | {LocationText} | {FrequencyText}{ModeText} | {AgeText}";
        }
    }
}
public sealed class SotaPotaActivityEventArgs : EventArgs
{
    public SotaPotaActivityEventArgs(
        IReadOnlyList<RadioActivationSpot> sotaSpots,
        IReadOnlyList<RadioActivationSpot> potaSpots,
        DateTimeOffset? updateTimeUtc)
    {
        this.SotaSpots = sotaSpots;
        this.PotaSpots = potaSpots;
        this.UpdateTimeUtc = updateTimeUtc;
    }

    public IReadOnlyList<RadioActivationSpot> SotaSpots { get; }
    public IReadOnlyList<RadioActivationSpot> PotaSpots { get; }

    public DateTimeOffset? UpdateTimeUtc { get; }

    /// <summary>
    /// These counts read the lists passed in, so the lists must not be null.
    /// </summary>
    public int SotaCount => SotaSpots.Count;
    public int PotaCount => PotaSpots.Count;

    public string TaskbarText
    {
        get
        {
            // The text takes two lines, one per program.
            return $"🏔 {SotaCount} SOTA activations{Environment.NewLine}" +
                   $"🌳 {PotaCount} POTA activations";
        }
    }
}

public sealed class SotaPotaActivityErrorEventArgs : EventArgs
{
    public SotaPotaActivityErrorEventArgs(Exception exception, DateTimeOffset? attemptTimeUtc)
    {
        this.Exception = exception;
        this.AttemptTimeUtc = attemptTimeUtc;
    }

    public Exception Exception { get; }

    public DateTimeOffset? AttemptTimeUtc { get; }
}

public enum RadioActivationProgram
{
    Sota,
    Pota
}
