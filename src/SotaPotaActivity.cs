/*
 * Polls the SOTA and POTA activator spot feeds and gives the UI a short, newest-first list for
 * each program. SotaPotaActivityService owns an HttpClient and a DispatcherTimer. Start schedules
 * RefreshAsync, which fetches both feeds in parallel and turns each JSON array into
 * RadioActivationSpot objects through the Read helpers. It then keeps one spot per activator and
 * raises ActivityUpdated or ActivityFailed. RadioActivationSpot holds the parsed fields and builds
 * its display strings on every read, so AgeText follows the clock. Dispose stops the timer and
 * releases the client.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace LandaLia;

public sealed class RadioActivationSpot
{
    /// <summary>
    /// Left unset, this holds Sota, the enum's first member; every value other than Sota shows as
    /// POTA with the tree icon.
    /// </summary>
    public RadioActivationProgram Program { get; set; }

    public string ActivatorCallsign { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string LocationName { get; set; } = string.Empty;
    public string LocationDescription { get; set; } = string.Empty;
    public string Grid { get; set; } = string.Empty;

    /// <summary>
    /// Null when the feed had no readable frequency; SOTA values arrive here already converted from
    /// MHz.
    /// </summary>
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

            double frequencyKHz = FrequencyKHz.Value;

            // From 1000 kHz upward the value is shown in MHz, so 14062 gives "14.062 MHz", while
            // 475.5 gives "475.5 kHz". Both use the current culture's decimal separator.
            if (frequencyKHz >= 1000)
            {
                return $"{frequencyKHz / 1000:0.000} MHz";
            }

            return $"{frequencyKHz:0.0} kHz";
        }
    }

    public string AgeText
    {
        get
        {
            // Computed on every read from the current clock, so a bound view shows a stale age
            // until it reads again. A spot time in the future gives a negative age and shows
            // "Now".
            TimeSpan age = DateTimeOffset.UtcNow - SpotTimeUtc;

            if (age.TotalMinutes < 1)
            {
                return "Now";
            }

            // 90 seconds gives "1 min ago" and 150 minutes gives "2 h ago"; the hour count is
            // truncated, not rounded.
            if (age.TotalHours < 1)
            {
                return $"{Math.Max(1, (int)age.TotalMinutes)} min ago";
            }

            return $"{(int)age.TotalHours} h ago";
        }
    }

    public string DisplayText
    {
        get
        {
            string modeText = string.IsNullOrWhiteSpace(Mode)
                ? string.Empty
                : $" {Mode}";

            // Without a location name only the reference is shown, with no dash part.
            string locationText = string.IsNullOrWhiteSpace(LocationName)
                ? Reference
                : $"{Reference} – {LocationName}";

            return $"{Icon} {ActivatorCallsign} | {locationText} | {FrequencyText}{modeText} | {AgeText}";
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

    /// <summary>
    /// The service in this document always passes the time at which it raised the event.
    /// </summary>
    public DateTimeOffset? UpdateTimeUtc { get; }

    public int SotaCount => SotaSpots.Count;
    public int PotaCount => PotaSpots.Count;

    /// <summary>
    /// Two lines, one per program, counting the stations kept after grouping and the
    /// MaximumStations cut, not every spot in the feeds.
    /// </summary>
    public string TaskbarText
    {
        get
        {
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

/// <summary>
/// Fetches the current SOTA and POTA activator spots every RefreshMinutes and raises
/// ActivityUpdated with the MaximumStations newest stations of each program, or ActivityFailed.
/// </summary>
public sealed class SotaPotaActivityService : IDisposable
{
    /// <summary>
    /// A request that runs past the 15-second timeout fails the whole refresh and ends in
    /// ActivityFailed.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private DispatcherTimer? _refreshTimer;
    /// <summary>
    /// Drops overlapping refreshes, for example a tick that arrives while the first fetch from
    /// Start is still waiting.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// The 50 newest SOTA spots; a station spotted again appears more than once.
    /// </summary>
    public string SotaSpotsUrl { get; set; } = "https://api2.sota.org.uk/api/spots/50/all";

    /// <summary>
    /// The current POTA activator spots.
    /// </summary>
    public string PotaSpotsUrl { get; set; } = "https://api.pota.app/spot/activator";

    /// <summary>
    /// Read only when Start creates the timer, so changing it later does not alter the running
    /// interval; values below one become one minute.
    /// </summary>
    public int RefreshMinutes { get; set; } = 2;
    /// <summary>
    /// Read on each fetch; zero or a negative value yields empty lists.
    /// </summary>
    public int MaximumStations { get; set; } = 10;

    public event EventHandler<SotaPotaActivityEventArgs>? ActivityUpdated;
    public event EventHandler<SotaPotaActivityErrorEventArgs>? ActivityFailed;

    /// <summary>
    /// Fetches at once and then every RefreshMinutes (at least one). Create on the UI thread.
    /// </summary>
    public void Start()
    {
        // A second Start is ignored, so the timer and its handler are attached only once.
        if (this._refreshTimer != null)
        {
            return;
        }

        this._refreshTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMinutes(Math.Max(1, this.RefreshMinutes))
        };
        // RefreshAsync reports its own errors, so the async void tick cannot throw.
        this._refreshTimer.Tick += async (_, _) => await this.RefreshAsync();
        this._refreshTimer.Start();
        // The first fetch is not awaited; its errors still reach ActivityFailed through
        // RefreshAsync's catch.
        _ = this.RefreshAsync();
    }

    /// <summary>
    /// Fetches both programs and raises ActivityUpdated, or ActivityFailed when either fetch or
    /// its parsing fails. A call while another refresh runs is dropped.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (this._refreshing)
        {
            return;
        }

        this._refreshing = true;
        try
        {
            var sotaTask = this.GetSpotsAsync(this.SotaSpotsUrl, RadioActivationProgram.Sota);
            var potaTask = this.GetSpotsAsync(this.PotaSpotsUrl, RadioActivationProgram.Pota);
            // If either fetch throws, awaiting WhenAll rethrows and the other program's result is
            // discarded, so no partial update is raised.
            await Task.WhenAll(sotaTask, potaTask);

            // Raised inside the try, so an exception from an ActivityUpdated handler is also
            // reported through ActivityFailed. After the await the method resumes on the caller's
            // synchronization context, which for timer ticks is the dispatcher's thread.
            this.ActivityUpdated?.Invoke(this,
                new SotaPotaActivityEventArgs(sotaTask.Result, potaTask.Result, DateTimeOffset.UtcNow));
        }
        catch (Exception error)
        {
            this.ActivityFailed?.Invoke(this, new SotaPotaActivityErrorEventArgs(error, DateTimeOffset.UtcNow));
        }
        finally
        {
            // Reset in finally so that a failed refresh does not block later ones.
            this._refreshing = false;
        }
    }

    private async Task<IReadOnlyList<RadioActivationSpot>> GetSpotsAsync(string url, RadioActivationProgram program)
    {
        // A root that is not a JSON array makes EnumerateArray throw, which ends in
        // ActivityFailed. Example: spots for one callsign at 10:00 and 10:05, in any letter case,
        // and one for another callsign at 10:03 leave the 10:05 spot first and then the 10:03 one.
        // Spots with an empty callsign form a single group. ToList runs the query before the
        // document is disposed when the method returns.
        using var document = JsonDocument.Parse(await this._httpClient.GetStringAsync(url));

        // One spot per station, its newest, and the newest stations first.
        return document.RootElement.EnumerateArray()
            .Select(item => program == RadioActivationProgram.Sota ? ReadSotaSpot(item) : ReadPotaSpot(item))
            .GroupBy(spot => spot.ActivatorCallsign, StringComparer.OrdinalIgnoreCase)
            .Select(station => station.MaxBy(spot => spot.SpotTimeUtc)!)
            .OrderByDescending(spot => spot.SpotTimeUtc)
            .Take(Math.Max(0, this.MaximumStations))
            .ToList();
    }

    /// <summary>
    /// A spot lacking both association and summit codes gets the reference "/". A missing frequency
    /// stays null, since null times 1000 is null.
    /// </summary>
    private static RadioActivationSpot ReadSotaSpot(JsonElement item)
    {
        // SOTA gives the frequency in MHz; "callsign" is the spotter.
        return new RadioActivationSpot
        {
            Program = RadioActivationProgram.Sota,
            ActivatorCallsign = ReadText(item, "activatorCallsign"),
            Reference = $"{ReadText(item, "associationCode")}/{ReadText(item, "summitCode")}",
            LocationName = ReadText(item, "summitDetails"),
            FrequencyKHz = ReadNumber(item, "frequency") * 1000,
            Mode = ReadText(item, "mode"),
            SpotTimeUtc = ReadTime(item, "timeStamp"),
            Comments = ReadText(item, "comments"),
            Spotter = ReadText(item, "callsign"),
        };
    }

    private static RadioActivationSpot ReadPotaSpot(JsonElement item)
    {
        // POTA gives the frequency in kHz and the grid square in six or four characters.
        string grid = ReadText(item, "grid6");

        // If grid6 is missing or blank, grid4 is used; if both are absent, Grid stays empty.
        return new RadioActivationSpot
        {
            Program = RadioActivationProgram.Pota,
            ActivatorCallsign = ReadText(item, "activator"),
            Reference = ReadText(item, "reference"),
            LocationName = ReadText(item, "name"),
            LocationDescription = ReadText(item, "locationDesc"),
            Grid = grid.Length > 0 ? grid : ReadText(item, "grid4"),
            FrequencyKHz = ReadNumber(item, "frequency"),
            Mode = ReadText(item, "mode"),
            SpotTimeUtc = ReadTime(item, "spotTime"),
            Comments = ReadText(item, "comments"),
            Spotter = ReadText(item, "spotter"),
            Latitude = ReadNumber(item, "latitude"),
            Longitude = ReadNumber(item, "longitude"),
        };
    }

    /// <summary>
    /// Only string values count: a number or boolean under the name also reads as empty, and the
    /// text is trimmed.
    /// </summary>
    private static string ReadText(JsonElement item, string name)
    {
        // A missing field or JSON null reads as empty text.
        return item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!.Trim()
            : string.Empty;
    }

    private static double? ReadNumber(JsonElement item, string name)
    {
        // The servers send numbers either as JSON numbers or as text.
        if (item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
        {
            return value.GetDouble();
        }

        // A string value such as "14062.5" is parsed with the invariant culture, so the dot is the
        // decimal separator whatever the machine's culture; anything unparsable gives null.
        return double.TryParse(ReadText(item, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            ? number
            : null;
    }

    private static DateTimeOffset ReadTime(JsonElement item, string name)
    {
        // Both servers give UTC times without an offset; an unreadable time counts as the oldest.
        DateTimeOffset.TryParse(ReadText(item, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset time);
        // On failure, time holds default(DateTimeOffset), the minimum value. Such spots sort last
        // and lose MaxBy to any dated spot of the same callsign.
        return time;
    }

    public void Dispose()
    {
        // The timer is stopped first so that no later tick calls RefreshAsync with the client
        // disposed below.
        this._refreshTimer?.Stop();
        this._refreshTimer = null;
        this._httpClient.Dispose();
    }
}
