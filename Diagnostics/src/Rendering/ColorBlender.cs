/*
 * Blends each RGB channel linearly from one color toward another; the result is always fully
 * opaque.
 */
using System.Drawing;

namespace Rendering
{
  internal static class ColorBlender
  {
    public static Color Blend(Color from, Color to, double amount) => Color.FromArgb((int) (from.R + (to.R - from.R) * amount), (int) (from.G + (to.G - from.G) * amount), (int) (from.B + (to.B - from.B) * amount));
  }
}
