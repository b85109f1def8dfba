/*
 * Shared drawing helpers for custom-rendered controls: theme resource lookups with a magenta
 * fallback, colour arithmetic, WCAG-style contrast selection, and text layout. FormattedText
 * objects are cached in a dictionary with first-in-first-out eviction, plus a second cache of
 * per-size digit widths built on top of it. MeasureTextWidth and DrawSpacedText step through
 * characters with the same advances, so the measured width matches the drawn width, and every
 * digit takes the width of the widest digit. The caches are static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
namespace Diagnostics;

internal static class RenderHelpers
{
    /// <summary>
    /// Resolves the key for the control's current theme variant. A missing key, or a value that is
    /// not a brush, returns magenta instead of throwing, so the gap shows up on screen.
    /// </summary>
    public static IBrush FindBrushResource(Control control, string key)
    {
        if (control.TryFindResource((object)key, ((StyledElement)control).ActualThemeVariant, out object value) && value is IBrush result)
        {
            return result;
        }
        return Brushes.Magenta;
    }

    /// <summary>
    /// Gradient or other non-solid brushes also give magenta, because only a solid brush has a
    /// single colour.
    /// </summary>
    public static Color FindColorResource(Control control, string key)
    {
        if (!(FindBrushResource(control, key) is ISolidColorBrush solidColorBrush))
        {
            return Colors.Magenta;
        }
        return solidColorBrush.Color;
    }

    /// <summary>
    /// Alpha runs from 0 to 1 and is scaled to a byte with Math.Round. For example, 0.5 gives
    /// 127.5, which rounds to 128.
    /// </summary>
    public static IBrush CreateBrushWithAlpha(Color color, double alpha)
    {
        return new SolidColorBrush(Color.FromArgb((byte)Math.Round(255.0 * alpha), color.R, color.G, color.B));
    }

    /// <summary>
    /// Clamps the integer alpha and keeps the RGB channels, so 300 becomes 255 and -5 becomes 0.
    /// </summary>
    public static Color WithAlpha(Color color, int alpha)
    {
        return Color.FromArgb((byte)Math.Max(0, Math.Min(255, alpha)), color.R, color.G, color.B);
    }

    public static IBrush ToBrush(Color color)
    {
        return new SolidColorBrush(color);
    }

    /// <summary>
    /// Interpolates each channel linearly, truncating toward zero, and the result is always opaque.
    /// For example, R going from 0 to 200 at an amount of 0.25 gives 50.
    /// </summary>
    public static Color BlendColors(Color from, Color to, double amount)
    {
        return Color.FromRgb((byte)(from.R + (to.R - from.R) * amount), (byte)(from.G + (to.G - from.G) * amount), (byte)(from.B + (to.B - from.B) * amount));
    }

    /// <summary>
    /// Any variant other than Dark counts as light, including Default and custom variants.
    /// </summary>
    public static bool IsLightTheme(Control control)
    {
        return ((StyledElement)control).ActualThemeVariant != ThemeVariant.Dark;
    }

    /// <summary>
    /// Under a light theme, only the two colours currently resolved for the BDd and BDE keys are
    /// swapped, for the BDf and BDG colours. Every other colour, and every colour under Dark, is
    /// returned unchanged.
    /// </summary>
    public static Color AdaptForTheme(Control control, Color color)
    {
        if (!IsLightTheme(control))
        {
            return color;
        }
        if (color == FindColorResource(control, Resources.UiText.BDd()))
        {
            return FindColorResource(control, Resources.UiText.BDf());
        }
        if (color == FindColorResource(control, Resources.UiText.BDE()))
        {
            return FindColorResource(control, Resources.UiText.BDG());
        }
        return color;
    }

    /// <summary>
    /// Compares the contrast ratio of white against the fixed dark colour, and returns the one with
    /// the higher ratio. A tie goes to white. For black input, white scores 21 and dark scores
    /// below 1, so the result is white. For white input, white scores 1, so the result is dark.
    /// </summary>
    public static Color GetContrastingColor(Color color)
    {
        double luminance = RelativeLuminance(color);
        Color dark = Color.FromRgb(15, 23, 28);
        if (!(1.05 / (luminance + 0.05) >= (luminance + 0.05) / (RelativeLuminance(dark) + 0.05)))
        {
            return dark;
        }
        return Colors.White;
    }

    /// <summary>
    /// sRGB / Rec. 709 luminance weights. They sum to 1, so the result runs from 0 for black to 1
    /// for white.
    /// </summary>
    private static double RelativeLuminance(Color color)
    {
        return 0.2126 * Linearize(color.R) + 0.7152 * Linearize(color.G) + 0.0722 * Linearize(color.B);
    }

    /// <summary>
    /// Undoes the sRGB transfer curve. For example, channel 10 gives 0.039, which is under the
    /// 0.04045 threshold and so takes the linear branch (0.039 / 12.92).
    /// </summary>
    private static double Linearize(int channel)
    {
        double value = (double)channel / 255.0;
        if (!(value <= 0.04045))
        {
            return Math.Pow((value + 0.055) / 1.055, 2.4);
        }
        return value / 12.92;
    }

    /// <summary>
    /// Not cached, so every call allocates. Null text and null family get fallbacks, and sizes
    /// below 1 are raised to 1.
    /// </summary>
    public static FormattedText CreateFormattedText(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal, FontFamily family = null, FontStretch stretch = FontStretch.Normal)
    {
        return new FormattedText(text ?? Resources.UiText.Empty2(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(family ?? DefaultFont, FontStyle.Normal, weight, stretch), Math.Max(1.0, size), brush);
    }

    public static readonly FontFamily DefaultFont = FontFamily.Default;

    public static readonly FontFamily AltFont = new FontFamily(Resources.UiText.BdF());

    /// <summary>
    /// Upper bound on the number of entries kept in _chuDaDo.
    /// </summary>
    private const int GIOI_HAN_CHU = 1024;

    private static readonly Dictionary<TextCacheKey, FormattedText> _chuDaDo = new Dictionary<TextCacheKey, FormattedText>();

    /// <summary>
    /// Keys in insertion order. A cache hit does not move its key, so eviction drops the oldest
    /// insertion, not the least recently used.
    /// </summary>
    private static readonly Queue<TextCacheKey> _thuTuChu = new Queue<TextCacheKey>();

    internal static int CachedTextCount => _chuDaDo.Count;

    /// <summary>
    /// Family and size are normalised before the key is built, so a null family and DefaultFont
    /// share an entry. Brushes that are not solid, or that have a transform, skip the cache and get
    /// a new object on every call. Every caller with an equal key gets back the same FormattedText
    /// instance.
    /// </summary>
    internal static FormattedText GetCachedFormattedText(string text, double size, IBrush brush, FontWeight weight = FontWeight.Normal, FontFamily family = null, double maxWidth = 0.0)
    {
        TextParams r = new TextParams
        {
            Text = text,
            FontSize = size,
            Brush = brush,
            FontWeight = weight,
            FontFamily = family,
            rong = maxWidth
        };
        r.FontFamily = r.FontFamily ?? DefaultFont;
        r.FontSize = Math.Max(1.0, r.FontSize);
        if (!(r.Brush is ISolidColorBrush solidColorBrush) || r.Brush.Transform != null)
        {
            // Passing null makes BuildFormattedText fall back to the caller's own brush.
            return BuildFormattedText((IBrush)null, ref r);
        }
        // The key stores colour and opacity, not the brush instance, so different brush objects
        // with equal values share an entry.
        TextCacheKey key = new TextCacheKey(r.Text ?? Resources.UiText.Empty2(), r.FontSize, r.FontWeight, r.FontFamily, solidColorBrush.Color, ((IBrush)solidColorBrush).Opacity, r.rong);
        if (_chuDaDo.TryGetValue(key, out FormattedText value))
        {
            return value;
        }
        // The cached text gets an immutable brush built from those stored values.
        FormattedText formattedText = BuildFormattedText((IBrush)new ImmutableSolidColorBrush(solidColorBrush.Color, ((IBrush)solidColorBrush).Opacity), ref r);
        // Eviction happens before the add, so the count never goes above GIOI_HAN_CHU. Keys are
        // added only after a miss, so each key appears in the queue exactly once.
        if (_chuDaDo.Count >= GIOI_HAN_CHU)
        {
            _chuDaDo.Remove(_thuTuChu.Dequeue());
        }
        _thuTuChu.Enqueue(key);
        _chuDaDo.Add(key, formattedText);
        return formattedText;
    }

    /// <summary>
    /// Width is raised to at least 1, so this path always gets single-line ellipsis trimming. A
    /// value of 0 would otherwise mean no limit.
    /// </summary>
    public static FormattedText CreateFormattedTextAtWidth(string text, double size, IBrush brush, double maxWidth, FontWeight weight = FontWeight.Normal, FontFamily family = null)
    {
        return GetCachedFormattedText(text, size, brush, weight, family, Math.Max(1.0, maxWidth));
    }

    public static void DrawTextCentered(DrawingContext context, FormattedText text, Point center)
    {
        context.DrawText(text, new Point(center.X - text.Width / 2.0, center.Y - text.Height / 2.0));
    }

    /// <summary>
    /// Draws nothing for empty text or bounds under one unit in either dimension. The text is
    /// trimmed to the bounds width and centred vertically.
    /// </summary>
    public static void DrawAlignedText(DrawingContext context, string text, double size, IBrush brush, Rect bounds, HorizontalAlign align, FontWeight weight = FontWeight.Normal, FontFamily family = null)
    {
        if (!(bounds.Width < 1.0 || bounds.Height < 1.0) && !string.IsNullOrEmpty(text))
        {
            FormattedText formattedText = CreateFormattedTextAtWidth(text, size, brush, bounds.Width, weight, family);
            double x;
            switch (align)
            {
                // Covers Center and any other value.
                default:
                    x = bounds.X + (bounds.Width - formattedText.Width) / 2.0;
                    break;
                case HorizontalAlign.Trai:
                    x = bounds.X;
                    break;
                case HorizontalAlign.Phai:
                    x = bounds.Right - formattedText.Width;
                    break;
            }
            context.DrawText(formattedText, new Point(x, bounds.Y + (bounds.Height - formattedText.Height) / 2.0));
        }
    }

    /// <summary>
    /// Zero degrees points along +X. Because Avalonia's y axis points down, positive angles turn
    /// clockwise on screen. For example, 90° gives (cx, cy + r).
    /// </summary>
    public static Point PointOnCircle(Point center, double radius, double angleDegrees)
    {
        double radians = angleDegrees * Math.PI / 180.0;
        return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
    }

    public static StreamGeometry CreateArcGeometry(Point center, double radius, double startAngle, double endAngle)
    {
        StreamGeometry streamGeometry = new StreamGeometry();
        using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
        {
            streamGeometryContext.BeginFigure(PointOnCircle(center, radius, startAngle), isFilled: false);
            // Flags the large arc when the span is over 180°. For example, going from 135 to 405
            // spans 270° and draws three quarters of the circle clockwise.
            streamGeometryContext.ArcTo(PointOnCircle(center, radius, endAngle), new Size(radius, radius), 0.0, endAngle - startAngle > 180.0, SweepDirection.Clockwise);
            streamGeometryContext.EndFigure(isClosed: false);
        }
        return streamGeometry;
    }

    public static void DrawFilledBorder(DrawingContext context, Rect rect, Color fill, Color stroke, double radius)
    {
        context.DrawRectangle(ToBrush(fill), (IPen)null, rect, radius, radius);
        // Pulls the 1-unit stroke in by half its width so it lies inside rect. The radius shrinks
        // by the same amount, with a floor of 0, so the outline stays concentric with the fill.
        context.DrawRectangle((IBrush)null, new Pen(ToBrush(stroke), 1.0), rect.Deflate(0.5), Math.Max(0.0, radius - 0.5), Math.Max(0.0, radius - 0.5));
    }

    public static void DrawDashedBorder(DrawingContext context, Rect rect, Color fill, Color stroke, double radius)
    {
        context.DrawRectangle(ToBrush(fill), (IPen)null, rect, radius, radius);
        // Same as DrawFilledBorder, except the outline uses 3-on, 3-off dashes.
        context.DrawRectangle((IBrush)null, new Pen(ToBrush(stroke), 1.0, new DashStyle(new double[2] { 3.0, 3.0 }, 0.0)), rect.Deflate(0.5), Math.Max(0.0, radius - 0.5), Math.Max(0.0, radius - 0.5));
    }

    /// <summary>
    /// Digit widths keyed by size, weight and family. This map is cleared completely, not trimmed,
    /// once it reaches 128 entries.
    /// </summary>
    private static readonly Dictionary<string, double[]> _rongSo = new Dictionary<string, double[]>();

    /// <summary>
    /// Slots 0–9 hold each digit's width and slot 10 holds the widest one. The widths are measured
    /// through the text cache with a solid black brush, because colour does not change width and a
    /// solid brush keeps these lookups cacheable.
    /// </summary>
    private static double[] GetDigitWidths(double size, FontWeight weight, FontFamily family)
    {
        string[] parts = new string[5]
        {
            size.ToString(Resources.UiText.yI(), CultureInfo.InvariantCulture),
            Resources.UiText.ah(),
            ((int)weight).ToString(),
            Resources.UiText.ah(),
            family?.ToString()
        };
        string key = string.Concat(parts);
        if (_rongSo.TryGetValue(key, out double[] value))
        {
            return value;
        }
        value = new double[11];
        for (int i = 0; i < 10; i++)
        {
            value[i] = GetCachedFormattedText(i.ToString(), size, Brushes.Black, weight, family, 0.0).WidthIncludingTrailingWhitespace;
            // Running maximum, so after the loop slot 10 holds the widest digit.
            value[10] = Math.Max(value[10], value[i]);
        }
        if (_rongSo.Count >= 128)
        {
            _rongSo.Clear();
        }
        _rongSo[key] = value;
        return value;
    }

    /// <summary>
    /// Every digit reports the widest-digit width, so numbers keep the same width as their values
    /// change. All other characters are measured one by one.
    /// </summary>
    private static double MeasureCharWidth(char ch, double size, FontWeight weight, FontFamily family, double[] digitWidths)
    {
        if (ch >= '0' && ch <= '9')
        {
            return digitWidths[10];
        }
        return GetCachedFormattedText(ch.ToString(), size, Brushes.Black, weight, family, 0.0).WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// Adds up the per-character advances that DrawSpacedText uses. Kerning is ignored, and
    /// DigitFont is the default family.
    /// </summary>
    public static double MeasureTextWidth(string text, double size, FontWeight weight, FontFamily family = null)
    {
        family = family ?? DigitFont;
        double[] digitWidths = GetDigitWidths(size, weight, family);
        double width = 0.0;
        string value = text ?? Resources.UiText.Empty2();
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            width += MeasureCharWidth(ch, size, weight, family, digitWidths);
        }
        return width;
    }

    public static readonly FontFamily DigitFont = new FontFamily(Resources.UiText.BdF());

    /// <summary>
    /// Line height is taken from one fixed sample string, so it does not depend on the text being
    /// drawn.
    /// </summary>
    public static double MeasureLineHeight(double size, FontWeight weight, FontFamily family = null)
    {
        return GetCachedFormattedText(Resources.UiText.nP(), size, Brushes.Black, weight, family ?? DigitFont, 0.0).Height;
    }

    /// <summary>
    /// Moves x by the same advances that MeasureTextWidth adds up. Spaces move x without drawing
    /// anything.
    /// </summary>
    public static void DrawSpacedText(DrawingContext context, string text, double size, IBrush brush, double x, double y, FontWeight weight, FontFamily family = null)
    {
        family = family ?? DigitFont;
        double[] digitWidths = GetDigitWidths(size, weight, family);
        string value = text ?? Resources.UiText.Empty2();
        for (int i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            double advance = MeasureCharWidth(ch, size, weight, family, digitWidths);
            if (ch != ' ')
            {
                // Characters above U+2000, except the em dash, are drawn in DefaultFont. Their
                // advance is still measured in family.
                bool useDefaultFont = (ch > '\u2000' && ch != '\u00b7' && ch != '\u2014');
                FormattedText formattedText = GetCachedFormattedText(ch.ToString(), size, brush, weight, useDefaultFont ? DefaultFont : family, 0.0);
                // Centres each digit in the widest-digit cell. For example, with a cell of 8 and a
                // glyph of 5, the offset is 1.5.
                double offset = ((ch >= '0' && ch <= '9') ? ((digitWidths[10] - formattedText.WidthIncludingTrailingWhitespace) / 2.0) : 0.0);
                context.DrawText(formattedText, new Point(x + offset, y));
            }
            x += advance;
        }
    }

    /// <summary>
    /// A positive rong limits the text to one line of that width with character ellipsis. Zero
    /// leaves the width unlimited.
    /// </summary>
    private static FormattedText BuildFormattedText([Optional][DefaultParameterValue(null)] IBrush brush, ref TextParams parameters)
    {
        FormattedText formattedText = CreateFormattedText(parameters.Text, parameters.FontSize, brush ?? parameters.Brush, parameters.FontWeight, parameters.FontFamily);
        if (parameters.rong > 0.0)
        {
            formattedText.MaxTextWidth = parameters.rong;
            formattedText.MaxLineCount = 1;
            formattedText.Trimming = TextTrimming.CharacterEllipsis;
        }
        return formattedText;
    }

    /// <summary>
    /// Value key for the text cache. Equality and hashing both cover the same seven members, which
    /// has to stay true for dictionary lookups to work.
    /// </summary>
    private readonly struct TextCacheKey : IEquatable<TextCacheKey>
    {
        public string Text { get; init; }

        public double FontSize { get; init; }

        public FontWeight FontWeight { get; init; }

        public FontFamily Font { get; init; }

        public Color Color { get; init; }

        public double Opacity { get; init; }

        public double Rong { get; init; }

        public TextCacheKey(string text, double fontSize, FontWeight fontWeight, FontFamily font, Color color, double opacity, double rong)
        {
            Text = text;
            FontSize = fontSize;
            FontWeight = fontWeight;
            Font = font;
            Color = color;
            Opacity = opacity;
            Rong = rong;
        }

        public override string ToString()
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            stringBuilder.Append(Resources.UiText.BnC());
            stringBuilder.Append(Resources.UiText.Bnc());
            if (AppendMembers(stringBuilder))
            {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }

        private bool AppendMembers(System.Text.StringBuilder builder)
        {
            builder.Append(Resources.UiText.BnD());
            builder.Append((object)Text);
            builder.Append(Resources.UiText.Bnd());
            builder.Append(FontSize.ToString());
            builder.Append(Resources.UiText.BnE());
            builder.Append(FontWeight.ToString());
            builder.Append(Resources.UiText.Bne());
            builder.Append((object)Font);
            builder.Append(Resources.UiText.BnF());
            builder.Append(Color.ToString());
            builder.Append(Resources.UiText.Bnf());
            builder.Append(Opacity.ToString());
            builder.Append(Resources.UiText.BnG());
            builder.Append(Rong.ToString());
            return true;
        }

        public static bool operator !=(TextCacheKey left, TextCacheKey right)
        {
            return !(left == right);
        }

        public static bool operator ==(TextCacheKey left, TextCacheKey right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Folds each member's hash into the previous result with a fixed multiplier, in the same
        /// order that Equals compares them.
        /// </summary>
        public override int GetHashCode()
        {
            return (((((EqualityComparer<string>.Default.GetHashCode(Text) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(FontSize)) * -1521134295 + EqualityComparer<FontWeight>.Default.GetHashCode(FontWeight)) * -1521134295 + EqualityComparer<FontFamily>.Default.GetHashCode(Font)) * -1521134295 + EqualityComparer<Color>.Default.GetHashCode(Color)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Opacity)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(Rong);
        }

        public override bool Equals(object obj)
        {
            return obj is TextCacheKey key && Equals(key);
        }

        public bool Equals(TextCacheKey other)
        {
            return (((((EqualityComparer<string>.Default.Equals(Text, other.Text) && EqualityComparer<double>.Default.Equals(FontSize, other.FontSize)) && EqualityComparer<FontWeight>.Default.Equals(FontWeight, other.FontWeight)) && EqualityComparer<FontFamily>.Default.Equals(Font, other.Font)) && EqualityComparer<Color>.Default.Equals(Color, other.Color)) && EqualityComparer<double>.Default.Equals(Opacity, other.Opacity)) && EqualityComparer<double>.Default.Equals(Rong, other.Rong);
        }

        public void Deconstruct(out string text, out double fontSize, out FontWeight fontWeight, out FontFamily font, out Color color, out double opacity, out double rong)
        {
            text = Text;
            fontSize = FontSize;
            fontWeight = FontWeight;
            font = Font;
            color = Color;
            opacity = Opacity;
            rong = Rong;
        }
    }

    public enum HorizontalAlign
    {
        Trai,
        Center,
        Phai
    }

    /// <summary>
    /// Passed by ref so that the family and size normalised in GetCachedFormattedText reach
    /// BuildFormattedText.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct TextParams
    {
        public string Text;

        public double FontSize;

        public IBrush Brush;

        public FontWeight FontWeight;

        public FontFamily FontFamily;

        /// <summary>
        /// Zero means no width limit. A positive value turns on single-line trimming.
        /// </summary>
        public double rong;
    }
}
