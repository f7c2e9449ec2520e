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
    }
}
