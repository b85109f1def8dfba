using System.Drawing;

namespace MelviRo.FlashUi;

/// <summary>
/// The colour set every hand-painted control of the flash window reads at paint time.
/// </summary>
public sealed class Palette
{
    public Color Background, Card, Input, Text, Muted, Accent, Border, Lines, Soft, Disabled, Warning, WarningFill;

    /// <summary>
    /// The light set for a background whose brightness is above one half, the dark set otherwise.
    /// The background itself is kept, so the window edge matches the owner it follows.
    /// </summary>
    public static Palette For(Color background)
    {
        Palette p = background.GetBrightness() > 0.5f ? Light() : Dark();
        p.Background = background;
        return p;
    }

    public static Palette Dark()
    {
        return Build(Color.FromArgb(14, 18, 23), Color.FromArgb(24, 31, 39), Color.FromArgb(10, 13, 17), Color.FromArgb(233, 238, 243),
            Color.FromArgb(147, 165, 182), Color.FromArgb(53, 192, 160), Color.FromArgb(42, 53, 64), Color.FromArgb(229, 185, 60));
    }

    public static Palette Light()
    {
        return Build(Color.FromArgb(237, 242, 248), Color.White, Color.FromArgb(247, 249, 252), Color.FromArgb(28, 45, 65),
            Color.FromArgb(83, 103, 126), Color.FromArgb(36, 88, 172), Color.FromArgb(197, 212, 232), Color.FromArgb(165, 69, 19));
    }

    /// <summary>
    /// The derived colours are blends of the given ones: Soft is the card 12 % toward the accent,
    /// Disabled the card 35 % toward the border, WarningFill the card 12 % toward the warning.
    /// </summary>
    public static Palette Build(Color background, Color card, Color input, Color text, Color muted, Color accent, Color border, Color warning)
    {
        return new Palette
        {
            Background = background, Card = card, Input = input, Text = text, Muted = muted, Accent = accent, Border = border, Warning = warning,
            Lines = Mix(border, card, 0.35), Soft = Mix(card, accent, 0.12), Disabled = Mix(card, border, 0.35), WarningFill = Mix(card, warning, 0.12)
        };
    }

    /// <summary>Linear per channel, opaque: from a to b by t (0 gives a, 1 gives b).</summary>
    public static Color Mix(Color a, Color b, double t)
    {
        return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
}
