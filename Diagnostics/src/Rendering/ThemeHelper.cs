/*
 * Holds the application's theme state: a light and a dark palette, one of them active, exposed
 * through static color properties. ApplyMode picks the palette, asking the registry when the mode
 * follows the system, and returns a map from each old palette color to its replacement. Callers
 * pass that map to RecolorControl, which walks a control tree and rewrites matching colors,
 * including Color fields found by reflection on the application's own types. ApplyWindowTheme
 * pushes the active colors to the native window frame through DWM. The text helpers lay out
 * primary-font strings one glyph at a time, giving digits equal widths and caching measurements
 * per font.
 */
using App.Session;
using Microsoft.Win32;
using Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rendering
{
internal static class ThemeHelper
{
  /// <summary>
  /// Returns an HRESULT, where zero means success; ApplyWindowTheme uses this result to decide
  /// whether to retry the dark-mode flag under a second attribute number.
  /// </summary>
  [DllImport("dwmapi.dll")]
  private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

  [DllImport("user32.dll")]
  private static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

  /// <summary>
  /// Selects instance fields of any visibility that are declared on the type itself, not inherited
  /// ones.
  /// </summary>
  private const BindingFlags MOI_TRUONG = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

  public const string ChuThuong = "Segoe UI";

  /// <summary>
  /// Unpacks an integer laid out as 0xRRGGBB, so 0x123456 gives R=0x12, G=0x34, B=0x56 with alpha
  /// 255.
  /// </summary>
  private static Color FromRgb(int rgb) => Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);

  private static readonly ColorPalette _toi = new ColorPalette()
  {
    Background = ThemeHelper.FromRgb(922135),
    Surface = ThemeHelper.FromRgb(1580839),
    SurfaceLow = ThemeHelper.FromRgb(1251616),
    SurfaceHigh = ThemeHelper.FromRgb(1976113),
    Vien = ThemeHelper.FromRgb(2766144),
    VienMo = ThemeHelper.FromRgb(2173492),
    Text = ThemeHelper.FromRgb(15331059),
    Nhan = ThemeHelper.FromRgb(9676214),
    Blue = ThemeHelper.FromRgb(6057342),
    Diem = ThemeHelper.FromRgb(3522720),
    DiemSam = ThemeHelper.FromRgb(1994332),
    Green = ThemeHelper.FromRgb(3129201),
    Vang = ThemeHelper.FromRgb(15055164),
    Orange = ThemeHelper.FromRgb(15762990),
    Red = ThemeHelper.FromRgb(14701909),
    Gold = ThemeHelper.FromRgb(16054266),
    BackgroundDark = ThemeHelper.FromRgb(658705),
    AccentText = ThemeHelper.FromRgb(8228769)
  };

  private static readonly ColorPalette _sang = new ColorPalette()
  {
    Background = ThemeHelper.FromRgb(15593971),
    Surface = ThemeHelper.FromRgb(16777215),
    SurfaceLow = ThemeHelper.FromRgb(16054264),
    SurfaceHigh = ThemeHelper.FromRgb(16382972),
    Vien = ThemeHelper.FromRgb(8885920),
    VienMo = ThemeHelper.FromRgb(13884641),
    Text = ThemeHelper.FromRgb(988956),
    Nhan = ThemeHelper.FromRgb(4084317),
    Blue = ThemeHelper.FromRgb(7767438),
    Diem = ThemeHelper.FromRgb(876410),
    DiemSam = ThemeHelper.FromRgb(7314862),
    Green = ThemeHelper.FromRgb(1796939),
    Vang = ThemeHelper.FromRgb(9067782),
    Orange = ThemeHelper.FromRgb(11029248),
    Red = ThemeHelper.FromRgb(12592685),
    Gold = ThemeHelper.FromRgb(1712937),
    BackgroundDark = ThemeHelper.FromRgb(16514301),
    AccentText = ThemeHelper.FromRgb(6189435)
  };

  /// <summary>
  /// Static initializers run in textual order, so this line must stay below _sang; the light
  /// palette is therefore active until ApplyMode chooses otherwise.
  /// </summary>
  private static ColorPalette _m = ThemeHelper._sang;

  private static ThemeMode _cheDo = ThemeMode.Sang;

  /// <summary>
  /// Returns the requested mode, which can be HeThong; use LaSang to learn which palette that mode
  /// resolved to.
  /// </summary>
  public static ThemeMode Mode => ThemeHelper._cheDo;

  /// <summary>
  /// Compares palette identity, so it reports the palette actually in use after HeThong has been
  /// resolved.
  /// </summary>
  public static bool LaSang => object.ReferenceEquals(ThemeHelper._m, ThemeHelper._sang);

  /// <summary>
  /// Each accessor reads the active palette at call time, so a color stored earlier goes stale
  /// after ApplyMode swaps palettes; RecolorControl is what updates colors already assigned to
  /// controls.
  /// </summary>
  public static Color Background => ThemeHelper._m.Background;

  public static Color Surface => ThemeHelper._m.Surface;

  public static Color SurfaceLow => ThemeHelper._m.SurfaceLow;

  public static Color SurfaceHigh => ThemeHelper._m.SurfaceHigh;

  public static Color Vien => ThemeHelper._m.Vien;

  public static Color VienMo => ThemeHelper._m.VienMo;

  public static Color Text => ThemeHelper._m.Text;

  public static Color Nhan => ThemeHelper._m.Nhan;

  public static Color Blue => ThemeHelper._m.Blue;

  public static Color Diem => ThemeHelper._m.Diem;

  public static Color DiemSam => ThemeHelper._m.DiemSam;

  public static Color Green => ThemeHelper._m.Green;

  public static Color Vang => ThemeHelper._m.Vang;

  public static Color Orange => ThemeHelper._m.Orange;

  public static Color Red => ThemeHelper._m.Red;

  public static Color Gold => ThemeHelper._m.Gold;

  public static Color BackgroundDark => ThemeHelper._m.BackgroundDark;

  public static Color AccentText => ThemeHelper._m.AccentText;

  public static Dictionary<Color, Color> ApplyMode(ThemeMode mode)
  {
    // The mode is stored before the early return, so it updates even when the palette stays the
    // same.
    ThemeHelper._cheDo = mode;
    // Dark is chosen for Toi, or for HeThong when the registry does not report light; every other
    // case, including a missing registry value, gets light.
    ColorPalette palette = mode == ThemeMode.Toi || mode == ThemeMode.HeThong && !ThemeHelper.ReadSystemLightSetting() ? ThemeHelper._toi : ThemeHelper._sang;
    // A null result means nothing changed, and RecolorControl treats null as a no-op.
    if (object.ReferenceEquals(palette, ThemeHelper._m))
      return null;
    ColorPalette previous = ThemeHelper._m;
    ThemeHelper._m = palette;
    Dictionary<Color, Color> dictionary = new Dictionary<Color, Color>();
    // Pairs old and new values field by field over every public ColorPalette field. If two fields
    // share one old color, the later assignment overwrites the earlier one, so both map to one
    // replacement.
    foreach (FieldInfo field in typeof (ColorPalette).GetFields())
      dictionary[(Color) field.GetValue(previous)] = (Color) field.GetValue(palette);
    return dictionary;
  }

  /// <summary>
  /// Defaults to light: a missing key, a missing or non-integer value, or any exception all fall
  /// through to true; only an integer of zero reports dark.
  /// </summary>
  public static bool ReadSystemLightSetting()
  {
    try
    {
      using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(UiText.BbT()))
      {
        object obj = registryKey?.GetValue(UiText.Bbt());
        if (obj is int num)
          return num != 0;
      }
    }
    catch
    {
    }
    return true;
  }

  /// <summary>
  /// Only in light mode, and only for exact matches with the light palette's Vang or Orange, the
  /// color is swapped for a fixed alternative; any other input is returned unchanged.
  /// </summary>
  public static Color MapToLightPalette(Color color)
  {
    if (!ThemeHelper.LaSang)
      return color;
    if (color == ThemeHelper._sang.Vang)
      return ThemeHelper.FromRgb(16103168);
    return color == ThemeHelper._sang.Orange ? ThemeHelper.FromRgb(15234063) : color;
  }

  /// <summary>
  /// Compares two contrast ratios of the form (lighter + 0.05) / (darker + 0.05). White's luminance
  /// is 1, giving 1.05 / (L + 0.05); the light palette's Text gives (L + 0.05) / (Lt + 0.05). White
  /// wins ties. For a black background (L = 0), white scores 21, which always beats the text color.
  /// </summary>
  public static Color ContrastText(Color background)
  {
    double num = ThemeHelper.Luminance(background);
    return 1.05 / (num + 0.05) >= (num + 0.05) / (ThemeHelper.Luminance(ThemeHelper._sang.Text) + 0.05) ? Color.White : ThemeHelper._sang.Text;
  }

  /// <summary>
  /// Relative luminance weights the linearized channels by 0.2126, 0.7152 and 0.0722, so pure white
  /// gives 1.0 and pure black gives 0.
  /// </summary>
  public static double Luminance(Color color) => 0.2126 * ThemeHelper.ToLinear(color.R) + 0.7152 * ThemeHelper.ToLinear(color.G) + 0.0722 * ThemeHelper.ToLinear(color.B);

  /// <summary>
  /// Inverts the sRGB transfer curve: values at or below 0.04045 are scaled linearly, higher ones
  /// go through the 2.4 power. For example, 255 gives 1.0 and 0 gives 0.
  /// </summary>
  private static double ToLinear(int channel)
  {
    double num = channel / 255d;
    return num <= 0.04045 ? num / 12.92 : Math.Pow((num + 0.055) / 1.055, 2.4);
  }

  /// <summary>
  /// In dark mode this brightens through ControlPaint. In light mode it darkens instead, so hover
  /// stays visible on pale surfaces: a color with luminance over 0.5 moves 5% toward the light Text
  /// color, any other color moves 16% toward black.
  /// </summary>
  public static Color Lighten(Color color) => !ThemeHelper.LaSang ? ControlPaint.Light(color, 0.12f) : (!(ThemeHelper.Luminance(color) > 0.5) ? ColorBlender.Blend(color, Color.Black, 0.16) : ColorBlender.Blend(color, ThemeHelper._sang.Text, 0.05));

  /// <summary>
  /// Uses the same split as Lighten with stronger amounts: 8% via ControlPaint in dark mode, and in
  /// light mode 10% toward Text or 28% toward black.
  /// </summary>
  public static Color Darken(Color color) => !ThemeHelper.LaSang ? ControlPaint.Dark(color, 0.08f) : (!(ThemeHelper.Luminance(color) > 0.5) ? ColorBlender.Blend(color, Color.Black, 0.28) : ColorBlender.Blend(color, ThemeHelper._sang.Text, 0.1));

  public static void RecolorControl(Control control, Dictionary<Color, Color> colors)
  {
    // Returning here also skips every child, so adding a container to SkippedControls leaves its
    // whole subtree unchanged.
    if (control == null || colors == null || colors.Count == 0 || ThemeHelper.SkippedControls.Contains(control))
      return;
    Color color;
    // Lookup uses Color equality, which also compares how a color was created, so a named known
    // color does not match a palette entry with the same ARGB value.
    if (colors.TryGetValue(control.BackColor, out color))
      control.BackColor = color;
    if (colors.TryGetValue(control.ForeColor, out color))
      control.ForeColor = color;
    if (control is ButtonBase buttonBase && buttonBase.FlatStyle == FlatStyle.Flat)
    {
      FlatButtonAppearance flatAppearance = buttonBase.FlatAppearance;
      if (colors.TryGetValue(flatAppearance.BorderColor, out color))
        flatAppearance.BorderColor = color;
      // Hover and pressed colors are recomputed from the already remapped BackColor rather than
      // looked up, and only when they were set before; an empty color keeps the default behavior.
      if (!flatAppearance.MouseOverBackColor.IsEmpty)
        flatAppearance.MouseOverBackColor = ThemeHelper.Lighten(buttonBase.BackColor);
      if (!flatAppearance.MouseDownBackColor.IsEmpty)
        flatAppearance.MouseDownBackColor = ThemeHelper.Darken(buttonBase.BackColor);
    }
    // Depth 0 marks the control itself; RecolorFields allows exactly one more level for items
    // inside list fields.
    ThemeHelper.RecolorFields(control, colors, 0);
    foreach (Control child in control.Controls)
      ThemeHelper.RecolorControl(child, colors);
  }

  /// <summary>
  /// Walks the base-type chain only while the types belong to this assembly, so framework base
  /// classes such as Control are never scanned.
  /// </summary>
  private static bool HasMutableColorField(Type type)
  {
    for (Type c = type; c != null && c.Assembly == typeof (ThemeHelper).Assembly; c = c.BaseType)
    {
      foreach (FieldInfo field in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        if (field.FieldType == typeof (Color) && !field.IsInitOnly)
          return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Results are cached per runtime type in _truongMau, so the reflection walk runs once per type.
  /// The array holds writable Color fields, plus List&lt;T&gt; fields whose T is a non-Control
  /// reference type from this assembly that itself has a writable Color field.
  /// </summary>
  private static FieldInfo[] GetColorFields(Type type)
  {
    FieldInfo[] fieldInfoArray;
    if (ThemeHelper._truongMau.TryGetValue(type, out fieldInfoArray))
      return fieldInfoArray;
    List<FieldInfo> fieldInfoList = new List<FieldInfo>();
    for (Type c = type; c != null && c.Assembly == typeof (ThemeHelper).Assembly; c = c.BaseType)
    {
      foreach (FieldInfo field in c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        Type fieldType = field.FieldType;
        if (fieldType == typeof (Color))
        {
          // Readonly Color fields are left out, because RecolorFields writes these fields back.
          if (!field.IsInitOnly)
            fieldInfoList.Add(field);
        }
        else if (fieldType.IsGenericType && !(fieldType.GetGenericTypeDefinition() != typeof (List<>)))
        {
          Type genericArgument = fieldType.GetGenericArguments()[0];
          if (genericArgument.Assembly == typeof (ThemeHelper).Assembly && !genericArgument.IsValueType && !typeof (Control).IsAssignableFrom(genericArgument) && ThemeHelper.HasMutableColorField(genericArgument))
            fieldInfoList.Add(field);
        }
      }
    }
    fieldInfoArray = fieldInfoList.ToArray();
    ThemeHelper._truongMau[type] = fieldInfoArray;
    return fieldInfoArray;
  }

  /// <summary>
  /// Stops at depth 2, so a control's list items are recolored but lists inside those items are
  /// not. Objects whose type lies outside this assembly are ignored.
  /// </summary>
  private static void RecolorFields(object target, Dictionary<Color, Color> colors, int depth)
  {
    if (target == null || depth > 1)
      return;
    Type type = target.GetType();
    if (type.Assembly != typeof (ThemeHelper).Assembly)
      return;
    try
    {
      foreach (FieldInfo field in ThemeHelper.GetColorFields(type))
      {
        object obj = field.GetValue(target);
        switch (obj)
        {
          case Color color:
            // The pattern variable is reused as the out target, so after a successful lookup color
            // holds the replacement that gets written back.
            if (!colors.TryGetValue(color, out color))
              continue;
            field.SetValue(target, color);
            continue;
          case IList _:
            // Items are copied into an array before recursing, so the loop runs over the list as
            // it was when the field was read. Items are reference types, so changes made to them
            // reach the stored objects.
            IList list = (IList) obj;
            object[] array = new object[list.Count];
            list.CopyTo(array, 0);
            foreach (object item in array)
              ThemeHelper.RecolorFields(item, colors, depth + 1);
            continue;
          default:
            continue;
        }
      }
    }
    catch
    {
    }
  }

  /// <summary>
  /// GDI+ substitutes another family when a name is not installed, so a mismatch between the
  /// requested and resulting name means the font is absent.
  /// </summary>
  private static bool IsFontInstalled(string fontName)
  {
    try
    {
      using (Font font = new Font(fontName, 10f))
        return string.Equals(font.Name, fontName, StringComparison.OrdinalIgnoreCase);
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Packs the color in Win32 COLORREF order, 0x00BBGGRR, so R=0x12, G=0x34, B=0x56 becomes
  /// 0x563412.
  /// </summary>
  private static int ToColorRef(Color color) => color.B << 16 | color.G << 8 | color.R;

  public static void ApplyWindowTheme(IntPtr handle) => ThemeHelper.ApplyWindowTheme(handle, false);

  /// <summary>
  /// Any failure is swallowed, so older systems without these DWM attributes keep their default
  /// frame.
  /// </summary>
  public static void ApplyWindowTheme(IntPtr handle, bool refreshFrame)
  {
    try
    {
      int darkMode = !ThemeHelper.LaSang ? 1 : 0;
      // The dark flag is sent as a 4-byte int; if the first attribute number is rejected, the same
      // value is tried under attribute 19.
      if (ThemeHelper.DwmSetWindowAttribute(handle, 20, ref darkMode, 4) != 0)
        ThemeHelper.DwmSetWindowAttribute(handle, 19, ref darkMode, 4);
      // The caption color comes from Background, the caption text from Nhan and the border from
      // Vien; the results of these calls are ignored.
      int captionColor = ThemeHelper.ToColorRef(ThemeHelper.Background);
      int textColor = ThemeHelper.ToColorRef(ThemeHelper.Nhan);
      int borderColor = ThemeHelper.ToColorRef(ThemeHelper.Vien);
      ThemeHelper.DwmSetWindowAttribute(handle, 35, ref captionColor, 4);
      ThemeHelper.DwmSetWindowAttribute(handle, 36, ref textColor, 4);
      ThemeHelper.DwmSetWindowAttribute(handle, 34, ref borderColor, 4);
      if (!refreshFrame)
        return;
      // Issued only on request, with zero position and size, to make an already shown window
      // repaint its frame.
      ThemeHelper.SetWindowPos(handle, IntPtr.Zero, 0, 0, 0, 0, 55u);
    }
    catch
    {
    }
  }

  /// <summary>
  /// PrimaryFontVariant reads this field during static initialization, so it must stay declared
  /// above it.
  /// </summary>
  public static readonly string PrimaryFont = ThemeHelper.IsFontInstalled(UiText.aU()) ? UiText.aU() : UiText.at();

  public static readonly string PrimaryFontVariant = ThemeHelper.PrimaryFont == UiText.aU() && ThemeHelper.IsFontInstalled(UiText.BbV()) ? UiText.BbV() : ThemeHelper.PrimaryFont;

  public static readonly string MonoFont = ThemeHelper.IsFontInstalled(UiText.Bbv()) ? UiText.Bbv() : UiText.at();

  private static StringFormat CreateTypographicFormat()
  {
    // GenericTypographic is a shared instance, so it is cloned before the flags change.
    // MeasureTrailingSpaces makes spaces count toward measured width, and NoWrap keeps
    // single-glyph measurements on one line.
    StringFormat stringFormat = (StringFormat) StringFormat.GenericTypographic.Clone();
    stringFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
    return stringFormat;
  }

  private static readonly StringFormat _tg = ThemeHelper.CreateTypographicFormat();

  /// <summary>
  /// Only fonts whose family name starts with the primary candidate get per-glyph layout; all
  /// others go straight through DrawString and MeasureString.
  /// </summary>
  private static bool UsesPrimaryFont(Font font) => font.FontFamily.Name.StartsWith(UiText.aU(), StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// These arrows, the minus sign, the thin space and Ỷ/ỷ are drawn with the fallback font rather
  /// than the primary one.
  /// </summary>
  private static bool NeedsFallbackGlyph(char ch) => ch == '→' || ch == '←' || ch == '−' || ch == '\u2009' || ch == 'Ỷ' || ch == 'ỷ';

  private static Font GetFallbackFont(Font font)
  {
    // The fallback family is fixed, so size, style and unit are enough to identify a cached font.
    // Cached fonts are reused for the process lifetime and not disposed here.
    string key = font.Size.ToString() + UiText.ah() + ((int) font.Style).ToString() + UiText.ah() + ((int) font.Unit).ToString();
    Font fallback;
    if (!ThemeHelper._phuTro.TryGetValue(key, out fallback))
    {
      fallback = new Font(UiText.aT(), font.Size, font.Style, font.Unit);
      ThemeHelper._phuTro[key] = fallback;
    }
    return fallback;
  }

  private static readonly Dictionary<string, float[]> _soRong = new Dictionary<string, float[]>();

  /// <summary>
  /// Slots 0 to 9 hold each digit's width and slot 10 holds the widest. For example, if '1'
  /// measures 5.2 and '0' measures 6.0, slot 10 becomes at least 6.0. The key includes DpiX because
  /// the same font measures differently per device.
  /// </summary>
  private static float[] GetDigitWidths(Graphics graphics, Font font)
  {
    string key = font.Name + UiText.ah() + font.Size.ToString() + UiText.ah() + ((int) font.Style).ToString() + UiText.ah() + ((int) font.Unit).ToString() + UiText.ah() + graphics.DpiX.ToString();
    float[] numArray;
    if (ThemeHelper._soRong.TryGetValue(key, out numArray))
      return numArray;
    numArray = new float[11];
    for (int index = 0; index < 10; ++index)
    {
      numArray[index] = graphics.MeasureString(((char) (48 /*0x30*/ + index)).ToString(), font, PointF.Empty, ThemeHelper._tg).Width;
      numArray[10] = Math.Max(numArray[10], numArray[index]);
    }
    ThemeHelper._soRong[key] = numArray;
    return numArray;
  }

  private static float MeasureGlyph(Graphics graphics, Font font, char ch, float[] digitWidths)
  {
    if (ch >= '0' && ch <= '9')
      return digitWidths[10];
    Font glyphFont = ThemeHelper.NeedsFallbackGlyph(ch) ? ThemeHelper.GetFallbackFont(font) : font;
    if (ch == ' ')
      return graphics.MeasureString(UiText.BbU(), glyphFont, PointF.Empty, ThemeHelper._tg).Width - graphics.MeasureString(UiText.Bbu(), glyphFont, PointF.Empty, ThemeHelper._tg).Width;
    return graphics.MeasureString(ch.ToString(), glyphFont, PointF.Empty, ThemeHelper._tg).Width;
  }

  public static float MeasureText(Graphics graphics, string text, Font font)
  {
    // For fonts other than the primary, one typographic measurement of the whole string is used;
    // an empty string sums to zero below.
    if (!ThemeHelper.UsesPrimaryFont(font))
      return graphics.MeasureString(text, font, PointF.Empty, ThemeHelper._tg).Width;
    float[] digitWidths = ThemeHelper.GetDigitWidths(graphics, font);
    float width = 0.0f;
    foreach (char ch in text)
      width += ThemeHelper.MeasureGlyph(graphics, font, ch, digitWidths);
    return width;
  }

  public static SizeF MeasureTextSize(Graphics graphics, string text, Font font)
  {
    SizeF sizeF = graphics.MeasureString(text, font);
    // Keeps the padding that the default MeasureString adds, by adding the
    // default-minus-typographic difference to the per-glyph width, so the size stays comparable
    // with ordinary DrawString layout.
    return !ThemeHelper.UsesPrimaryFont(font) || text.Length == 0 ? sizeF : new SizeF(ThemeHelper.MeasureText(graphics, text, font) + (sizeF.Width - graphics.MeasureString(text, font, PointF.Empty, ThemeHelper._tg).Width), sizeF.Height);
  }

  public static void DrawText(Graphics graphics, string text, Font font, Brush brush, float x, float y)
  {
    if (!ThemeHelper.UsesPrimaryFont(font))
    {
      graphics.DrawString(text, font, brush, x, y);
    }
    else
    {
      // Half of the extra width added by default formatting is used as a left inset, so the glyph
      // run starts roughly where DrawString would have placed it.
      float num = (graphics.MeasureString(text, font).Width - graphics.MeasureString(text, font, PointF.Empty, ThemeHelper._tg).Width) / 2f;
      ThemeHelper.DrawGlyphs(graphics, text, font, brush, x + num, y);
    }
  }

  public static void DrawTextAligned(Graphics graphics, string text, Font font, Brush brush, float x, float y, StringFormat format)
  {
    if (!ThemeHelper.UsesPrimaryFont(font))
    {
      graphics.DrawString(text, font, brush, x, y, format);
    }
    else
    {
      float width = ThemeHelper.MeasureText(graphics, text, font);
      float height = font.GetHeight(graphics);
      // Here x and y act as an anchor point rather than a top-left corner. For example, width 40
      // at x = 100 starts at 60 for Far and 80 for Center.
      float left = format.Alignment == StringAlignment.Center ? x - width / 2f : (format.Alignment == StringAlignment.Far ? x - width : x);
      float top = format.LineAlignment == StringAlignment.Center ? y - height / 2f : (format.LineAlignment == StringAlignment.Far ? y - height : y);
      ThemeHelper.DrawGlyphs(graphics, text, font, brush, left, top);
    }
  }

  public static void DrawTextInRect(
    Graphics graphics,
    string text,
    Font font,
    Brush brush,
    RectangleF bounds,
    StringFormat format)
  {
    if (!ThemeHelper.UsesPrimaryFont(font))
    {
      graphics.DrawString(text, font, brush, bounds, format);
    }
    else
    {
      float width = ThemeHelper.MeasureText(graphics, text, font);
      // Text wider than the rectangle falls back to DrawString, which applies the format's
      // wrapping and trimming.
      if (width > bounds.Width)
      {
        graphics.DrawString(text, font, brush, bounds, format);
      }
      else
      {
        float height = font.GetHeight(graphics);
        // For example, bounds X = 10 and Width = 100 with text width 40 give left 10 for Near, 40
        // for Center and 70 for Far.
        float left = format.Alignment == StringAlignment.Center ? bounds.X + (bounds.Width - width) / 2f : (format.Alignment == StringAlignment.Far ? bounds.Right - width : bounds.X);
        float top = format.LineAlignment == StringAlignment.Center ? bounds.Y + (bounds.Height - height) / 2f : (format.LineAlignment == StringAlignment.Far ? bounds.Bottom - height : bounds.Y);
        ThemeHelper.DrawGlyphs(graphics, text, font, brush, left, top);
      }
    }
  }

  private static float GetAscent(Graphics graphics, Font font)
  {
    FontFamily fontFamily = font.FontFamily;
    // Scales the line height by the family's cell ascent over its line spacing, converting design
    // units into the baseline offset in drawing units.
    return font.GetHeight(graphics) * fontFamily.GetCellAscent(font.Style) / fontFamily.GetLineSpacing(font.Style);
  }

  private static void DrawGlyphs(Graphics graphics, string text, Font font, Brush brush, float x, float y)
  {
    float[] digitWidths = ThemeHelper.GetDigitWidths(graphics, font);
    foreach (char ch in text)
    {
      if (ch >= '0' && ch <= '9')
        graphics.DrawString(ch.ToString(), font, brush, x + (digitWidths[10] - digitWidths[ch - 48]) / 2f, y, ThemeHelper._tg);
      else if (ch != ' ')
      {
        Font glyphFont = ThemeHelper.NeedsFallbackGlyph(ch) ? ThemeHelper.GetFallbackFont(font) : font;
        // Shifts a fallback glyph down by the difference in ascents so its baseline matches the
        // primary font's.
        float offset = object.ReferenceEquals(glyphFont, font) ? 0.0f : ThemeHelper.GetAscent(graphics, font) - ThemeHelper.GetAscent(graphics, glyphFont);
        graphics.DrawString(ch.ToString(), glyphFont, brush, x, y + offset, ThemeHelper._tg);
      }
      // Spaces are skipped when drawing but still advance. The advance uses MeasureGlyph, just as
      // MeasureText does, so drawn width and measured width agree.
      x += ThemeHelper.MeasureGlyph(graphics, font, ch, digitWidths);
    }
  }

  public static void ApplyQualityHints(Graphics graphics)
  {
    graphics.SmoothingMode = SmoothingMode.AntiAlias;
    graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
  }

  /// <summary>
  /// A radius of 0.5 or less yields a plain rectangle. Otherwise the path runs clockwise from the
  /// top-left corner; AddArc joins consecutive arcs with straight edges, and CloseFigure draws the
  /// final left edge.
  /// </summary>
  public static GraphicsPath CreateRoundedPath(RectangleF bounds, float radius)
  {
    GraphicsPath path = new GraphicsPath();
    if (radius <= 0.5f)
    {
      path.AddRectangle(bounds);
      return path;
    }
    float num = radius * 2f;
    path.AddArc(bounds.X, bounds.Y, num, num, 180f, 90f);
    path.AddArc(bounds.Right - num, bounds.Y, num, num, 270f, 90f);
    path.AddArc(bounds.Right - num, bounds.Bottom - num, num, num, 0.0f, 90f);
    path.AddArc(bounds.X, bounds.Bottom - num, num, num, 90f, 90f);
    path.CloseFigure();
    return path;
  }

  public static void DrawRoundedRect(Graphics graphics, RectangleF bounds, Color fill, Color border, float radius)
  {
    using (GraphicsPath fillPath = ThemeHelper.CreateRoundedPath(bounds, radius))
    {
      using (SolidBrush solidBrush = new SolidBrush(fill))
        graphics.FillPath(solidBrush, fillPath);
    }
    // The border path is inset half a pixel and shrunk by one, so a 1-pixel pen centered on it
    // stays inside the bounds. For example, bounds 0,0,100,30 give a path at 0.5,0.5 with size
    // 99×29.
    using (GraphicsPath borderPath = ThemeHelper.CreateRoundedPath(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1f, bounds.Height - 1f), radius))
    {
      using (Pen pen = new Pen(border, 1f))
        graphics.DrawPath(pen, borderPath);
    }
  }

  public static Button CreateButton(string text, Color backColor, Color foreColor)
  {
    // The painter holds the button so its Paint handler can read the button's state without
    // relying on sender.
    ThemeHelper.ButtonPainter painter = new ThemeHelper.ButtonPainter();
    painter.PaintedButton = new Button();
    painter.PaintedButton.Text = text;
    painter.PaintedButton.FlatStyle = FlatStyle.Flat;
    painter.PaintedButton.FlatAppearance.BorderColor = ThemeHelper.Vien;
    painter.PaintedButton.FlatAppearance.BorderSize = 1;
    // Hover and pressed colors are non-empty, so RecolorControl later recomputes them from the
    // remapped BackColor.
    painter.PaintedButton.FlatAppearance.MouseOverBackColor = ThemeHelper.Lighten(backColor);
    painter.PaintedButton.FlatAppearance.MouseDownBackColor = ThemeHelper.Darken(backColor);
    painter.PaintedButton.BackColor = backColor;
    painter.PaintedButton.ForeColor = foreColor;
    // Mnemonics are off so '&' shows literally, matching the NoPrefix flag used when the disabled
    // state is painted.
    painter.PaintedButton.UseMnemonic = false;
    painter.PaintedButton.AutoSize = true;
    painter.PaintedButton.AutoSizeMode = AutoSizeMode.GrowAndShrink;
    painter.PaintedButton.Cursor = Cursors.Hand;
    painter.PaintedButton.TabStop = false;
    painter.PaintedButton.Paint += new PaintEventHandler(painter.PaintDisabledButton);
    return painter.PaintedButton;
  }

  public static void StyleButton(Button button, float fontSize, bool bold = false)
  {
    button.Font = DpiScaler.UiFont(fontSize, bold ? FontStyle.Bold : FontStyle.Regular, false);
    // Padding is 15 horizontally and 8 vertically and margins are 3, all before DPI scaling
    // through DpiScaler.Scale.
    button.Padding = new Padding(DpiScaler.Scale(15.0), DpiScaler.Scale(8.0), DpiScaler.Scale(15.0), DpiScaler.Scale(8.0));
    button.Margin = new Padding(DpiScaler.Scale(3.0), DpiScaler.Scale(3.0), DpiScaler.Scale(3.0), DpiScaler.Scale(3.0));
  }

  /// <summary>
  /// ApplyMode reads every public field by reflection and casts each to Color, so any field added
  /// here must be a Color and joins the remap automatically.
  /// </summary>
  private sealed class ColorPalette
  {
    public Color Background;
    public Color Surface;
    public Color SurfaceLow;
    public Color SurfaceHigh;
    public Color Vien;
    public Color VienMo;
    public Color Text;
    public Color Nhan;
    public Color Blue;
    public Color Diem;
    public Color DiemSam;
    public Color Green;
    public Color Vang;
    public Color Orange;
    public Color Red;
    public Color Gold;
    public Color BackgroundDark;
    public Color AccentText;
  }

  /// <summary>
  /// Controls listed here, and all of their descendants, are skipped by RecolorControl.
  /// </summary>
  public static readonly HashSet<Control> SkippedControls = new HashSet<Control>();

  private static readonly Dictionary<Type, FieldInfo[]> _truongMau = new Dictionary<Type, FieldInfo[]>();

  private static readonly Dictionary<string, Font> _phuTro = new Dictionary<string, Font>();

  private sealed class ButtonPainter
  {
    public Button PaintedButton;

    /// <summary>
    /// An enabled button keeps its default painting. A disabled one is fully overpainted using
    /// theme colors read at paint time, so it follows palette changes without any remap.
    /// </summary>
    internal void PaintDisabledButton(object sender, PaintEventArgs e)
    {
      if (this.PaintedButton.Enabled)
        return;
      using (SolidBrush solidBrush = new SolidBrush(ThemeHelper.SurfaceLow))
        e.Graphics.FillRectangle(solidBrush, this.PaintedButton.ClientRectangle);
      using (Pen pen = new Pen(ThemeHelper.Vien))
        e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(0, this.PaintedButton.Width - 1), Math.Max(0, this.PaintedButton.Height - 1));
      TextRenderer.DrawText(e.Graphics, this.PaintedButton.Text, this.PaintedButton.Font, this.PaintedButton.ClientRectangle, ThemeHelper.Nhan, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
  }
}
}
