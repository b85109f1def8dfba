using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rendering {
    // A form that follows the monitor DPI itself: DpiScaler.Attach leaves it alone. Once the form
    // has built its controls it calls EnableLayout; the layout is recorded at the scale it was built
    // for and restored when the form is shown and at every DPI change. OnLayoutReady runs after
    // each pass so the form can fix what the recorded layout cannot.
    internal class DpiAwareForm : Form {
        private DpiScaler scaler;
        [StructLayout(LayoutKind.Sequential)]struct NativeRect{public int Left,Top,Right,Bottom;}
        /// <summary>
        /// Records the current layout as built at <paramref name="authored"/> (1.5 for pixel sizes
        /// made for 144 DPI). <paramref name="changed"/> gets each new scale before controls move;
        /// <paramref name="virtualCanvas"/> keeps the recorded minimum size as a scrollable canvas.
        /// A second call is ignored.
        /// </summary>
        protected void EnableLayout(float authored, Action<float> changed, bool virtualCanvas) {
            if (scaler != null) return;
            AutoScaleMode = AutoScaleMode.None;
            scaler = new DpiScaler(this, authored, changed, virtualCanvas);
            Shown += (_, _) => scaler?.ApplyScale(DpiScaler.GetDpi(this), true);
        }
        protected override void WndProc(ref Message m) {
            // 0x2E0 = WM_DPICHANGED: the low word of wParam is the new DPI and lParam the
            // suggested window rectangle.
            if (m.Msg != 0x2E0 || m.LParam == IntPtr.Zero || scaler == null) { base.WndProc(ref m); return; }
            int dpi = (int)(m.WParam.ToInt64() & 0xFFFF);
            NativeRect r = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect));
            MinimumSize = Size.Empty;
            base.WndProc(ref m);
            if (r.Right > r.Left && r.Bottom > r.Top) Bounds = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            scaler.ApplyScale(dpi, false);
        }
        /// <summary>Called by DpiScaler after each scaling pass, before the form repaints.</summary>
        protected internal virtual void OnLayoutReady() { }
        protected override void Dispose(bool disposing) {
            if (disposing && scaler != null) { scaler.Dispose(); scaler = null; }
            base.Dispose(disposing);
        }
    }
}
