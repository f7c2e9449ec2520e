/*
 * Holds the user's taskbar options as plain properties whose initializers supply the values used
 * when the JSON omits them. NormalizeWindowsPowerSchedules keeps the two power schedule lists at
 * exactly six entries each: it rebuilds them from the stored entries and pads from the default
 * factories. SettingsManager calls it after loading and before saving. Schedule times are stored
 * as "HH:mm" strings snapped to quarter hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandaLia
{
    public class TaskbarSettings
    {
        public bool UseAnalogClock { get; set; } = false;

        public bool SkeletonClock { get; set; } = false;

        public int ClockPosition { get; set; } = 3;

        public bool ShowAskAI { get; set; } = true;

        public string SelectedAIProvider { get; set; } = "ChatGPT";

        public bool ShowMeetings { get; set; } = true;

        public bool ShowOnlyAcceptedMeetings { get; set; } = false;

        public bool ShowCpuAlerts { get; set; } = true;

        public bool CheckOutlookEmails { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_02 { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_06 { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_10 { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_14 { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_18 { get; set; } = true;

        [Obsolete("Use WindowsRestartSchedules instead.")]
        public bool AutoRestart_22 { get; set; } = true;

        public int OutlookCheckIntervalMinutes { get; set; } = 1;
        public int OutlookCalendarDaysAhead { get; set; } = 7;
        public int OutlookNewEmailNotyficationTime { get; set; } = 1;
        public int OutlookNewEmailNotyficationWords { get; set; } = 1;

        public bool EnableAntiScreenSaver { get; set; } = true;
        public bool ShowSocialMediaButtons { get; set; } = true;
        public bool ShowWeatherBanner { get; set; } = true;

        public bool EnableAutoHide { get; set; } = false;

        /// <summary>
        /// If the JSON sets this to null, the property stays null until normalization replaces it
        /// with the six defaults.
        /// </summary>
        public List<WindowsPowerScheduleEntry> WindowsRestartSchedules { get; set; } =
            CreateDefaultRestartSchedules();

        public List<WindowsPowerScheduleEntry> WindowsShutdownSchedules { get; set; } =
            CreateDefaultShutdownSchedules();

        public string AprsLocator { get; set; } = "JO80CS";
        public int AprsRadiusKm { get; set; } = 50;
        public int AprsRefreshMinutes { get; set; } = 3;

        public bool EnableAprsOnTaskbar { get; set; } = false;
        public bool EnableBandPropagation { get; set; } = false;
        public bool EnableHamRadioPropagation { get; set; } = true;

        public bool EnableSatellitePasses { get; set; } = false;

        public double SatelliteLatitude { get; set; } = 50.7200d;
        public double SatelliteLongitude { get; set; } = 16.0700d;
        public double SatelliteAltitudeMeters { get; set; } = 500d;
        public int SatelliteMinimumElevation { get; set; } = 10;

        public bool EnableSotaActivity { get; set; } = false;
        public int SotaRefreshMinutes { get; set; } = 2;
        public int SotaMaximumStations { get; set; } = 10;

        public bool RecordRtlTransmissionsToMp3 { get; set; } = false;

        public string InternetScannerUserName { get; set; } = "";
        public string InternetScannerDirectoryUrl { get; set; } = "https://scanner-directory.example";

        public bool EnableDxCluster { get; set; } = true;
        public int DxClusterMaximumSpots { get; set; } = 5;
        public int DxClusterRefreshMinutes { get; set; } = 3;
        public int DxClusterRotationSeconds { get; set; } = 25;



        /// <summary>
        /// Returns a new list on each call: six disabled restart slots four hours apart, starting
        /// at 02:00. NormalizeScheduleList indexes it by position, so it needs at least six
        /// entries.
        /// </summary>
        public static List<WindowsPowerScheduleEntry> CreateDefaultRestartSchedules()
        {
            return new List<WindowsPowerScheduleEntry>
            {
                new WindowsPowerScheduleEntry { Enabled = false, Time = "02:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "06:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "10:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "14:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "18:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "22:00" }
            };
        }

        /// <summary>
        /// Same shape as the restart defaults, with each slot an hour earlier, from 01:00 to 21:00.
        /// </summary>
        public static List<WindowsPowerScheduleEntry> CreateDefaultShutdownSchedules()
        {
            return new List<WindowsPowerScheduleEntry>
            {
                new WindowsPowerScheduleEntry { Enabled = false, Time = "01:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "05:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "09:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "13:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "17:00" },
                new WindowsPowerScheduleEntry { Enabled = false, Time = "21:00" }
            };
        }

        /// <summary>
        /// Replaces both lists with new objects rather than editing them, so any reference held to
        /// an old list or entry no longer reflects these settings.
        /// </summary>
        public void NormalizeWindowsPowerSchedules()
        {
            WindowsRestartSchedules = NormalizeScheduleList(
                WindowsRestartSchedules,
                CreateDefaultRestartSchedules());

            WindowsShutdownSchedules = NormalizeScheduleList(
                WindowsShutdownSchedules,
                CreateDefaultShutdownSchedules());
        }

        private static List<WindowsPowerScheduleEntry> NormalizeScheduleList(
            List<WindowsPowerScheduleEntry> schedules,
            List<WindowsPowerScheduleEntry> defaults)
        {
            var result = new List<WindowsPowerScheduleEntry>();

            // A null list yields only padding, giving the full default list.
            if (schedules != null)
            {
                foreach (var schedule in schedules)
                {
                    // Null entries are dropped, so later entries move up; for example, [A, null,
                    // B] keeps A and B in slots 0 and 1.
                    if (schedule == null)
                        continue;

                    result.Add(new WindowsPowerScheduleEntry
                    {
                        Enabled = schedule.Enabled,
                        Time = NormalizeTime(schedule.Time),
                        Day = WindowsPowerScheduleEntry.NormalizeDay(schedule.Day)
                    });

                    // Entries beyond the sixth are discarded.
                    if (result.Count >= 6)
                        break;
                }
            }

            // Padding takes the default at the same index, so a stored restart list of two entries
            // gains the defaults for slots 2 to 5, starting with 10:00 and 14:00. Padded entries
            // are given no Day, so they keep the initial Day value of a new
            // WindowsPowerScheduleEntry.
            while (result.Count < 6)
            {
                var source = defaults[result.Count];

                result.Add(new WindowsPowerScheduleEntry
                {
                    Enabled = source.Enabled,
                    Time = source.Time
                });
            }

            return result;
        }

        private static string NormalizeTime(string value)
        {
            // Blank or unparseable input becomes 00:00 rather than failing.
            if (string.IsNullOrWhiteSpace(value))
                return "00:00";

            if (!TimeSpan.TryParse(value, out var time))
                return "00:00";

            int hours = Math.Clamp(time.Hours, 0, 23);
            int minutes = time.Minutes;

            // Snaps minutes to the nearest quarter hour. For example, 7 gives 7/15≈0.47, rounded
            // to 0; 8 gives 0.53, rounded to 1, so 15; 53 gives 3.53, rounded to 4, so 60.
            int rounded = (int)Math.Round(minutes / 15.0, MidpointRounding.AwayFromZero) * 15;

            // A result of 60 carries into the hour, and hour 24 wraps to 0, so 09:53 becomes 10:00
            // and 23:53 becomes 00:00.
            if (rounded >= 60)
            {
                rounded = 0;
                hours++;

                if (hours >= 24)
                    hours = 0;
            }

            // Both fields are padded to two digits, so hours 7 and minutes 0 give 07:00.
            return $"{hours:00}:{rounded:00}";
        }
    }
}
