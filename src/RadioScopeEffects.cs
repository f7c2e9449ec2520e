using System.IO;
using System.Text.Json;

namespace LandaLia
{
    /// <summary>Optional cosmetic/behavior toggles for the radio scope display.</summary>
    internal sealed record RadioScopeEffects(
        bool Glow = false,
        bool Gradient = false,
        bool Peak = false,
        double Contrast = 1d,
        double LineWidth = 1d,
        int Style = 0,
        double FontScale = 1d)
    {
        /// <summary>%LocalAppData%\LandaLia\radio-scope.defaults.json</summary>
        internal static string DefaultPath => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LandaLia", "radio-scope.defaults.json");

        /// <summary>Parse the saved profile, falling back to the all-off defaults when the file
        /// doesn't exist or is malformed.</summary>
        public static RadioScopeEffects Load(string? path = null)
        {
            var fallback = new RadioScopeEffects(false, false, false, 1d, 1d, 0, 1d);
            try
            {
                var json = File.ReadAllText(path ?? DefaultPath);
                // A JSON literal null yields null, so the fallback is used; either way values are
                // clamped, e.g. Contrast 5 becomes 2.0, NaN becomes 1.
                var e = JsonSerializer.Deserialize<RadioScopeEffects>(json) ?? fallback;
                // Clamp at the load boundary: 0.5–2.0 / 1–3 / known styles / 1.0–2.0 are the legal ranges.
                return e with
                {
                    Contrast = Clamp(e.Contrast, 0.5, 2.0, 1d),
                    LineWidth = Clamp(e.LineWidth, 1.0, 3.0, 1d),
                    Style = System.Math.Clamp(e.Style, 0, RadioScopeStyles.All.Length - 1),
                    FontScale = Clamp(e.FontScale, 1.0, 2.0, 1d),
                };
            }
            catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException or JsonException)
            {
                // Only I/O, access and JSON errors land here; anything else propagates.
                return fallback;
            }
        }

        /// <summary>NaN/∞ fall back to the default; finite values are clamped to the range.</summary>
        private static double Clamp(double v, double min, double max, double fallback)
            => double.IsFinite(v) ? System.Math.Clamp(v, min, max) : fallback;

        /// <summary>Atomic write (temp + File.Move over) — a reader mid-save still picks up the
        /// previous profile rather than a truncated one.</summary>
        public void Save(string? path = null)
        {
            path ??= DefaultPath;
            // The first save creates the profile folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A unique temp name per save keeps concurrent saves apart, and sharing the target's
            // folder lets the move replace the file in one step.
            var temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Once the move succeeds the temp file is gone, so this only removes leftovers
                // from a failed write or move; the exception still propagates.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
