/*
 * Sets up the app's look: it fills the dark and light theme dictionaries with brushes parsed from
 * paired resource strings, then selects the dark variant. It also loads the window icon from an
 * asset, puts a logo control in front of the title text, and draws that logo. ApplyTheme needs to
 * run before controls look up these keys, or those lookups will not find them. The logo is drawn
 * in a fixed 64-by-64 design space that is scaled to the target bounds. The bolt shape is parsed
 * once and then reused on every draw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Mirovia.Preview;
namespace Diagnostics;

internal static class AppSetup
{
    /// <summary>
    /// Parsed once when the type initialises, and shared by every DrawLogo call. Its coordinates
    /// are in the same 64-unit design space as the rest of the logo.
    /// </summary>
    internal static readonly Geometry Bolt = Geometry.Parse(Resources.UiText.BdV());

    internal static void ApplyTheme(Mirovia.Preview.App app)
    {
        // Each pair maps a resource key to a colour string that SolidColorBrush.Parse can read.
        // The light set uses the same keys as the dark set, so the same key resolves to a
        // different brush under each variant.
        ApplyThemeColors(app, ThemeVariant.Dark, new Dictionary<string, string> { { Resources.UiText.BcX(), Resources.UiText.Bdf() }, { Resources.UiText.Bcx(), Resources.UiText.BdG() }, { Resources.UiText.BcY(), Resources.UiText.Bdg() }, { Resources.UiText.Bcy(), Resources.UiText.BdH() }, { Resources.UiText.BcZ(), Resources.UiText.Bdh() }, { Resources.UiText.Bcz(), Resources.UiText.BdI() }, { Resources.UiText.BDA(), Resources.UiText.Bdi() }, { Resources.UiText.BDa(), Resources.UiText.BdJ() }, { Resources.UiText.BDb(), Resources.UiText.Bdj() }, { Resources.UiText.BDB(), Resources.UiText.BdK() }, { Resources.UiText.BDH(), Resources.UiText.Bdk() }, { Resources.UiText.BDg(), Resources.UiText.BdL() }, { Resources.UiText.BDC(), Resources.UiText.Bdl() }, { Resources.UiText.BDc(), Resources.UiText.BdM() }, { Resources.UiText.BDh(), Resources.UiText.Bdm() } });
        ApplyThemeColors(app, ThemeVariant.Light, new Dictionary<string, string> { { Resources.UiText.BcX(), Resources.UiText.BdN() }, { Resources.UiText.Bcx(), Resources.UiText.Bdn() }, { Resources.UiText.BcY(), Resources.UiText.BdO() }, { Resources.UiText.Bcy(), Resources.UiText.Bdo() }, { Resources.UiText.BcZ(), Resources.UiText.BdP() }, { Resources.UiText.Bcz(), Resources.UiText.Bdp() }, { Resources.UiText.BDA(), Resources.UiText.BdQ() }, { Resources.UiText.BDa(), Resources.UiText.Bdq() }, { Resources.UiText.BDb(), Resources.UiText.BdR() }, { Resources.UiText.BDH(), Resources.UiText.Bdr() }, { Resources.UiText.BDg(), Resources.UiText.BdS() }, { Resources.UiText.BDC(), Resources.UiText.Bds() }, { Resources.UiText.BDc(), Resources.UiText.BdT() }, { Resources.UiText.BDh(), Resources.UiText.Bdt() } });
        // Set after both dictionaries are filled, so the first resolve under Dark finds every key
        // present.
        app.RequestedThemeVariant = ThemeVariant.Dark;
    }

    /// <summary>
    /// Writes brushes into one variant's dictionary and replaces any entries that already exist. A
    /// colour string that cannot be parsed makes the parse call throw partway through, which leaves
    /// earlier keys already written.
    /// </summary>
    private static void ApplyThemeColors(Mirovia.Preview.App app, ThemeVariant variant, Dictionary<string, string> colors)
    {
        // The app's resources need a ResourceDictionary already registered for this variant. The
        // method does not create one.
        if (!(app.Resources.ThemeDictionaries[variant] is ResourceDictionary result))
        {
            throw new InvalidOperationException(Resources.UiText.BdU());
        }
        foreach (KeyValuePair<string, string> item in colors)
        {
            result[item.Key] = SolidColorBrush.Parse(item.Value);
        }
        // Also stores a plain Color, not a brush, parsed from the same string as the BDC brush
        // entry. The colour map therefore has to contain the BDC key, or the lookup throws.
        result[Resources.UiText.BDI()] = Color.Parse(colors[Resources.UiText.BDC()]);
    }

    internal static void SetWindowIcon(MainWindow window, TextBlock title)
    {
        // The stream is disposed once the WindowIcon has been built from it.
        using (Stream stream = AssetLoader.Open(new Uri(Resources.UiText.Bdu())))
        {
            window.Icon = new WindowIcon(stream);
        }
        // The logo is added only when the title sits directly in a StackPanel. Any other parent
        // leaves the header unchanged. Index 0 puts the logo before the title.
        if (((StyledElement)(object)title).Parent is StackPanel stackPanel)
        {
            ((AvaloniaList<Control>)(object)((Panel)stackPanel).Children).Insert(0, (Control)new LogoControl
            {
                Width = 27.0,
                Height = 27.0,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
    }

    /// <summary>
    /// Scales x and y independently by the bounds size over 64, then moves to the bounds origin.
    /// For example, 27-by-27 bounds at (0,0) give a scale of about 0.42. The pushed transform is
    /// popped when the state is disposed at the end of the method.
    /// </summary>
    internal static void DrawLogo(DrawingContext context, Rect bounds)
    {
        using DrawingContext.PushedState pushedState = context.PushTransform(Matrix.CreateScale(bounds.Width / 64.0, bounds.Height / 64.0) * Matrix.CreateTranslation(bounds.X, bounds.Y));
        SolidColorBrush solidColorBrush = SolidColorBrush.Parse(Resources.UiText.BdQ());
        // Filled background square with 14-unit rounded corners, covering the whole design space.
        context.DrawRectangle(SolidColorBrush.Parse(Resources.UiText.Bdl()), (IPen)null, new Rect(0.0, 0.0, 64.0, 64.0), 14.0, 14.0);
        Pen pen = new Pen(solidColorBrush, 3.0, (IDashStyle)null, PenLineCap.Round);
        // Outlined inner square from 17 to 47. The pin lines below start or end on its edges.
        context.DrawRectangle((IBrush)null, pen, new Rect(17.0, 17.0, 30.0, 30.0), 5.0, 5.0);
        // Three pin offsets along each side. Each pin is a 6-unit stub running from the square
        // edge outward to 11 or 53.
        int[] positions = new int[3] { 23, 32, 41 };
        foreach (int position in positions)
        {
            context.DrawLine(pen, new Point(11.0, position), new Point(17.0, position));
            context.DrawLine(pen, new Point(47.0, position), new Point(53.0, position));
            context.DrawLine(pen, new Point(position, 11.0), new Point(position, 17.0));
            context.DrawLine(pen, new Point(position, 47.0), new Point(position, 53.0));
        }
        // The bolt is filled with the same brush as the outline strokes and is not stroked itself.
        context.DrawGeometry(solidColorBrush, (IPen)null, Bolt);
    }
}
/// <summary>
/// Draws the logo across its whole size. The layout size comes from the Width and Height set in
/// SetWindowIcon.
/// </summary>
internal sealed class LogoControl : Control
{
    public override void Render(DrawingContext context)
    {
        // Render works in the control's local coordinates, so the rectangle starts at the origin
        // and uses only the size.
        AppSetup.DrawLogo(context, new Rect(((Visual)this).Bounds.Size));
    }
}
