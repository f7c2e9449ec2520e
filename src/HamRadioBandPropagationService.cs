/*
 * Downloads a solar XML feed, reads the solar indices and per-band condition strings from it, and
 * turns them into a rotating list of colored status lines shown in a WPF TextBlock and an optional
 * Border. StartAsync shows loading text, runs one refresh, then starts two DispatcherTimers: one
 * downloads again every five minutes, the other moves the display forward by two messages every
 * ten seconds. RefreshAsync uses a one-slot semaphore to skip overlapping downloads. It parses
 * with ParseSolarData, builds text with BuildMessages, then swaps the shared message list on the
 * TextBlock's dispatcher. HF bands come from day or night band elements; 6 m, 2 m and 70 cm first
 * look for matching elements, then fall back to K, A and flux thresholds.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace LandaLia
{
    /// <summary>
    /// Downloads current solar/geomagnetic propagation data and displays short, practical
    /// operating estimates for HF, 50 MHz, 144 MHz and 432 MHz.
    ///
    /// The source is the public solarxml feed normally used by amateur radio propagation
    /// applications. Values are estimates, not a guarantee of each individual QSO.
    /// </summary>
    public sealed class HamRadioBandPropagationService : IDisposable
    {
        /// <summary>
        /// The feed is fetched as one whole string on every refresh and parsed in memory.
        /// </summary>
        private const string SolarDataUrl = "https://www.hamqsl.com/solarxml.php";

        /// <summary>
        /// Every visible text change goes here. Its Dispatcher is also used to move list updates
        /// and error text back onto the UI thread from RefreshAsync.
        /// </summary>
        private readonly TextBlock _textBlock;
        /// <summary>
        /// Only recolored when a border was passed in; a null border leaves all background handling
        /// out.
        /// </summary>
        private readonly Border? _border;
        /// <summary>
        /// Each tick advances the rotation through _messages by two entries.
        /// </summary>
        private readonly DispatcherTimer _messageTimer;
        /// <summary>
        /// Each tick starts a new download with the current cancellation token.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// One client for the service's lifetime, owned here and disposed in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Initial and maximum count are both 1. RefreshAsync waits on it with a zero timeout, so a
        /// refresh that overlaps a running one is skipped rather than queued.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Holds the last successful set of messages. It is only changed on the dispatcher, and a
        /// failed refresh leaves it as it was, so old data stays on screen.
        /// </summary>
        private readonly List<PropagationMessage> _messages = new List<PropagationMessage>();

        /// <summary>
        /// Replaced by each StartAsync. It is null before the first start and after Dispose; the
        /// refresh paths then fall back to CancellationToken.None.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;
        /// <summary>
        /// Index of the first of the two messages shown at once; ShowNextMessage moves it in steps
        /// of two.
        /// </summary>
        private int _currentMessageIndex = 0;
        /// <summary>
        /// Set once by Dispose. The dispatcher callbacks check it, because a refresh can still
        /// finish after disposal.
        /// </summary>
        private bool _disposed = false;

        private static readonly TimeSpan DataRefreshInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan MessageChangeInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The timers are created without an explicit dispatcher, so they tick on the dispatcher of
        /// the thread that runs this constructor. Nothing starts until StartAsync.
        /// </summary>
        public HamRadioBandPropagationService(TextBlock textBlock, Border? border = null)
        {
            _textBlock = textBlock ?? throw new ArgumentNullException(nameof(textBlock));
            _border = border;

            // When this 15-second limit elapses, HttpClient throws a TaskCanceledException while
            // the caller's token is not cancelled. That lands in the timeout catch in RefreshAsync
            // rather than the silent cancellation catch.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // ParseAdd throws if the value is not a valid product token, which would fail the
            // constructor.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("LordaLin/1.0");

            _messageTimer = new DispatcherTimer
            {
                Interval = MessageChangeInterval
            };

            _messageTimer.Tick += MessageTimer_Tick;

            _refreshTimer = new DispatcherTimer
            {
                Interval = DataRefreshInterval
            };

            _refreshTimer.Tick += RefreshTimer_Tick;
        }

        /// <summary>
        /// Can be called again to restart. It writes to the TextBlock directly before the first
        /// await, so it must run on the UI thread. Refresh failures are caught inside RefreshAsync,
        /// so awaiting this does not throw for network or parse errors.
        /// </summary>
        public async Task StartAsync()
        {
            ThrowIfDisposed();

            // Stopping first keeps the timers of an earlier start from ticking during the initial
            // download.
            StopTimers();

            // Cancels a download still running from a previous start before its token source is
            // disposed and replaced.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();

            // A fresh start always begins the rotation at the first band message.
            _currentMessageIndex = 0;

            SetLoadingMessage();

            // The timers start only after this first attempt, whether it succeeded or not.
            await RefreshAsync(_cancellationTokenSource.Token);

            // Dispose can run while the download is awaited; restarting the timers after that
            // would leave them running on a disposed service.
            if (_disposed)
            {
                return;
            }

            _messageTimer.Start();
            _refreshTimer.Start();
        }

        /// <summary>
        /// Cancels the current token but keeps its source. A RefreshNowAsync after Stop therefore
        /// uses an already cancelled token and ends silently until StartAsync creates a new one.
        /// </summary>
        public void Stop()
        {
            StopTimers();
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// A manual refresh shares the lock with the timer, so it does nothing when a download is
        /// already running.
        /// </summary>
        public async Task RefreshNowAsync()
        {
            ThrowIfDisposed();
            CancellationToken cancellationToken = _cancellationTokenSource?.Token ?? CancellationToken.None;
            await RefreshAsync(cancellationToken);
        }

        /// <summary>
        /// An async void event handler, so any exception escaping here would go to the dispatcher
        /// unhandled. RefreshAsync already catches its own errors; this catch is a second layer.
        /// </summary>
        private async void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                CancellationToken cancellationToken = _cancellationTokenSource?.Token ?? CancellationToken.None;
                await RefreshAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Trace.WriteLine("HamRadioBandPropagationService refresh timer error: " + exception);
            }
        }

        private void MessageTimer_Tick(object? sender, EventArgs e)
        {
            ShowNextMessage();
        }

        /// <summary>
        /// Runs the whole refresh: take the lock, download, parse, build messages, then swap them
        /// in on the UI thread. Every failure ends in a trace line and possibly the error text, so
        /// callers see no exception.
        /// </summary>
        private async Task RefreshAsync(CancellationToken cancellationToken)
        {
            bool lockTaken = false;

            try
            {
                // With a zero timeout this returns false at once when another refresh holds the
                // slot. That refresh leaves the display untouched.
                lockTaken = await _refreshLock.WaitAsync(0, cancellationToken);

                if (!lockTaken)
                {
                    return;
                }

                string xml = await _httpClient.GetStringAsync(SolarDataUrl, cancellationToken);
                // A cancellation that arrives just after the download finishes still stops the
                // update here.
                cancellationToken.ThrowIfCancellationRequested();

                // Malformed XML throws here and is handled by the general catch as a download
                // error.
                XDocument document = XDocument.Parse(xml);
                SolarPropagationData solarData = ParseSolarData(document);
                List<PropagationMessage> messages = BuildMessages(solarData);

                // An empty list is treated as a failure, so the messages on screen are never
                // replaced with nothing.
                if (messages.Count == 0)
                {
                    throw new InvalidOperationException("No propagation messages were created.");
                }

                // The swap runs on the TextBlock's dispatcher, the same thread the message timer
                // ticks on, so ShowNextMessage never reads _messages while it is being replaced.
                await _textBlock.Dispatcher.InvokeAsync(() =>
                {
                    if (_disposed)
                    {
                        return;
                    }

                    _messages.Clear();
                    _messages.AddRange(messages);

                    // The index survives refreshes so the rotation continues where it was. It is
                    // reset only if the new list is too short for it.
                    if (_currentMessageIndex < 0 || _currentMessageIndex >= _messages.Count)
                    {
                        _currentMessageIndex = 0;
                    }

                    ShowCurrentMessage();
                });
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (TaskCanceledException exception)
            {
                // Reached by the HttpClient timeout and other cancellations the filter above does
                // not take, because the caller's token was not cancelled.
                Trace.WriteLine("Propagation timeout: " + exception);
                // The error text appears only when nothing has been loaded yet; otherwise the
                // older messages stay visible.
                await ShowDownloadErrorAsync();
            }
            catch (HttpRequestException exception)
            {
                Trace.WriteLine("Propagation network error: " + exception);
                await ShowDownloadErrorAsync();
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Propagation download error: " + exception);
                await ShowDownloadErrorAsync();
            }
            finally
            {
                // Release only when WaitAsync actually granted the slot. A refresh that returned
                // early never took it, and releasing anyway would push the count past its maximum
                // of 1. Dispose does not wait for this refresh and disposes the lock, which then
                // needs no release.
                if (lockTaken && !_disposed)
                {
                    _refreshLock.Release();
                }
            }
        }

        /// <summary>
        /// Shows the unavailable text only while _messages is empty, so a failed refresh never
        /// hides data from an earlier success. Its own errors are traced and swallowed, because it
        /// runs inside RefreshAsync's catch blocks.
        /// </summary>
        private async Task ShowDownloadErrorAsync()
        {
            try
            {
                await _textBlock.Dispatcher.InvokeAsync(() =>
                {
                    if (_disposed)
                    {
                        return;
                    }

                    if (_messages.Count == 0)
                    {
                        SetErrorMessage("Propagation data unavailable");
                    }
                });
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Propagation UI error: " + exception);
            }
        }

        /// <summary>
        /// Looks for the first element named solardata at any depth, comparing local names without
        /// case or namespace. A numeric field that is missing or unreadable becomes 0, and a
        /// missing text field becomes empty.
        /// </summary>
        private static SolarPropagationData ParseSolarData(XDocument document)
        {
            XElement? root = document.Descendants()
                .FirstOrDefault(element => NameEquals(element, "solardata"));

            if (root == null)
            {
                throw new InvalidOperationException("The solardata XML element was not found.");
            }

            // Read once, so all nine HF bands use the same day or night half even if the clock
            // crosses the boundary during parsing.
            bool useDayConditions = IsCurrentlyDaytime();

            SolarPropagationData data = new SolarPropagationData
            {
                SolarFlux = ReadDouble(root, "solarflux"),
                Sunspots = ReadInt(root, "sunspots"),
                AIndex = ReadInt(root, "aindex"),
                KIndex = ReadInt(root, "kindex"),
                XRay = ReadString(root, "xray"),
                SolarWind = ReadDouble(root, "solarwind"),
                SignalNoise = ReadString(root, "signalnoise"),
                Updated = ReadString(root, "updated")
            };

            // Each list is tried in order, combined range name first. For 80 m, a day lookup tries
            // "160m-80m", "80m-40m" and "80m" with time="day", then the same three names at any
            // time.
            data.Band160Meters = FindBandCondition(root, new[] { "160m-80m", "160m" }, useDayConditions);
            data.Band80Meters = FindBandCondition(root, new[] { "160m-80m", "80m-40m", "80m" }, useDayConditions);
            data.Band40Meters = FindBandCondition(root, new[] { "80m-40m", "40m" }, useDayConditions);
            data.Band30Meters = FindBandCondition(root, new[] { "30m-20m", "30m" }, useDayConditions);
            data.Band20Meters = FindBandCondition(root, new[] { "30m-20m", "20m" }, useDayConditions);
            data.Band17Meters = FindBandCondition(root, new[] { "17m-15m", "17m" }, useDayConditions);
            data.Band15Meters = FindBandCondition(root, new[] { "17m-15m", "15m" }, useDayConditions);
            data.Band12Meters = FindBandCondition(root, new[] { "12m-10m", "12m" }, useDayConditions);
            data.Band10Meters = FindBandCondition(root, new[] { "12m-10m", "10m" }, useDayConditions);

            // These run after the fields above are filled in, because their fallback estimates
            // read KIndex, AIndex and SolarFlux from data.
            data.Band6Meters = FindSixMeterCondition(root, data);
            data.Band2Meters = FindTwoMeterCondition(root, data);
            data.Band70Centimeters = FindSeventyCentimeterCondition(root, data);

            return data;
        }

        /// <summary>
        /// Makes two passes over the accepted names: the first needs the name and the required time
        /// attribute to match, the second needs only the name. Earlier names win within each pass,
        /// and any exact time match beats every name-only match. With no match at all the result is
        /// "Unknown".
        /// </summary>
        private static string FindBandCondition(
            XElement root,
            IEnumerable<string> acceptedBandNames,
            bool useDayConditions)
        {
            string requiredTime = useDayConditions ? "day" : "night";

            // All band elements are collected again on every call, once per band.
            List<XElement> bandElements = root.Descendants()
                .Where(element => NameEquals(element, "band"))
                .ToList();

            foreach (string acceptedName in acceptedBandNames)
            {
                XElement? exactTimeMatch = bandElements.FirstOrDefault(band =>
                    AttributeEquals(band, "name", acceptedName) &&
                    AttributeEquals(band, "time", requiredTime));

                if (exactTimeMatch != null)
                {
                    // Whitespace-only element text comes back as "Unknown" rather than an empty
                    // string.
                    return NormalizeCondition(exactTimeMatch.Value);
                }
            }

            foreach (string acceptedName in acceptedBandNames)
            {
                XElement? nameOnlyMatch = bandElements.FirstOrDefault(band =>
                    AttributeEquals(band, "name", acceptedName));

                if (nameOnlyMatch != null)
                {
                    return NormalizeCondition(nameOnlyMatch.Value);
                }
            }

            return "Unknown";
        }

        /// <summary>
        /// A matching feed element takes precedence; otherwise the estimate comes from K and flux
        /// in this order. Flux 200 with K 3 fails the first test (K above 2) and passes the second,
        /// giving "Fair". Flux 150 with K 1 also gives "Fair", and flux 130 gives "Weak".
        /// </summary>
        private static string FindSixMeterCondition(XElement root, SolarPropagationData data)
        {
            string phenomenonCondition = FindVhfPhenomenon(
                root,
                new[] { "6m", "50mhz", "50 mhz", "sporadic-e", "sporadic e", "es" });

            if (!string.IsNullOrWhiteSpace(phenomenonCondition))
            {
                return phenomenonCondition;
            }

            // A K index of 6 or more closes the band whatever the flux is.
            if (data.KIndex >= 6)
            {
                return "Closed";
            }

            if (data.SolarFlux >= 180 && data.KIndex <= 2)
            {
                return "Good";
            }

            if (data.SolarFlux >= 140 && data.KIndex <= 3)
            {
                return "Fair";
            }

            return "Weak";
        }

        /// <summary>
        /// Checks the feed first, then uses K and A together. K 2 with A 8 gives "Normal"; K 3 with
        /// A 12 gives "Fair"; K 3 with A 16 or K 5 gives "Unstable". K 6 or more gives "Aurora
        /// possible", which ConvertConditionToLevel later maps to Aurora.
        /// </summary>
        private static string FindTwoMeterCondition(XElement root, SolarPropagationData data)
        {
            string phenomenonCondition = FindVhfPhenomenon(
                root,
                new[] { "2m", "144mhz", "144 mhz", "vhf", "tropo", "aurora" });

            if (!string.IsNullOrWhiteSpace(phenomenonCondition))
            {
                return phenomenonCondition;
            }

            if (data.KIndex >= 6)
            {
                return "Aurora possible";
            }

            if (data.KIndex <= 2 && data.AIndex <= 8)
            {
                return "Normal";
            }

            if (data.KIndex <= 3 && data.AIndex <= 15)
            {
                return "Fair";
            }

            return "Unstable";
        }

        /// <summary>
        /// Uses the same thresholds as the 2 m estimate. Because "tropo" is in both keyword lists,
        /// one element that mentions it can set both 2 m and 70 cm.
        /// </summary>
        private static string FindSeventyCentimeterCondition(XElement root, SolarPropagationData data)
        {
            string phenomenonCondition = FindVhfPhenomenon(
                root,
                new[] { "70cm", "70 cm", "430mhz", "430 mhz", "432mhz", "432 mhz", "uhf", "tropo" });

            if (!string.IsNullOrWhiteSpace(phenomenonCondition))
            {
                return phenomenonCondition;
            }

            if (data.KIndex >= 6)
            {
                return "Aurora possible";
            }

            if (data.KIndex <= 2 && data.AIndex <= 8)
            {
                return "Normal";
            }

            if (data.KIndex <= 3 && data.AIndex <= 15)
            {
                return "Fair";
            }

            return "Unstable";
        }

        /// <summary>
        /// Matching is a case-insensitive substring test over the name attribute, the location
        /// attribute and the element text together; a keyword never matches right after a digit,
        /// so "2m" does not match inside "12m-10m". The first element that matches and holds a
        /// non-empty condition wins.
        /// </summary>
        internal static string FindVhfPhenomenon(XElement root, IEnumerable<string> keywords)
        {
            // Blank keywords are dropped: an empty escaped keyword would leave a pattern that
            // matches at the start of any text.
            string[] normalizedKeywords = keywords
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .ToArray();

            // Evaluated lazily in document order and includes band elements, so HF band entries
            // are searched by keyword too.
            IEnumerable<XElement> phenomenonElements = root.Descendants()
                .Where(element => NameEquals(element, "phenomenon") || NameEquals(element, "band"));

            foreach (XElement element in phenomenonElements)
            {
                string name = element.Attribute("name")?.Value ?? string.Empty;
                string location = element.Attribute("location")?.Value ?? string.Empty;
                // element.Value joins the text of all descendants, so nested text takes part in
                // the match and in the returned condition.
                string elementText = $"{name} {location} {element.Value}";

                // Only a preceding digit blocks a match, so a keyword can still match after
                // letters or inside a longer word. The pattern is rebuilt for each keyword and
                // element.
                bool containsKeyword = normalizedKeywords.Any(
                    keyword => Regex.IsMatch(elementText, @"(?<!\d)" + Regex.Escape(keyword), RegexOptions.IgnoreCase));

                if (!containsKeyword)
                {
                    continue;
                }

                // The result is the element's whole text, not the matched part. An element with
                // empty text gives "Unknown", and the search moves on to the next element.
                string condition = NormalizeCondition(element.Value);

                if (!string.Equals(condition, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    return condition;
                }
            }

            // An empty string tells the Find*Condition callers there was no hit, so they fall back
            // to their index thresholds.
            return string.Empty;
        }

        /// <summary>
        /// Always builds 13 messages in a fixed order: nine HF bands, 6 m with HF wording, 2 m and
        /// 70 cm with VHF/UHF wording, then the solar summary. Display pairs follow this order.
        /// </summary>
        private static List<PropagationMessage> BuildMessages(SolarPropagationData data)
        {
            List<PropagationMessage> messages = new List<PropagationMessage>();

            messages.Add(CreateHfBandMessage("160 m", data.Band160Meters, "night and local contacts"));
            messages.Add(CreateHfBandMessage("80 m", data.Band80Meters, "regional and night DX"));
            messages.Add(CreateHfBandMessage("40 m", data.Band40Meters, "regional and worldwide DX"));
            messages.Add(CreateHfBandMessage("30 m", data.Band30Meters, "CW and digital DX"));
            messages.Add(CreateHfBandMessage("20 m", data.Band20Meters, "worldwide DX"));
            messages.Add(CreateHfBandMessage("17 m", data.Band17Meters, "long-distance DX"));
            messages.Add(CreateHfBandMessage("15 m", data.Band15Meters, "daytime DX"));
            messages.Add(CreateHfBandMessage("12 m", data.Band12Meters, "long-distance DX"));
            messages.Add(CreateHfBandMessage("10 m", data.Band10Meters, "long-distance DX"));
            messages.Add(CreateHfBandMessage("6 m / 50 MHz", data.Band6Meters, "estimated VHF opening"));
            messages.Add(CreateVhfUhfMessage("2 m / 144 MHz", data.Band2Meters, "local, repeater and VHF conditions"));
            messages.Add(CreateVhfUhfMessage("70 cm / 430 MHz", data.Band70Centimeters, "local, repeater and UHF conditions"));
            messages.Add(CreateSolarSummaryMessage(data));

            return messages;
        }

        /// <summary>
        /// The description is used only for the Excellent and Good wording; the other levels have
        /// fixed text. Unknown and any other value fall to the gray default.
        /// </summary>
        private static PropagationMessage CreateHfBandMessage(
            string band,
            string rawCondition,
            string description)
        {
            PropagationLevel level = ConvertConditionToLevel(rawCondition);

            switch (level)
            {
                case PropagationLevel.Excellent:
                    return new PropagationMessage(
                        "🟢 " + band + " OPEN · Excellent " + description,
                        Brushes.LightGreen,
                        "#193C28");

                case PropagationLevel.Good:
                    return new PropagationMessage(
                        "🟢 " + band + " Good · Strong " + description,
                        Brushes.LightGreen,
                        "#193C28");

                case PropagationLevel.Fair:
                    return new PropagationMessage(
                        "🟡 " + band + " Fair · Openings possible",
                        Brushes.Gold,
                        "#443B14");

                case PropagationLevel.Weak:
                    return new PropagationMessage(
                        "🟠 " + band + " Weak · Limited propagation",
                        Brushes.Orange,
                        "#493316");

                case PropagationLevel.Closed:
                    return new PropagationMessage(
                        "🔴 " + band + " Closed · Poor conditions",
                        Brushes.OrangeRed,
                        "#481D1D");

                case PropagationLevel.Aurora:
                    return new PropagationMessage(
                        "🟣 " + band + " · Aurora may support contacts",
                        Brushes.Violet,
                        "#352044");

                case PropagationLevel.Normal:
                    return new PropagationMessage(
                        "🔵 " + band + " Normal · Typical coverage",
                        Brushes.LightSkyBlue,
                        "#183348");

                case PropagationLevel.Unstable:
                    return new PropagationMessage(
                        "🟠 " + band + " Unstable · Variable conditions",
                        Brushes.Orange,
                        "#493316");

                default:
                    return new PropagationMessage(
                        "⚪ " + band + " · Condition unavailable",
                        Brushes.LightGray,
                        "#252525");
            }
        }

        /// <summary>
        /// Here the description appears only in the Normal wording, which is the usual result of
        /// the 2 m and 70 cm threshold fallback.
        /// </summary>
        private static PropagationMessage CreateVhfUhfMessage(
            string band,
            string rawCondition,
            string description)
        {
            PropagationLevel level = ConvertConditionToLevel(rawCondition);

            switch (level)
            {
                case PropagationLevel.Excellent:
                    return new PropagationMessage(
                        "🟢 " + band + " Enhanced · Excellent conditions",
                        Brushes.LightGreen,
                        "#193C28");

                case PropagationLevel.Good:
                    return new PropagationMessage(
                        "🟢 " + band + " Enhanced · Good conditions",
                        Brushes.LightGreen,
                        "#193C28");

                case PropagationLevel.Fair:
                    return new PropagationMessage(
                        "🟡 " + band + " Fair · Possible enhancement",
                        Brushes.Gold,
                        "#443B14");

                case PropagationLevel.Normal:
                    return new PropagationMessage(
                        "🔵 " + band + " Normal · " + description,
                        Brushes.LightSkyBlue,
                        "#183348");

                case PropagationLevel.Aurora:
                    return new PropagationMessage(
                        "🟣 " + band + " Aurora possible · Check activity",
                        Brushes.Violet,
                        "#352044");

                case PropagationLevel.Unstable:
                    return new PropagationMessage(
                        "🟠 " + band + " Unstable · Variable coverage",
                        Brushes.Orange,
                        "#493316");

                case PropagationLevel.Weak:
                    return new PropagationMessage(
                        "🟠 " + band + " Weak · Mostly local coverage",
                        Brushes.Orange,
                        "#493316");

                case PropagationLevel.Closed:
                    return new PropagationMessage(
                        "🔴 " + band + " Poor · No enhanced propagation",
                        Brushes.OrangeRed,
                        "#481D1D");

                default:
                    return new PropagationMessage(
                        "⚪ " + band + " · No propagation estimate",
                        Brushes.LightGray,
                        "#252525");
            }
        }

        /// <summary>
        /// For flux 152.0, K 2, A 7, SSN 110 and a non-empty Updated value, the text is "☀ SFI 152
        /// · K 2 · A 7 · SSN 110 · " followed by that value. Color depends only on K and A: K 2
        /// with A 12 fails the first test and gets the middle colors, and K 5 gets the last.
        /// </summary>
        private static PropagationMessage CreateSolarSummaryMessage(SolarPropagationData data)
        {
            string updatedText = string.IsNullOrWhiteSpace(data.Updated)
                ? string.Empty
                : " · " + data.Updated;

            string text =
                $"☀ SFI {FormatNumber(data.SolarFlux)} · " +
                $"K {data.KIndex} · A {data.AIndex} · SSN {data.Sunspots}" +
                updatedText;

            Brush foreground;
            string backgroundHex;

            if (data.KIndex <= 2 && data.AIndex <= 8)
            {
                foreground = Brushes.LightGreen;
                backgroundHex = "#193C28";
            }
            else if (data.KIndex <= 4 && data.AIndex <= 20)
            {
                foreground = Brushes.Gold;
                backgroundHex = "#443B14";
            }
            else
            {
                foreground = Brushes.OrangeRed;
                backgroundHex = "#481D1D";
            }

            return new PropagationMessage(text, foreground, backgroundHex);
        }

        /// <summary>
        /// Substring checks in a fixed order, where the first hit wins, so order decides
        /// overlapping words. "Aurora possible" gives Aurora before anything else is tested,
        /// "Enhanced" gives Good, and "Normal" gives Normal before the fair words are tried.
        /// "Unknown" contains none of the keywords and stays Unknown.
        /// </summary>
        private static PropagationLevel ConvertConditionToLevel(string condition)
        {
            if (string.IsNullOrWhiteSpace(condition))
            {
                return PropagationLevel.Unknown;
            }

            string normalized = condition.Trim().ToLowerInvariant();

            if (normalized.Contains("aurora"))
            {
                return PropagationLevel.Aurora;
            }

            if (normalized.Contains("excellent") ||
                normalized.Contains("open") ||
                normalized.Contains("strong") ||
                normalized.Contains("high"))
            {
                return PropagationLevel.Excellent;
            }

            if (normalized.Contains("good") ||
                normalized.Contains("enhanced"))
            {
                return PropagationLevel.Good;
            }

            if (normalized.Contains("normal") ||
                normalized.Contains("typical"))
            {
                return PropagationLevel.Normal;
            }

            if (normalized.Contains("fair") ||
                normalized.Contains("average") ||
                normalized.Contains("moderate"))
            {
                return PropagationLevel.Fair;
            }

            if (normalized.Contains("unstable") ||
                normalized.Contains("variable"))
            {
                return PropagationLevel.Unstable;
            }

            if (normalized.Contains("poor") ||
                normalized.Contains("weak") ||
                normalized.Contains("low"))
            {
                return PropagationLevel.Weak;
            }

            if (normalized.Contains("closed") ||
                normalized.Contains("bad") ||
                normalized.Contains("none"))
            {
                return PropagationLevel.Closed;
            }

            return PropagationLevel.Unknown;
        }

        /// <summary>
        /// Must run on the UI thread. It shows the message at the index and the one after it on two
        /// lines. Color and border come from the first message only, and the tooltip repeats the
        /// full text.
        /// </summary>
        private void ShowCurrentMessage()
        {
            if (_messages.Count == 0)
            {
                _textBlock.Text = "📡 Waiting for propagation data...";
                return;
            }

            if (_currentMessageIndex < 0 || _currentMessageIndex >= _messages.Count)
            {
                _currentMessageIndex = 0;
            }

            int firstIndex = _currentMessageIndex;

            int secondIndex = firstIndex + 1;
            // The second index wraps to the start. With a single message, both lines show that
            // same message.
            if (secondIndex >= _messages.Count)
            {
                secondIndex = 0;
            }

            PropagationMessage firstMessage = _messages[firstIndex];
            PropagationMessage secondMessage = _messages[secondIndex];

            _textBlock.Text = firstMessage.Text + Environment.NewLine + secondMessage.Text;
            _textBlock.ToolTip = _textBlock.Text;
            _textBlock.Foreground = firstMessage.Foreground;

            if (_border != null)
            {
                _border.Background = ConvertBrush(firstMessage.BackgroundHex);
            }
        }

        /// <summary>
        /// Steps by two and wraps to 0. With 13 messages the first index goes 0, 2, … 12; at 12 the
        /// second line wraps to message 0, so the summary appears with 160 m. The next step, 14,
        /// resets the index to 0.
        /// </summary>
        private void ShowNextMessage()
        {
            if (_disposed || _messages.Count == 0)
            {
                return;
            }

            _currentMessageIndex += 2;

            if (_currentMessageIndex >= _messages.Count)
            {
                _currentMessageIndex = 0;
            }

            ShowCurrentMessage();
        }

        private void SetLoadingMessage()
        {
            _textBlock.Text = "📡 Loading current propagation conditions...";
            _textBlock.Foreground = Brushes.LightGray;
            _textBlock.ToolTip = "Downloading current radio propagation data.";

            if (_border != null)
            {
                _border.Background = ConvertBrush("#252525");
            }
        }

        private void SetErrorMessage(string message)
        {
            _textBlock.Text = "⚠ " + message;
            _textBlock.Foreground = Brushes.Gold;
            _textBlock.ToolTip = "The application could not download current propagation data.";

            if (_border != null)
            {
                _border.Background = ConvertBrush("#443B14");
            }
        }

        /// <summary>
        /// Uses the machine's local clock: hours 7 through 18 count as day, and 19:00 to 06:59 as
        /// night.
        /// </summary>
        private static bool IsCurrentlyDaytime()
        {
            int hour = DateTime.Now.Hour;
            return hour >= 7 && hour < 19;
        }

        private static string NormalizeCondition(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unknown";
            }

            return value.Trim();
        }

        /// <summary>
        /// Takes the first element with that local name at any depth under root, in document order;
        /// a missing element gives an empty string.
        /// </summary>
        private static string ReadString(XElement root, string elementName)
        {
            XElement? element = root.Descendants()
                .FirstOrDefault(item => NameEquals(item, elementName));

            return element?.Value.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Commas become dots so "152,3" parses as 152.3. Anything unparsable becomes 0, and a flux
        /// of 0 makes the 6 m fallback "Weak" unless K is 6 or more.
        /// </summary>
        private static double ReadDouble(XElement root, string elementName)
        {
            string value = ReadString(root, elementName);
            value = value.Replace(",", ".", StringComparison.Ordinal);

            if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double result))
            {
                return 0;
            }

            return result;
        }

        /// <summary>
        /// "3" parses directly. "3.67" fails the integer parse, is read as a double and rounded to
        /// 4; Math.Round uses banker's rounding, so 2.5 becomes 2. A value too large for int makes
        /// Convert.ToInt32 throw, and the refresh then fails as a download error. Missing values
        /// become 0, and K 0 with A 0 reads as quiet conditions.
        /// </summary>
        private static int ReadInt(XElement root, string elementName)
        {
            string value = ReadString(root, elementName);

            if (int.TryParse(
                value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int result))
            {
                return result;
            }

            if (double.TryParse(
                value.Replace(",", ".", StringComparison.Ordinal),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double decimalResult))
            {
                return Convert.ToInt32(Math.Round(decimalResult));
            }

            return 0;
        }

        /// <summary>
        /// Compares only the local name, so namespaces and letter case are ignored.
        /// </summary>
        private static bool NameEquals(XElement element, string name)
        {
            return string.Equals(element.Name.LocalName, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing attribute gives null, which never equals the non-null names and times passed
        /// in here.
        /// </summary>
        private static bool AttributeEquals(XElement element, string attributeName, string expectedValue)
        {
            string? attributeValue = element.Attribute(attributeName)?.Value;

            return string.Equals(
                attributeValue,
                expectedValue,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Values within 0.01 of a whole number print without decimals, so 151.996 becomes "152".
        /// Others get one decimal place, so 152.34 becomes "152.3".
        /// </summary>
        private static string FormatNumber(double number)
        {
            if (Math.Abs(number - Math.Round(number)) < 0.01)
            {
                return Math.Round(number).ToString(CultureInfo.InvariantCulture);
            }

            return number.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A new converter is made for each call. Any string it cannot turn into a Brush gives
        /// Transparent instead of throwing.
        /// </summary>
        private static Brush ConvertBrush(string hexColor)
        {
            try
            {
                object? brush = new BrushConverter().ConvertFromString(hexColor);

                if (brush is Brush typedBrush)
                {
                    return typedBrush;
                }

                return Brushes.Transparent;
            }
            catch
            {
                return Brushes.Transparent;
            }
        }

        private void StopTimers()
        {
            _messageTimer.Stop();
            _refreshTimer.Stop();
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(HamRadioBandPropagationService));
            }
        }

        /// <summary>
        /// Safe to call twice because of the flag check. It does not wait for a running refresh.
        /// That refresh sees _disposed in its dispatcher callbacks and does not release the
        /// disposed semaphore.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before anything is torn down, so callbacks that run during the rest of Dispose
            // already return early.
            _disposed = true;

            StopTimers();

            // Detaching the handlers means a tick that is already queued does nothing.
            _messageTimer.Tick -= MessageTimer_Tick;
            _refreshTimer.Tick -= RefreshTimer_Tick;

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            _httpClient.Dispose();
            _refreshLock.Dispose();

            _messages.Clear();
        }

        /// <summary>
        /// A mutable holder filled by ParseSolarData. The band strings start as "Unknown" and are
        /// then overwritten with raw feed text, a derived estimate or "Unknown" again.
        /// </summary>
        private sealed class SolarPropagationData
        {
            public double SolarFlux { get; set; }

            public int Sunspots { get; set; }

            public int AIndex { get; set; }

            public int KIndex { get; set; }

            public string XRay { get; set; } = string.Empty;

            public double SolarWind { get; set; }

            public string SignalNoise { get; set; } = string.Empty;

            public string Updated { get; set; } = string.Empty;

            public string Band160Meters { get; set; } = "Unknown";

            public string Band80Meters { get; set; } = "Unknown";

            public string Band40Meters { get; set; } = "Unknown";

            public string Band30Meters { get; set; } = "Unknown";

            public string Band20Meters { get; set; } = "Unknown";

            public string Band17Meters { get; set; } = "Unknown";

            public string Band15Meters { get; set; } = "Unknown";

            public string Band12Meters { get; set; } = "Unknown";

            public string Band10Meters { get; set; } = "Unknown";

            public string Band6Meters { get; set; } = "Unknown";

            public string Band2Meters { get; set; } = "Unknown";

            public string Band70Centimeters { get; set; } = "Unknown";
        }

        /// <summary>
        /// Immutable. The background is kept as a hex string and turned into a brush by
        /// ConvertBrush each time it is displayed.
        /// </summary>
        private sealed class PropagationMessage
        {
            public PropagationMessage(string text, Brush foreground, string backgroundHex)
            {
                Text = text;
                Foreground = foreground;
                BackgroundHex = backgroundHex;
            }

            public string Text { get; }

            public Brush Foreground { get; }

            public string BackgroundHex { get; }
        }

        /// <summary>
        /// Unknown is first, so it is the enum's default value.
        /// </summary>
        private enum PropagationLevel
        {
            Unknown,
            Excellent,
            Good,
            Fair,
            Normal,
            Weak,
            Closed,
            Aurora,
            Unstable
        }
    }
}
