/*
 * Builds a fixed table of named scope color styles from hex text, each giving line, fill,
 * background and grid colors, a fraction, an eight-color palette and a perspective flag. Every
 * entry is parsed once when the class is first used, so a malformed color string makes that first
 * use throw.
 */
namespace LandaLia;

internal static class RadioScopeStyles
{
    /// <summary>
    /// Prefixes "#" so six-digit text such as "9BE4FF" parses through the WPF converter as an
    /// opaque RRGGBB color.
    /// </summary>
    private static System.Windows.Media.Color C(string hex) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#" + hex);
    /// <summary>
    /// Splits on single spaces, so a doubled space would yield an empty token that fails
    /// conversion; each palette here has eight entries.
    /// </summary>
    private static System.Windows.Media.Color[] P(string hex) => hex.Split(' ').Select(C).ToArray();
    private static RadioScopeStyle S(string name, string line, string fill, string background, string grid,
        double fraction, string palette, bool perspective = false)
        => new(name, C(line), C(fill), C(background), C(grid), fraction, P(palette), perspective);
    /// <summary>
    /// Array order fixes each style's position, and only the fourth entry enables perspective.
    /// </summary>
    public static readonly RadioScopeStyle[] All =
    [
        S("Arctic Pulse", "9BE4FF", "004A9C", "000032", "364E8F", 0.48, "000016 00008C 004BFF 00DCFF 00FF78 FFFF00 FF5A00 FF0000"),
        S("Emerald Echo", "78FF91", "004228", "000032", "2D5C65", 0.60, "000023 0014AA 0082FF 00F5E6 A0FF00 FFF000 FF6400 FF0F0F"),
        S("Solar Tide", "FFEB69", "003D6D", "000916", "364E8F", 0.38, "00000C 001E64 0073C8 00E1BE 5FF541 FFDC00 FF5000 FF0023"),
        S("Neon Peaks 3D", "A5E9FF", "08456D", "030C1B", "305770", 0.36, "000414 042778 0063BE 00BEEA 54EDB4 D5F52D FFB42D FF3424", perspective: true),
        S("Deep Current", "60E9FF", "093B65", "020C20", "2D566F", 0.52, "01031C 061569 143ECE 008DEB 17DED9 9DF049 FFDD17 FF4A16"),
        S("Golden Horizon", "FFE758", "49420D", "071116", "354A52", 0.42, "020717 102568 124AC2 149EDA 23DDD0 C2E949 FFB92A FF422A"),
        S("Jade Storm", "66FFB5", "103F35", "02120F", "205A4B", 0.46, "020D11 052D39 00576A 008D90 27C8A9 A7E75D F6D62A FF662E"),
        S("Violet Nebula", "F6F7FF", "203572", "030516", "3C4276", 0.50, "000008 180B4C 4220A3 1D65DD 23C9F2 88F4B2 F5F04E FF5C29"),
        S("Amber Ember", "FFBF4B", "50300A", "130B05", "685136", 0.54, "000012 10206C 0049B5 008DE0 2BD5CC C6EE58 FFD332 FF531C"),
        S("Moonlight Drift", "F1F6FF", "183D67", "071322", "304962", 0.40, "000009 080E3A 192477 3F41BA 6D69D1 A4A3E5 E5D9A6 FFF18C")
    ];
}
