using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Diagnostics
{
    // Nền tự vẽ qua hàm được truyền vào, vẽ lại khi đổi giao diện Sáng/Tối.
    internal sealed class RenderHostControl : Control
    {
        private readonly Action<DrawingContext, Size> _ve;
        public RenderHostControl(Action<DrawingContext, Size> draw)
        {
            _ve = draw;
            // Pointer input passes through to the controls above.
            IsHitTestVisible = false;
            // Colours are looked up at draw time, so a theme switch needs a redraw.
            ActualThemeVariantChanged += OnThemeChanged;
        }

        public override void Render(DrawingContext g) => _ve(g, Bounds.Size);

        private void OnThemeChanged(object sender, EventArgs e) => InvalidateVisual();
    }
}
