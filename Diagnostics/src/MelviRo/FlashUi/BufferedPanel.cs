using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// A double-buffered panel that paints its own background in the buffer, so a hosted panel does
/// not flicker while it is resized inside another window.
/// </summary>
public sealed class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Margin = Padding.Empty;
    }
}
