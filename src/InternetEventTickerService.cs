/*
 * Fetches weather, air quality, the planetary Kp index and moon rise/set times for one saved
 * location, and turns them into short ticker lines raised through the Updated event with a
 * severity level. The location is read from a JSON file in the roaming application data folder at
 * construction, or set by SetLocationAsync, which geocodes free text, saves the result and
 * refreshes at once. RefreshAsync runs from StartAsync and then every ten minutes. It stores a
 * basic line, an optional alert line and the moon text. A twenty-second display timer then rotates
 * among those stored lines. Both timers are DispatcherTimers, so their ticks run on the dispatcher
 * thread that created the service.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LandaLia
{
    public sealed class InternetEventTickerService : IDisposable
    {
        /// <summary>
        /// One client serves every request. The 12-second timeout covers geocoding, forecast, air,
        /// Kp and moon calls, and a timeout shows up as an exception that the calling method
        /// catches.
        /// </summary>
        private readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromSeconds(12)
        };

        /// <summary>
        /// The first tick comes ten minutes after construction, so the first data arrives earlier
        /// only through StartAsync or SetLocationAsync.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new()
        {
            Interval = TimeSpan.FromMinutes(10)
        };

        private readonly DispatcherTimer _displayTimer = new()
        {
            Interval = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// On Windows this resolves to %AppData%\LandaLia\internet_event_ticker.json.
        /// </summary>
        private readonly string _configFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LandaLia",
            "internet_event_ticker.json");

        /// <summary>
        /// Stays null until Load reads a valid file or SetLocationAsync succeeds; RefreshAsync does
        /// nothing while it is null.
        /// </summary>
        private LocationConfig? _location;
        /// <summary>
        /// Set while a refresh is awaiting, so a timer tick that lands during a running refresh is
        /// dropped rather than queued.
        /// </summary>
        private bool _refreshing;
        private EventLevel _basicLevel;
        /// <summary>
        /// Flipped on each rotation that has an alert to show. PublishWeatherState resets it to
        /// false, so the first tick after a publish flips it to true and shows the basic line.
        /// </summary>
        private bool _showBasicMessage;
        /// <summary>
        /// Counts display ticks and is never reset; every third tick is given to the moon text when
        /// there is one.
        /// </summary>
        private int _displayCycle;
        private string _basicMessage = "";
        private string _weatherAlertMessage = "";
        private EventLevel _weatherAlertLevel = EventLevel.Warning;

        /// <summary>
        /// Calm marks normal readings, Information marks prompts and moon lines, Warning marks rain
        /// or high AQI/Kp, Critical marks storms, and Error marks a failed refresh.
        /// </summary>
        public enum EventLevel
        {
            Calm,
            Information,
            Warning,
            Critical,
            Error
        }

        public bool HasLocation => _location is not null;
        public string LocationQuery => _location?.Query ?? "";
        public string LocationName => _location?.Name ?? "";
        /// <summary>
        /// Rebuilt only after a fully successful refresh; the failure path leaves the previous text
        /// in place.
        /// </summary>
        public string Details { get; private set; } = "Weather details are being loaded...";
        public string MoonEvent { get; private set; } = "";
        /// <summary>
        /// For coordinates 50.6667 and 16.1833 this gives "...rain,50.667,16.183,9". The invariant
        /// culture keeps a dot as the decimal separator in the URL.
        /// </summary>
        public string WeatherMapUrl => _location is null
            ? ""
            : string.Format(CultureInfo.InvariantCulture,
                "https://www.windy.com/?rain,{0:0.000},{1:0.000},9",
                _location.Latitude, _location.Longitude);

        /// <summary>
        /// Raised synchronously with the text and its level. No event fires before StartAsync or
        /// the first timer tick, so subscribing right after construction misses nothing.
        /// </summary>
        public event Action<string, EventLevel>? Updated;

        public InternetEventTickerService()
        {
            // Loading before the timers start means HasLocation is already correct when StartAsync
            // runs.
            Load();
            _refreshTimer.Tick += async (_, _) => await RefreshAsync();
            _refreshTimer.Start();
            _displayTimer.Tick += (_, _) => RotateDisplayedMessage();
            _displayTimer.Start();
        }

        public async Task StartAsync()
        {
            if (HasLocation)
                await RefreshAsync();
            else
                Updated?.Invoke("🌐 Click to set location • e.g. 58-350 Mieroszów", EventLevel.Information);
        }

        /// <summary>
        /// Returns a success flag and a user-facing message. Queries shorter than two characters
        /// are rejected without any network call. Otherwise the search variants are tried in order
        /// until one returns a geocoding result. If every variant comes back empty, _location is
        /// left unchanged.
        /// </summary>
        public async Task<(bool Ok, string Message)> SetLocationAsync(string query)
        {
            query = (query ?? "").Trim();
            if (query.Length < 2) return (false, "Enter a city or postal code.");
            try
            {
                // For "58-350 Mieroszów", postal is "58-350" and withoutPostal is "Mieroszów".
                // With no comma, first equals the query and is removed as a duplicate. Stripping
                // marks adds "Mieroszow". Distinct keeps the first occurrence, so the full query
                // is always tried first.
                var postal = Regex.Match(query, @"\b\d{2}-\d{3}\b").Value;
                // Trimming spaces and commas tidies leftovers; "58-350, Mieroszów" becomes ",
                // Mieroszów" after the replace and then "Mieroszów".
                var withoutPostal = Regex.Replace(query, @"\b\d{2}-\d{3}\b", "").Trim(' ', ',');
                var first = query.Split(',')[0].Trim();
                var candidates = new[]
                {
                    query,
                    withoutPostal,
                    postal,
                    first,
                    RemoveDiacritics(withoutPostal),
                    RemoveDiacritics(query)
                }.Where(value => !string.IsNullOrWhiteSpace(value) && value.Length >= 2)
                    .Distinct(StringComparer.OrdinalIgnoreCase);

                LocationConfig? found = null;
                foreach (var candidate in candidates)
                {
                    var url = "https://geocoding-api.open-meteo.com/v1/search?name="
                              + Uri.EscapeDataString(candidate)
                              + "&count=10&language=pl&format=json";
                    // A response without a "results" array, or with an empty one, moves on to the
                    // next variant; only the first result of a non-empty list is used.
                    using var doc = JsonDocument.Parse(await _http.GetStringAsync(url));
                    if (!doc.RootElement.TryGetProperty("results", out var results) || results.GetArrayLength() == 0)
                        continue;
                    var item = results[0];
                    var name = item.GetProperty("name").GetString() ?? candidate;
                    var country = item.TryGetProperty("country", out var cProp) ? cProp.GetString() ?? "" : "";
                    // Query keeps the user's original text, not the variant that matched, so
                    // LocationQuery shows what was typed. Name gets the country appended when the
                    // result has one.
                    found = new LocationConfig
                    {
                        Query = query,
                        Name = string.IsNullOrWhiteSpace(country) ? name : $"{name}, {country}",
                        Latitude = item.GetProperty("latitude").GetDouble(),
                        Longitude = item.GetProperty("longitude").GetDouble()
                    };
                    break;
                }
                if (found is null)
                    return (false, "Location was not found. Try city and country, e.g. Mieroszów, Polska or Berlin, Germany.");

                _location = found;
                Save();
                await RefreshAsync();
                return (true, "Saved: " + _location.Name);
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, including HTTP errors, timeouts, malformed JSON or a
                // missing latitude, ends up here as a failed result.
                return (false, "Location service unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// FormD splits "ó" into "o" plus a combining accent, and the accent is dropped, so
        /// "Mieroszów" becomes "Mieroszow". Letters with no decomposition, such as "ł", pass
        /// through unchanged.
        /// </summary>
        private static string RemoveDiacritics(string value)
        {
            var normalized = value.Normalize(NormalizationForm.FormD);
            var output = new System.Text.StringBuilder(normalized.Length);
            foreach (var character in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                    output.Append(character);
            }
            return output.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Fetches the forecast, the air quality and the Kp feed in parallel, then the moon data,
        /// and stores the basic line and the alert through PublishWeatherState. Any exception from
        /// the three main requests or their parsing leads to the error line.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (_location is null || _refreshing) return;
            _refreshing = true;
            try
            {
                var lat = _location.Latitude.ToString(CultureInfo.InvariantCulture);
                var lon = _location.Longitude.ToString(CultureInfo.InvariantCulture);
                var weatherUrl = "https://api.open-meteo.com/v1/forecast?latitude=" + lat + "&longitude=" + lon
                                 + "&current=temperature_2m,weather_code"
                                 + "&minutely_15=precipitation,weather_code&forecast_days=1&timezone=auto";
                var airUrl = "https://air-quality-api.open-meteo.com/v1/air-quality?latitude=" + lat + "&longitude=" + lon
                             + "&current=european_aqi";
                var weatherTask = _http.GetStringAsync(weatherUrl);
                var airTask = _http.GetStringAsync(airUrl);
                var kpTask = _http.GetStringAsync(
                    "https://services.swpc.noaa.gov/products/noaa-planetary-k-index.json");
                // WhenAll rethrows the first failure, so one unreachable service sends the whole
                // refresh to the catch block.
                await Task.WhenAll(weatherTask, airTask, kpTask);

                // Result does not block here because WhenAll has already completed all three
                // tasks.
                using var weather = JsonDocument.Parse(weatherTask.Result);
                using var air = JsonDocument.Parse(airTask.Result);
                using var kp = JsonDocument.Parse(kpTask.Result);
                var temperature = weather.RootElement.GetProperty("current")
                    .GetProperty("temperature_2m").GetDouble();
                var currentCode = weather.RootElement.GetProperty("current")
                    .GetProperty("weather_code").GetInt32();
                var aqi = air.RootElement.GetProperty("current")
                    .GetProperty("european_aqi").GetDouble();
                var kpValue = ReadLatestKp(kp.RootElement);
                // The offset comes from the forecast's timezone=auto; when it is absent, 0 makes
                // local times equal UTC.
                var utcOffsetSeconds = weather.RootElement.TryGetProperty(
                    "utc_offset_seconds", out var offsetProp)
                    ? offsetProp.GetInt32()
                    : 0;
                // GetNearestMoonEventAsync swallows its own failures and returns "", so moon
                // problems never trigger the error line.
                MoonEvent = await GetNearestMoonEventAsync(lat, lon, utcOffsetSeconds);
                var nextEvent = FindNextWeatherEvent(weather.RootElement, utcOffsetSeconds);
                var place = _location.Name;
                var currentWeather = WeatherDescription(currentCode);
                var nextText = nextEvent is null
                    ? "No rain or storm is currently forecast in the nearest period"
                    : $"Next precipitation event: {WeatherDescription(nextEvent.Value.Code)} in about {nextEvent.Value.Minutes} min";
                Details = $"{place}\nTemperature: {temperature:0.0}°C\nConditions: {currentWeather}\n"
                          + $"Air quality (European AQI): {aqi:0}\nGeomagnetic activity: Kp {kpValue:0.0}\n"
                          + $"Moon: {(string.IsNullOrWhiteSpace(MoonEvent) ? "no rise/set data" : MoonEvent)}\n{nextText}";

                // An AQI of 40 reads "Air ✓", 41 to 70 reads moderate, and 71 or more reads ⚠.
                // Weather codes 0–1 get a sun, 2–3 get a partly cloudy icon, and every other code,
                // fog and rain included, gets a cloud.
                var airText = aqi <= 40 ? "Air ✓" : aqi <= 70 ? "Air moderate" : "Air ⚠";
                var icon = currentCode <= 1 ? "☀" : currentCode <= 3 ? "⛅" : "☁";
                var basic = $"{icon} {temperature:0.0}°C | {airText} | Kp {kpValue:0.0}";
                // For example, AQI 55 with Kp 5.3 gives Warning because of the Kp value alone.
                var basicLevel = aqi > 70 || kpValue >= 5 ? EventLevel.Warning : EventLevel.Calm;
                // An upcoming storm wins over rain, and an upcoming event wins over the current
                // weather. A storm happening now only alerts when nothing is forecast ahead. An
                // empty alert leaves the basic line alone in rotation.
                if (nextEvent is not null && nextEvent.Value.Code >= 95)
                {
                    PublishWeatherState(basic, basicLevel,
                        $"⚡ Storm possible in {nextEvent.Value.Minutes} min • {place}",
                        EventLevel.Critical);
                }
                else if (nextEvent is not null)
                {
                    PublishWeatherState(basic, basicLevel,
                        $"🌧 Rain in {nextEvent.Value.Minutes} min • {place}",
                        EventLevel.Warning);
                }
                else
                {
                    if (currentCode >= 95)
                        PublishWeatherState(basic, basicLevel,
                            "⚡ Thunderstorm now • " + place, EventLevel.Critical);
                    else
                        PublishWeatherState(basic, basicLevel, "", EventLevel.Calm);
                }
            }
            catch
            {
                // The error line goes out as the basic message with no alert, so rotation keeps
                // repeating it until a refresh succeeds.
                PublishWeatherState(
                    "🌐 " + _location.Name + " • data temporarily unavailable",
                    EventLevel.Error,
                    "",
                    EventLevel.Error);
            }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// Shows the new alert straight away, or the basic line when there is no alert, without
        /// waiting for the display timer.
        /// </summary>
        private void PublishWeatherState(
            string basicMessage,
            EventLevel basicLevel,
            string alertMessage,
            EventLevel alertLevel)
        {
            _basicMessage = basicMessage;
            _basicLevel = basicLevel;
            _weatherAlertMessage = alertMessage;
            _weatherAlertLevel = alertLevel;
            _showBasicMessage = false;

            Updated?.Invoke(
                string.IsNullOrWhiteSpace(alertMessage) ? basicMessage : alertMessage,
                string.IsNullOrWhiteSpace(alertMessage) ? basicLevel : alertLevel);
        }

        /// <summary>
        /// Does nothing until the first publish has stored a basic line. With both an alert and
        /// moon text, ticks 1, 2 and 3 after a publish from cycle 0 show basic, alert and moon, and
        /// the pattern repeats.
        /// </summary>
        private void RotateDisplayedMessage()
        {
            if (string.IsNullOrWhiteSpace(_basicMessage))
                return;

            _displayCycle++;

            if (!string.IsNullOrWhiteSpace(MoonEvent) && _displayCycle % 3 == 0)
            {
                var locationName = _location?.Name ?? "";
                Updated?.Invoke(
                    MoonEvent + " • " + locationName,
                    EventLevel.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(_weatherAlertMessage))
            {
                Updated?.Invoke(_basicMessage, _basicLevel);
                return;
            }

            _showBasicMessage = !_showBasicMessage;
            Updated?.Invoke(
                _showBasicMessage ? _basicMessage : _weatherAlertMessage,
                _showBasicMessage ? _basicLevel : _weatherAlertLevel);
        }

        /// <summary>
        /// Asks the moon endpoint for the location's local today and tomorrow, collects every rise
        /// and set time, and returns the earliest one not before now as a label and local HH:mm. It
        /// returns "" when there is none or on any error.
        /// </summary>
        private async Task<string> GetNearestMoonEventAsync(string lat, string lon, int utcOffsetSeconds)
        {
            try
            {
                var nowUtc = DateTimeOffset.UtcNow;
                var locationOffset = TimeSpan.FromSeconds(utcOffsetSeconds);
                // 7200 seconds formats as "+02:00". -16200 seconds has Hours -4 and Minutes -30,
                // which become "-04:30" through Math.Abs.
                var offsetText = string.Format(
                    CultureInfo.InvariantCulture,
                    "{0}{1:00}:{2:00}",
                    locationOffset < TimeSpan.Zero ? "-" : "+",
                    Math.Abs(locationOffset.Hours),
                    Math.Abs(locationOffset.Minutes));

                var candidates = new List<(DateTimeOffset Value, bool Rise)>();

                for (var day = 0; day <= 1; day++)
                {
                    // The date is taken in the location's zone, so near midnight UTC the two days
                    // requested can differ from the UTC dates.
                    var localDate = nowUtc.ToOffset(locationOffset).Date.AddDays(day)
                        .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

                    var url =
                        $"https://api.met.no/weatherapi/sunrise/3.0/moon?lat={lat}&lon={lon}&date={localDate}&offset={Uri.EscapeDataString(offsetText)}";

                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    // The header is set per request, so the shared client's defaults are left
                    // unchanged.
                    request.Headers.UserAgent.ParseAdd("LandaLia/2.0");

                    using var response = await _http.SendAsync(request);
                    // A failed day is skipped and the other day can still supply a candidate.
                    if (!response.IsSuccessStatusCode)
                        continue;

                    var json = await response.Content.ReadAsStringAsync();
                    using var document = JsonDocument.Parse(json);

                    var root = document.RootElement;
                    if (!root.TryGetProperty("properties", out var properties))
                        continue;

                    AddMoonCandidate(properties, "moonrise", true, candidates);
                    AddMoonCandidate(properties, "moonset", false, candidates);
                }

                var nextMoonEvent = candidates
                    .Where(item => item.Value >= nowUtc)
                    .OrderBy(item => item.Value)
                    .FirstOrDefault();

                // With no candidates, FirstOrDefault yields a default tuple, and its default time
                // is detected here.
                if (nextMoonEvent.Value == default)
                    return "";

                var label = nextMoonEvent.Rise ? "🌙↑" : "🌙↓";
                // A rise at 21:47 local time produces "🌙↑ 21:47".
                return $"{label} {nextMoonEvent.Value.ToOffset(locationOffset):HH:mm}";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Adds one rise or set time, converted to UTC, so it can be compared with the UTC "now". A
        /// missing or non-object node, or a time that fails to parse, is skipped.
        /// </summary>
        private static void AddMoonCandidate(
            JsonElement properties,
            string name,
            bool rise,
            List<(DateTimeOffset Value, bool Rise)> candidates)
        {
            if (!properties.TryGetProperty(name, out var eventNode) ||
                eventNode.ValueKind != JsonValueKind.Object ||
                !eventNode.TryGetProperty("time", out var timeProp))
                return;

            if (DateTimeOffset.TryParse(
                timeProp.GetString(),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var value))
            {
                candidates.Add((value.ToUniversalTime(), rise));
            }
        }

        /// <summary>
        /// Maps WMO weather codes to short text. Codes 95 and up share the thunderstorm label, the
        /// same threshold used for storm alerts, and unlisted codes such as 4 fall to "variable
        /// weather".
        /// </summary>
        private static string WeatherDescription(int code) => code switch
        {
            0 => "clear sky",
            1 or 2 => "mostly clear",
            3 => "overcast",
            45 or 48 => "fog",
            51 or 53 or 55 or 56 or 57 => "drizzle",
            61 or 63 or 65 or 66 or 67 => "rain",
            71 or 73 or 75 or 77 => "snow",
            80 or 81 or 82 => "rain showers",
            85 or 86 => "snow showers",
            >= 95 => "thunderstorm",
            _ => "variable weather"
        };

        /// <summary>
        /// Walks the 15-minute slots in order and returns the first one within 180 minutes that has
        /// a storm code or at least 0.1 mm of precipitation. It returns null when the block is
        /// missing or nothing qualifies. Using the shortest of the three arrays keeps indexing in
        /// bounds.
        /// </summary>
        internal static (int Minutes, int Code)? FindNextWeatherEvent(JsonElement root, int utcOffsetSeconds)
        {
            if (!root.TryGetProperty("minutely_15", out var block)) return null;
            var times = block.GetProperty("time");
            var precipitation = block.GetProperty("precipitation");
            var codes = block.GetProperty("weather_code");
            // The forecast URL asks for timezone=auto, so the slots are in the location's own
            // time, and "now" is taken in that zone too.
            var now = DateTime.UtcNow.AddSeconds(utcOffsetSeconds);
            var count = Math.Min(times.GetArrayLength(), Math.Min(precipitation.GetArrayLength(), codes.GetArrayLength()));
            for (var i = 0; i < count; i++)
            {
                // Timestamps have no offset and are compared with the location's time. Slots
                // already in the past are skipped, so a slot that started a few minutes ago is
                // never reported.
                if (!DateTime.TryParse(times[i].GetString(), out var timestamp) || timestamp < now) continue;
                var minutes = Math.Max(0, (int)Math.Round((timestamp - now).TotalMinutes));
                // With now at 14:07, a 14:15 slot with 0.3 mm returns 8 minutes. A 17:15 slot is
                // 188 minutes away and stops the scan, since the slots are in ascending order.
                if (minutes > 180) break;
                var code = codes[i].GetInt32();
                if (code < 95 && precipitation[i].GetDouble() < 0.1) continue;
                return (minutes, code);
            }
            return null;
        }

        /// <summary>
        /// Scans from the newest row backwards and stops before index 0, which is treated as a
        /// header row. It accepts object rows with a numeric or string "Kp", or array rows whose
        /// second cell is a numeric string such as "2.67". It returns 0 when no row parses.
        /// </summary>
        private static double ReadLatestKp(JsonElement root)
        {
            for (var i = root.GetArrayLength() - 1; i >= 1; i--)
            {
                var row = root[i];
                if (row.ValueKind == JsonValueKind.Object && row.TryGetProperty("Kp", out var value))
                {
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double d)) return d;
                    if (double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                }
                if (row.ValueKind == JsonValueKind.Array && row.GetArrayLength() > 1 &&
                    double.TryParse(row[1].GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
            return 0;
        }

        /// <summary>
        /// A missing, unreadable or malformed file leaves _location null, so StartAsync then
        /// prompts for a location.
        /// </summary>
        private void Load()
        {
            try
            {
                if (File.Exists(_configFile))
                    _location = JsonSerializer.Deserialize<LocationConfig>(File.ReadAllText(_configFile));
            }
            catch { _location = null; }
        }

        private void Save()
        {
            // The folder is created first because WriteAllText does not create directories. Errors
            // propagate to SetLocationAsync's catch.
            Directory.CreateDirectory(Path.GetDirectoryName(_configFile)!);
            File.WriteAllText(_configFile,
                JsonSerializer.Serialize(_location, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Stopping the timers ends further ticks before the shared client is released.
        /// </summary>
        public void Dispose()
        {
            _refreshTimer.Stop();
            _displayTimer.Stop();
            _http.Dispose();
        }

        /// <summary>
        /// The persisted shape of a location; Load and Save use its property names as the JSON
        /// keys.
        /// </summary>
        private sealed class LocationConfig
        {
            public string Query { get; set; } = "";
            public string Name { get; set; } = "";
            public double Latitude { get; set; }
            public double Longitude { get; set; }
        }
    }
}
