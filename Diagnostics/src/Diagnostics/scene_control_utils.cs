/*
 * Connects Avalonia controls to WinForms helpers: one picks the light or dark colour map through
 * ThemeHelper.ApplyMode from the control's current theme, and WindowHandle exposes a control's
 * top-level native handle as an IWin32Window.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using App.Session;
using Rendering;

namespace Diagnostics;

static class ColorThemeHelper
{
    internal static Dictionary<System.Drawing.Color, System.Drawing.Color> GetThemeColors(Control control)
    {
        return ThemeHelper.ApplyMode(RenderHelpers.IsLightTheme(control) ? ThemeMode.Light : ThemeMode.Dark);
    }
}

sealed class WindowHandle(nint handle) : System.Windows.Forms.IWin32Window
{
    public nint Handle => handle;

    internal static WindowHandle FromControl(Control control)
    {
#pragma warning disable CS0618
        return new(TopLevel.GetTopLevel(control)?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
#pragma warning restore CS0618
    }
}
