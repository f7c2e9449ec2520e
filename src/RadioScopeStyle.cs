/*
 * Groups a name, WPF colours, a palette and display settings into one record value.
 */
using System.Windows.Media;
namespace LandaLia
{
    /// <summary>
    /// Perspective is false unless a caller passes it.
    /// </summary>
    internal sealed record RadioScopeStyle( string Name, Color Line, Color Fill, Color Background, Color Grid, double SpectrumFraction, Color[] Palette, bool Perspective = false );
}
