/*
 * Persists TaskbarSettings as indented JSON in a settings.json file under a per-user application
 * data folder. Load and Save both run the settings' schedule normalization, so callers get six
 * restart and six shutdown entries either way. Errors in either method are written to Trace and
 * never thrown to the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Diagnostics;

namespace LandaLia
{
    public static class SettingsManager
    {
        private static readonly string Folder =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LandaLia");

        private static readonly string FilePath =
            Path.Combine(Folder, "settings.json");

        public static TaskbarSettings Load()
        {
            try
            {
                // A missing file, a JSON null, or any read or parse exception all fall through to
                // a new default instance below.
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);

                    var settings =
                        JsonSerializer.Deserialize<TaskbarSettings>(json);

                    if (settings != null)
                    {
                        settings.NormalizeWindowsPowerSchedules();
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SettingsManager.Load error: " + ex);
            }

            var fallback = new TaskbarSettings();
            fallback.NormalizeWindowsPowerSchedules();
            return fallback;
        }

        public static void Save(TaskbarSettings settings)
        {
            if (settings == null)
                return;

            try
            {
                Directory.CreateDirectory(Folder);

                // Normalizes the caller's instance in place before writing, so the saved JSON
                // already has six entries per schedule list.
                settings.NormalizeWindowsPowerSchedules();

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string json = JsonSerializer.Serialize(settings, options);

                // Writing to a sibling .tmp file first means a failed write leaves the existing
                // settings.json untouched; the overwriting move then replaces it.
                string temp = FilePath + ".tmp";

                File.WriteAllText(temp, json);

                File.Move(temp, FilePath, true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("SettingsManager.Save error: " + ex);
            }
        }

        public static string GetSettingsFilePath()
        {
            return FilePath;
        }
    }
}
