/*
 * Runs the SOTA/POTA spot service against a local HttpListener that serves fixed JSON, and calls
 * power-schedule, VHF-propagation and weather helpers directly with built inputs. SpotServer picks
 * a free port, serves the two spot lists, answers any other path with 404, and is disposed at the
 * end of each test. The spot tests check which spots survive when each station keeps only its
 * newest spot and the station count is capped.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace LandaLia.Tests;

public class TaskbarPartsTests
{
    /// <summary>
    /// Two spots for one activator differ only in letter case and time, and one spot has an
    /// unparseable frequency.
    /// </summary>
    private const string SotaSpots = """
        [
          { "timeStamp": "2026-05-01T10:00:00", "activatorCallsign": "SP6ABC/P", "associationCode": "SP", "summitCode": "BZ-001",
            "summitDetails": "Śnieżka, 1603m, 10 pts", "frequency": "14.062", "mode": "cw", "comments": "QRV", "callsign": "OK1XYZ" },
          { "timeStamp": "2026-05-01T10:20:00", "activatorCallsign": "sp6abc/p", "associationCode": "SP", "summitCode": "BZ-001",
            "summitDetails": "Śnieżka, 1603m, 10 pts", "frequency": "7.032", "mode": "cw", "comments": "", "callsign": "DL1AA" },
          { "timeStamp": "2026-05-01T10:10:00", "activatorCallsign": "HB9XX/P", "associationCode": "HB", "summitCode": "BE-010",
            "summitDetails": "Niesen", "frequency": "bad", "mode": "ssb", "comments": null, "callsign": "HB9YY" }
        ]
        """;

    /// <summary>
    /// Frequencies come as a string and as a number, and the third spot has no grid or location
    /// fields.
    /// </summary>
    private const string PotaSpots = """
        [
          { "activator": "K1ABC", "frequency": "14074", "mode": "FT8", "reference": "US-0001", "name": "Acadia",
            "locationDesc": "US-ME", "grid4": "FN54", "grid6": "FN54ab", "spotTime": "2026-05-01T09:00:00", "spotter": "W1X",
            "comments": "", "latitude": 44.3, "longitude": -68.2 },
          { "activator": "K2DEF", "frequency": 7074.5, "mode": "FT8", "reference": "US-0002", "name": "Park Two",
            "locationDesc": "US-NY", "grid4": "FN30", "grid6": null, "spotTime": "2026-05-01T09:30:00", "spotter": "W2X" },
          { "activator": "K3GHI", "frequency": "21074", "mode": "FT8", "reference": "US-0003", "name": "Park Three",
            "spotTime": "2026-05-01T09:15:00" }
        ]
        """;

    [Fact]
    public async Task SotaPotaRefreshReportsTheNewestSpotOfTheNewestStations()
    {
        using var server = new SpotServer();
        var service = new SotaPotaActivityService
        {
            SotaSpotsUrl = server.Url + "sota",
            PotaSpotsUrl = server.Url + "pota",
            MaximumStations = 2
        };
        SotaPotaActivityEventArgs? update = null;
        service.ActivityUpdated += (_, e) => update = e;
        service.ActivityFailed += (_, e) => Assert.Fail(e.Exception.ToString());

        await service.RefreshAsync();

        Assert.NotNull(update);
        // The two spots for one activator are merged regardless of case; the later spot wins, and
        // stations are ordered newest first.
        Assert.Equal(new[] { "sp6abc/p", "HB9XX/P" }, update.SotaSpots.Select(spot => spot.ActivatorCallsign));
        var summit = update.SotaSpots[0];
        Assert.Equal(RadioActivationProgram.Sota, summit.Program);
        Assert.Equal("SP/BZ-001", summit.Reference);
        // "7.032" in MHz becomes 7032 kHz.
        Assert.Equal(7032, summit.FrequencyKHz!.Value, 3);
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 10, 20, 0, TimeSpan.Zero), summit.SpotTimeUtc);
        Assert.Equal("DL1AA", summit.Spotter);
        // The frequency "bad" gives null, not an error.
        Assert.Null(update.SotaSpots[1].FrequencyKHz);

        // With MaximumStations at 2, the newest stations (09:30 and 09:15) are kept and the 09:00
        // one is dropped.
        Assert.Equal(new[] { "K2DEF", "K3GHI" }, update.PotaSpots.Select(spot => spot.ActivatorCallsign));
        var park = update.PotaSpots[0];
        Assert.Equal(RadioActivationProgram.Pota, park.Program);
        Assert.Equal(7074.5, park.FrequencyKHz);
        Assert.Equal("FN30", park.Grid);
        Assert.Equal("US-NY", park.LocationDescription);
        Assert.StartsWith("🏔 2 SOTA activations", update.TaskbarText);
    }

    [Fact]
    public async Task SotaPotaRefreshReportsAFailedFeedAsAnError()
    {
        using var server = new SpotServer();
        // The POTA path is unknown to SpotServer, so it answers 404, and the service reports an
        // HttpRequestException instead of an update.
        var service = new SotaPotaActivityService { SotaSpotsUrl = server.Url + "sota", PotaSpotsUrl = server.Url + "missing" };
        SotaPotaActivityErrorEventArgs? error = null;
        service.ActivityUpdated += (_, _) => Assert.Fail("No update expected.");
        service.ActivityFailed += (_, e) => error = e;

        await service.RefreshAsync();

        Assert.IsType<HttpRequestException>(error?.Exception);
    }

    [Fact]
    public void PowerScheduleEntryIsDueOnceAtItsTimeOnItsDay()
    {
        // 2026-05-04 is a Monday.
        var daily = new WindowsPowerScheduleEntry { Enabled = true, Time = "02:00" };
        // The interval from the previous check to this one crosses 02:00, so the entry is due; the
        // next interval begins after 02:00 and is not.
        Assert.True(daily.IsDue(new DateTime(2026, 5, 4, 1, 59, 50), new DateTime(2026, 5, 4, 2, 0, 10)));
        Assert.False(daily.IsDue(new DateTime(2026, 5, 4, 2, 0, 10), new DateTime(2026, 5, 4, 2, 0, 30)));
        // An entry without Enabled set is not due even when its time is crossed.
        Assert.False(new WindowsPowerScheduleEntry { Time = "02:00" }.IsDue(new DateTime(2026, 5, 4, 1, 59, 50), new DateTime(2026, 5, 4, 2, 0, 10)));

        var midnight = new WindowsPowerScheduleEntry { Enabled = true, Time = "00:00", Day = "Monday" };
        // A Monday entry at 00:00 is due only when the interval crosses the midnight that begins
        // Monday, not the one that ends it.
        Assert.True(midnight.IsDue(new DateTime(2026, 5, 3, 23, 59, 50), new DateTime(2026, 5, 4, 0, 0, 10)));
        Assert.False(midnight.IsDue(new DateTime(2026, 5, 4, 23, 59, 50), new DateTime(2026, 5, 5, 0, 0, 10)));
    }

    [Fact]
    public void TwoMetreKeywordDoesNotMatchTheTwelveToTenMetreBand()
    {
        var root = XElement.Parse("""
            <solardata>
              <calculatedconditions><band name="12m-10m" time="day">Good</band></calculatedconditions>
              <calculatedvhfconditions><phenomenon name="E-Skip" location="europe_6m">Band Closed</phenomenon></calculatedvhfconditions>
            </solardata>
            """);

        // "12m-10m" contains "2m", yet no match is found for the 2 m keywords; "6m" finds the
        // europe_6m phenomenon.
        Assert.Equal("", HamRadioBandPropagationService.FindVhfPhenomenon(root, new[] { "2m", "144mhz" }));
        Assert.Equal("Band Closed", HamRadioBandPropagationService.FindVhfPhenomenon(root, new[] { "6m" }));
    }

    [Fact]
    public void WeatherEventTimesAreReadInTheLocationsZone()
    {
        // A zone five hours ahead of this machine, so the PC clock and the location's clock differ.
        var offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow) + TimeSpan.FromHours(5);
        var locationNow = DateTime.UtcNow + offset;
        // Times are written as the location's local time without an offset, as the forecast gives
        // them.
        string Slot(int minutes) => JsonSerializer.Serialize(locationNow.AddMinutes(minutes).ToString("yyyy-MM-dd'T'HH:mm"));
        using var forecast = JsonDocument.Parse($$"""
            { "minutely_15": { "time": [{{Slot(-20)}}, {{Slot(31)}}], "precipitation": [2.0, 0.4], "weather_code": [63, 61] } }
            """);

        // The past slot at -20 min is skipped; the slot 31 min ahead is the next event, and the 29
        // to 31 range allows for time passing and rounding.
        var next = InternetEventTickerService.FindNextWeatherEvent(forecast.RootElement, (int)offset.TotalSeconds);

        Assert.NotNull(next);
        Assert.Equal(61, next.Value.Code);
        Assert.InRange(next.Value.Minutes, 29, 31);
    }

    /// <summary>Serves the two spot lists on a local port; any other path answers 404.</summary>
    private sealed class SpotServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public SpotServer()
        {
            // Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
            // bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        public string Url { get; }

        private async Task ServeAsync()
        {
            // Serves one request at a time until the listener stops.
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/sota" => SotaSpots,
                    "/pota" => PotaSpots,
                    _ => null
                };
                // An unknown path gets 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
