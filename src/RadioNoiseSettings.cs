namespace LandaLia
{
    /// <summary>Settings for the radio noise effect, with the built-in default values.</summary>
    public sealed record RadioNoiseSettings(
        bool Enabled = false,
        double Strength = 0.5,
        double Impulses = 0.25,
        double VoiceBandHz = 4000,
        double NotchHz = 0,
        double Waterfall = 0.5);
}
