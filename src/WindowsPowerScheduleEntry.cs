namespace LandaLia
{
    /// <summary>One scheduled power action with an enabled flag, a time and a day-of-week.</summary>
    public class WindowsPowerScheduleEntry
    {
        public bool   Enabled { get; set; } = false;
        public string Time    { get; set; } = "00:00";
        public string Day     { get; set; } = "Daily";

        /// <summary>
        /// Returns a DayOfWeek name in its canonical casing, e.g. " monday " gives "Monday"; null,
        /// empty or unknown text gives "Daily".
        /// </summary>
        public static string NormalizeDay(string? value)
        {
            return System.Array.Find(System.Enum.GetNames<System.DayOfWeek>(),
                day => string.Equals(day, value?.Trim(), System.StringComparison.OrdinalIgnoreCase))
                ?? "Daily";
        }

        /// <summary>
        /// True when an enabled entry's time, on its day or on any day for "Daily", falls after
        /// <paramref name="after"/> and at or before <paramref name="upTo"/>. Only the latest
        /// such time up to upTo is looked at, so the span must be shorter than a day. An
        /// unreadable Time is never due.
        /// </summary>
        public bool IsDue(System.DateTime after, System.DateTime upTo)
        {
            if (!Enabled || !System.TimeSpan.TryParse(Time, out var time))
                return false;

            // Today's time, or yesterday's when today's is still ahead, so a span across midnight
            // still finds a time just before it.
            var due = upTo.Date + time;
            if (due > upTo)
                due = due.AddDays(-1);

            return due > after
                && (NormalizeDay(Day) == "Daily" || NormalizeDay(Day) == due.DayOfWeek.ToString());
        }
    }
}
