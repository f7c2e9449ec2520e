/*
 * Draws one split-flap style digit tile and animates changes to it. The constructor stacks a
 * rounded background, the digit text and two thin seam lines in one grid. When SetDigit animates,
 * the new character goes into the base text right away. A temporary top-half overlay then shows
 * the old character and flips down over it before it is removed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LandaLia;

internal sealed class SplitFlapDigit : Grid
{
    /// <summary>
    /// Base text that shows the current digit. It stays in place; only the overlay moves.
    /// </summary>
    private readonly TextBlock _digitText;
    private char _digit;

    public SplitFlapDigit(char digit)
    {
        _digit = digit;
        Width = 22;
        Height = 38;
        Margin = new Thickness(1, 0, 1, 0);
        ClipToBounds = true;

        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(4),
            Background = new LinearGradientBrush(Color.FromRgb(31, 43, 61), Color.FromRgb(9, 15, 25), 90),
            BorderBrush = new SolidColorBrush(Color.FromRgb(70, 119, 153)),
            BorderThickness = new Thickness(1),
        });

        _digitText = CreateDigitText(digit);
        Children.Add(_digitText);
        // These two 1-pixel lines are both centred vertically. The second one's top margin pushes
        // it slightly lower, so a faint highlight sits under the dark seam.
        Children.Add(new Rectangle { Height = 1, Fill = new SolidColorBrush(Color.FromArgb(220, 2, 6, 12)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, 0, 1, 0) });
        Children.Add(new Rectangle { Height = 1, Fill = new SolidColorBrush(Color.FromArgb(80, 158, 226, 255)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 2, 0) });
    }

    public void SetDigit(char value, bool animate)
    {
        // Setting the same character does nothing, so it never starts an animation.
        if (value == _digit) return;

        var previousDigit = _digit;
        _digit = value;
        // The new digit is written to the base text before the overlay is added. The overlay then
        // hides the new top half until it flips away.
        _digitText.Text = value.ToString();

        if (!animate) return;

        // Covers only the top half. The origin (0.5, 1) puts the scale pivot at the middle hinge.
        var fallingHalf = new Grid
        {
            Height = Height / 2,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(27, 39, 56)),
            RenderTransformOrigin = new Point(0.5, 1),
            RenderTransform = new ScaleTransform(1, 1),
            IsHitTestVisible = false,
        };

        var falling = CreateDigitText(previousDigit);
        // Full tile height inside a clipped half-height grid keeps the old glyph exactly where the
        // base text drew it.
        falling.Height = Height;
        falling.VerticalAlignment = VerticalAlignment.Top;
        fallingHalf.Children.Add(falling);
        // Z-index 10 keeps the flap above the seam lines.
        Panel.SetZIndex(fallingHalf, 10);
        Children.Add(fallingHalf);

        // ScaleY runs from 1 through 0 at the hinge to -1. The flap folds down mirrored over the
        // lower half, speeding up as it falls.
        var animation = new DoubleAnimation(1, -1, TimeSpan.FromMilliseconds(360))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        // Each call creates its own overlay and removes it on completion. Rapid changes therefore
        // stack overlays, and each one is cleaned up separately.
        animation.Completed += (_, _) => Children.Remove(fallingHalf);
        ((ScaleTransform)fallingHalf.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    private static TextBlock CreateDigitText(char digit)
    {
        return new TextBlock
        {
            Text = digit.ToString(),
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(0, 205, 255),
                BlurRadius = 5,
                ShadowDepth = 0,
                Opacity = 0.42,
            },
        };
    }
}
