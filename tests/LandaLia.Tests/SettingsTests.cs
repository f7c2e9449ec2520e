/*
 * Saves TaskbarSettings through SettingsManager under the test root and loads them back, then
 * checks that unreadable or null files load as defaults.
 */
namespace LandaLia.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackWithNormalisedSchedules()
    {
        // The restart list holds a null entry and the shutdown list is null, to show what loading
        // makes of both.
        var settings = new TaskbarSettings
        {
            UseAnalogClock = true,
            SotaMaximumStations = 4,
            InternetScannerUserName = "SP6ABC",
            WindowsRestartSchedules = new List<WindowsPowerScheduleEntry>
            {
                new() { Enabled = true, Time = "07:53" },
                null!
            },
            WindowsShutdownSchedules = null!
        };

        SettingsManager.Save(settings);
        var loaded = SettingsManager.Load();

        Assert.StartsWith(TestEnvironment.Root, SettingsManager.GetSettingsFilePath());
        Assert.True(loaded.UseAnalogClock);
        Assert.Equal(4, loaded.SotaMaximumStations);
        Assert.Equal("SP6ABC", loaded.InternetScannerUserName);
        // The restart list comes back with six entries: the first keeps Enabled but its time reads
        // 08:00, and the second reads 06:00.
        Assert.Equal(6, loaded.WindowsRestartSchedules.Count);
        Assert.True(loaded.WindowsRestartSchedules[0].Enabled);
        Assert.Equal("08:00", loaded.WindowsRestartSchedules[0].Time);
        Assert.Equal("06:00", loaded.WindowsRestartSchedules[1].Time);
        // The null shutdown list loads with the times of the default shutdown schedules.
        Assert.Equal(
            TaskbarSettings.CreateDefaultShutdownSchedules().Select(entry => entry.Time),
            loaded.WindowsShutdownSchedules.Select(entry => entry.Time));
    }

    [Fact]
    public void BadSettingsFileGivesDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsManager.GetSettingsFilePath())!);
        // Malformed JSON and the literal null both give defaults: no analog clock, 10 stations and
        // six shutdown entries.
        foreach (var content in new[] { "{ not json", "null" })
        {
            File.WriteAllText(SettingsManager.GetSettingsFilePath(), content);
            var loaded = SettingsManager.Load();
            Assert.False(loaded.UseAnalogClock);
            Assert.Equal(10, loaded.SotaMaximumStations);
            Assert.Equal(6, loaded.WindowsShutdownSchedules.Count);
        }
    }
}
