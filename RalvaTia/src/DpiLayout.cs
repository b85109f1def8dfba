/*
 * Rescales a WinForms form and its whole control tree to a given DPI from measurements taken once
 * and stored divided by the authored scale. The constructor walks the controls and records their
 * bounds, font pixel size, padding, margins, size limits, absolute table row and column sizes, and
 * list column widths. Apply multiplies these back by the target scale, resizes and clamps the
 * form, and runs three fix-up layout passes. Attach binds a form to a NativeWindow subclass that
 * calls Apply when the form is shown and when message 736 arrives, keeping one binding per form in
 * a static dictionary until the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RalvaTia {
    internal sealed class DpiLayout : IDisposable {
        /// <summary>
        /// Bounds and Pixels are stored in logical units, already divided by the authored scale;
        /// Padding, Margin, Minimum and Maximum keep their raw authored values and are later
        /// multiplied by the ratio; Rows and Columns hold -1 for styles that are not Absolute.
        /// </summary>
        private sealed class Item { public Control Control; public RectangleF Bounds; public Padding Padding, Margin; public Size Minimum, Maximum; public string Family; public float Pixels; public FontStyle Style; public float[] Rows, Columns; public int[] ListColumns; }
        private sealed class AttachedWindow : NativeWindow, IDisposable {
            /// <summary>
            /// Four sequential ints, so PtrToStructure can read the suggested rectangle that LParam
            /// points to.
            /// </summary>
            private struct Rect {
                public int Left, Top, Right, Bottom;
            }
            private readonly Form form;
            internal readonly DpiLayout Layout;
            /// <summary>
            /// The handle may exist already or be created later, so both cases attach it; AutoSize
            /// forms are measured once before their logical sizes are captured.
            /// </summary>
            public AttachedWindow(Form form, float scale) {
                this.form = form;
                Layout = new DpiLayout(form, scale, null, true, form.AutoSize);
                form.HandleCreated += (s, e) => AssignHandle(form.Handle);
                form.HandleDestroyed += (sender, args) => ReleaseHandle();
                // Shown applies with initial set to true, so the client size is rebuilt from the
                // logical client size at the window's current DPI.
                form.Shown += (s, e) => Layout.Apply(DpiLayout.WindowDpi(form), true);
                if (form.IsHandleCreated)
                    AssignHandle(form.Handle);
            }
            protected override void WndProc(ref Message m) {
                if (m.Msg != 736 || m.LParam == IntPtr.Zero) { base.WndProc(ref m); return; }
                // The low 16 bits of WParam are the new DPI; for example, 0x00900090 gives 0x90,
                // which is 144.
                int dpi = (int)(m.WParam.ToInt64() & 0xffff);
                Rect rect = (Rect)Marshal.PtrToStructure(m.LParam, typeof(Rect));
                // Clears the previous MinimumSize before default handling, so a larger old minimum
                // cannot stop the form from taking the suggested rectangle.
                form.MinimumSize = Size.Empty;
                base.WndProc(ref m);
                if (rect.Right > rect.Left && rect.Bottom > rect.Top) {
                    form.Bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
                // initial is false here, so Apply keeps the client size just set from the
                // rectangle, capped to the working area.
                Layout.Apply(dpi, false);
            }
            public void Dispose() {
                ReleaseHandle();
                Layout.Dispose();
            }
        }
        private static readonly Dictionary<Form, AttachedWindow> attached = new Dictionary<Form, AttachedWindow>();
        public static void Attach(Form form, float authoredScale) {
            // Forms of type DpiForm and forms that are already bound are skipped; AutoScaleMode
            // None stops the built-in WinForms scaling from stacking on top of this one.
            if (form is DpiForm || attached.ContainsKey(form)) return;
            form.AutoScaleMode = AutoScaleMode.None;
            AttachedWindow binding = new AttachedWindow(form, authoredScale);
            attached.Add(form, binding);
            form.Disposed += (s, e) => {
                binding.Dispose();
                attached.Remove(form);
            };
        }
        /// <summary>
        /// Throws KeyNotFoundException if the form was never attached.
        /// </summary>
        public static void PreviewAttached(Form form, int dpi) {
            attached[form].Layout.Apply(dpi, true);
        }
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr handle);
        public static int WindowDpi(Control c) {
            // Uses GetDpiForWindow when a handle exists and the call returns a non-zero value;
            // otherwise, or when the entry point is missing from user32, it falls back to the
            // rounded DpiX of the control's Graphics.
            try { if (c.IsHandleCreated) { uint dpi = GetDpiForWindow(c.Handle); if (dpi > 0) return (int)dpi; } } catch (EntryPointNotFoundException) { }
            using (Graphics g = c.CreateGraphics()) return (int)Math.Round((double)g.DpiX);
        }
        private readonly Form form;
        private readonly float authored;
        private readonly Size logicalClient, logicalMinimum;
        private readonly Action<float> changed;
        private readonly bool virtualCanvas;
        /// <summary>
        /// Guards against re-entry: calls made while Apply is running return at once.
        /// </summary>
        private bool applying;
        private readonly List<Item> items = new List<Item>();
        private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        public DpiLayout(Form form, float authoredScale, Action<float> changed, bool virtualCanvas, bool measureAutoSize = false) {
            this.form = form; authored = Math.Max(0.5f, authoredScale); this.changed = changed; this.virtualCanvas = virtualCanvas;
            // For AutoSize forms, fonts are first set at the authored scale and the form is fixed
            // at its preferred size with AutoSize off. The provisional items are then discarded,
            // so the final Capture records the settled sizes.
            if (measureAutoSize) {
                Capture(form);
                foreach (Item item in items) item.Control.Font = PixelFont(item, authored);
                form.PerformLayout();
                form.Size = form.GetPreferredSize(Size.Empty);
                form.AutoSize = false;
                items.Clear();
            }
            logicalClient = Logical(form.ClientSize);
            Size frame = form.Size - form.ClientSize;
            // The logical minimum is a client-area size: the form's MinimumSize less the frame,
            // with each side at least 1. If MinimumSize is empty, the starting client size is
            // used.
            logicalMinimum = form.MinimumSize.IsEmpty ? logicalClient : Logical(new Size(Math.Max(1, form.MinimumSize.Width - frame.Width), Math.Max(1, form.MinimumSize.Height - frame.Height)));
            Capture(form);
        }
        /// <summary>
        /// For example, with authored set to 1.5, a width of 300 becomes 200.
        /// </summary>
        private Size Logical(Size v) { return new Size((int)Math.Round(v.Width / authored), (int)Math.Round(v.Height / authored)); }
        private void Capture(Control c) {
            if (c is ContainerControl container) container.AutoScaleMode = AutoScaleMode.None;
            // Pixel-unit fonts are divided by authored. Point fonts are converted at 96 DPI
            // without that division, so 9pt becomes 12px.
            Item item = new Item { Control = c, Bounds = new RectangleF(c.Left / authored, c.Top / authored, c.Width / authored, c.Height / authored), Padding = c.Padding, Margin = c.Margin, Minimum = c.MinimumSize, Maximum = c.MaximumSize, Family = c.Font.FontFamily.Name, Style = c.Font.Style, Pixels = c.Font.Unit == GraphicsUnit.Pixel ? c.Font.Size / authored : c.Font.SizeInPoints * 96f / 72f };
            if (c is TableLayoutPanel table) {
                item.Rows = new float[table.RowStyles.Count];
                for (int i = 0; i < item.Rows.Length; i++) item.Rows[i] = table.RowStyles[i].SizeType == SizeType.Absolute ? table.RowStyles[i].Height / authored : -1;
                item.Columns = new float[table.ColumnStyles.Count];
                for (int i = 0; i < item.Columns.Length; i++) item.Columns[i] = table.ColumnStyles[i].SizeType == SizeType.Absolute ? table.ColumnStyles[i].Width / authored : -1;
            }
            if (c is ListView list) { item.ListColumns = new int[list.Columns.Count]; for (int i = 0; i < item.ListColumns.Length; i++) item.ListColumns[i] = (int)Math.Round(list.Columns[i].Width / authored); }
            items.Add(item);
            // Captures in pre-order, parents before children. Apply suspends layout in this order
            // and resumes it in reverse.
            foreach (Control child in c.Controls) Capture(child);
        }
        private Font PixelFont(Item item, float scale) {
            // Rounds to quarter pixels to limit the number of cached fonts: 13px at scale 1.1 is
            // 14.3, which becomes 14.25. Math.Max keeps the size at 1 or more.
            float size = (float)Math.Round(item.Pixels * scale * 4) / 4;
            string key = item.Family + "|" + size.ToString("R") + "|" + (int)item.Style;
            Font result;
            if (!fonts.TryGetValue(key, out result)) { result = new Font(item.Family, Math.Max(1, size), item.Style, GraphicsUnit.Pixel); fonts.Add(key, result); }
            return result;
        }
        private Padding Scaled(Padding p, float ratio) { return new Padding((int)Math.Round(p.Left * ratio), (int)Math.Round(p.Top * ratio), (int)Math.Round(p.Right * ratio), (int)Math.Round(p.Bottom * ratio)); }
        public void Apply(int dpi, bool initial) {
            // A DPI outside 72–480 is ignored. Bounds, fonts and table sizes are logical values
            // times scale; padding, margins and size limits are authored values times ratio. With
            // authored 1.25 and DPI 144, scale is 1.5 and ratio is 1.2.
            if (applying || form.IsDisposed || dpi < 72 || dpi > 480) return;
            applying = true;
            float scale = dpi / 96f, ratio = scale / authored;
            // The scroll offset is saved and reset, so new child positions are not shifted by
            // scrolling. It is restored negated because AutoScrollPosition reads negative but is
            // set with positive values.
            Point scroll = form.AutoScrollPosition;
            bool committed = false;
            form.SuspendLayout();
            foreach (Item item in items) if (item.Control != form && !item.Control.IsDisposed) item.Control.SuspendLayout();
            try {
                form.MinimumSize = Size.Empty;
                form.AutoScrollPosition = Point.Empty;
                if (changed != null) changed(scale);
                foreach (Item item in items) {
                    Control c = item.Control;
                    if (c.IsDisposed) continue;
                    c.Padding = Scaled(item.Padding, ratio);
                    c.Margin = Scaled(item.Margin, ratio);
                    c.Font = PixelFont(item, scale);
                    if (c != form) {
                        c.MinimumSize = new Size((int)Math.Round(item.Minimum.Width * ratio), (int)Math.Round(item.Minimum.Height * ratio));
                        c.MaximumSize = new Size((int)Math.Round(item.Maximum.Width * ratio), (int)Math.Round(item.Maximum.Height * ratio));
                        RectangleF b = item.Bounds;
                        // Undocked, non-AutoSize controls get full bounds. Controls docked to an
                        // edge get only their thickness across the dock axis, and Fill or AutoSize
                        // controls are left to layout.
                        if (c.Dock == DockStyle.None && !c.AutoSize) c.SetBounds((int)Math.Round(b.X * scale), (int)Math.Round(b.Y * scale), (int)Math.Round(b.Width * scale), (int)Math.Round(b.Height * scale));
                        else {
                            if ((c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom) && !c.AutoSize) c.Height = (int)Math.Round(b.Height * scale);
                            if ((c.Dock == DockStyle.Left || c.Dock == DockStyle.Right) && !c.AutoSize) c.Width = (int)Math.Round(b.Width * scale);
                        }
                    }
                    if (c is TableLayoutPanel table) {
                        for (int i = 0; i < item.Rows.Length; i++) if (item.Rows[i] >= 0) table.RowStyles[i].Height = item.Rows[i] * scale;
                        for (int i = 0; i < item.Columns.Length; i++) if (item.Columns[i] >= 0) table.ColumnStyles[i].Width = item.Columns[i] * scale;
                    }
                    if (c is ListView list && item.ListColumns != null) for (int i = 0; i < item.ListColumns.Length; i++) list.Columns[i].Width = (int)Math.Round(item.ListColumns[i] * scale);
                    // For owner-drawn combos, the item height is the font height plus ceil(scale),
                    // so scale 1.5 adds 2 pixels.
                    if (c is ComboBox combo && combo.DrawMode != DrawMode.Normal) combo.ItemHeight = Math.Max(1, combo.Font.Height + (int)Math.Ceiling(scale));
                }
                Rectangle work = Screen.FromControl(form).WorkingArea;
                Size frame = form.Size - form.ClientSize;
                // The working area less the frame and a 16-pixel margin, at least 200 by 160.
                Size maximum = new Size(Math.Max(200, work.Width - frame.Width - 16), Math.Max(160, work.Height - frame.Height - 16));
                // Maximized and non-top-level forms keep their size. An initial apply scales the
                // logical client size; later applies only cap the current client size.
                if (form.TopLevel && form.WindowState != FormWindowState.Maximized) form.ClientSize = initial ? new Size(Math.Min(maximum.Width, (int)Math.Round(logicalClient.Width * scale)), Math.Min(maximum.Height, (int)Math.Round(logicalClient.Height * scale))) : new Size(Math.Min(maximum.Width, form.ClientSize.Width), Math.Min(maximum.Height, form.ClientSize.Height));
                form.AutoScroll = virtualCanvas;
                // With a virtual canvas, the form scrolls whenever its client area is smaller than
                // the scaled logical minimum.
                form.AutoScrollMinSize = virtualCanvas ? new Size((int)Math.Round(logicalMinimum.Width * scale), (int)Math.Round(logicalMinimum.Height * scale)) : Size.Empty;
                form.MinimumSize = form.TopLevel ? new Size(Math.Min(maximum.Width, (int)Math.Round(logicalMinimum.Width * scale)) + frame.Width, Math.Min(maximum.Height, (int)Math.Round(logicalMinimum.Height * scale)) + frame.Height) : Size.Empty;
                // Resumes in reverse capture order, children before parents; committed stops the
                // finally block from resuming a second time.
                for (int i = items.Count - 1; i >= 0; i--) if (items[i].Control != form && !items[i].Control.IsDisposed) items[i].Control.ResumeLayout(true);
                form.ResumeLayout(true); committed = true; form.PerformLayout();

                // Each pass can change sizes that the others depend on, such as wrap widths, flow
                // heights and row heights, so the adjustments are repeated a fixed three times.
                for (int pass = 0; pass < 3; pass++) {
                    foreach (Item item in items) {
                        Control c = item.Control;
                        if (c.IsDisposed || !c.Visible) continue;
                        // AutoSize tables and flows docked top or bottom are capped at the
                        // parent's display width less their margins, so they wrap instead of
                        // growing wider.
                        if (c.AutoSize && (c is TableLayoutPanel || c is FlowLayoutPanel) && c.Parent != null && (c.Dock == DockStyle.Top || c.Dock == DockStyle.Bottom)) { int wrap = Math.Max(1, c.Parent.DisplayRectangle.Width - c.Margin.Horizontal); c.MaximumSize = new Size(wrap, c.MaximumSize.Height); c.Width = wrap; }
                        // Sets a flow panel's minimum height to its preferred height at its
                        // current width.
                        if (c is FlowLayoutPanel flow && flow.AutoSize && flow.ClientSize.Width > 0) { int height = flow.GetPreferredSize(new Size(flow.ClientSize.Width, 0)).Height; flow.MinimumSize = new Size(flow.MinimumSize.Width, Math.Max(1, height)); }
                        if (c.Parent is TableLayoutPanel parentTable && (c is ComboBox || c is Button)) {
                            int row = parentTable.GetPositionFromControl(c).Row;
                            // Absolute rows only ever grow here, to fit a combo's or button's
                            // preferred height plus its vertical margin.
                            if (row >= 0 && row < parentTable.RowStyles.Count && parentTable.RowStyles[row].SizeType == SizeType.Absolute) parentTable.RowStyles[row].Height = Math.Max(parentTable.RowStyles[row].Height, c.GetPreferredSize(new Size(c.Width, 0)).Height + c.Margin.Vertical);
                        }
                        if (c is ScrollableControl scrolling && scrolling != form && scrolling.AutoScroll && c is TableLayoutPanel) {
                            int extent = c.Padding.Vertical;
                            // Subtracting AutoScrollPosition.Y, which is zero or negative, gives
                            // the child's unscrolled bottom edge.
                            foreach (Control child in c.Controls) if (child.Visible) extent = Math.Max(extent, child.Bottom - scrolling.AutoScrollPosition.Y + child.Margin.Bottom + c.Padding.Bottom);
                            scrolling.AutoScrollMinSize = new Size(0, extent);
                        }
                    }
                    form.PerformLayout();
                }
                // A normal-state form is moved back inside the working area if the resize pushed
                // any edge outside it.
                if (form.TopLevel && form.WindowState == FormWindowState.Normal) form.Location = new Point(Math.Max(work.Left, Math.Min(form.Left, work.Right - form.Width)), Math.Max(work.Top, Math.Min(form.Top, work.Bottom - form.Height)));
                form.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
                DpiForm dpiForm = form as DpiForm;
                if (dpiForm != null) dpiForm.DpiLayoutApplied();
                form.Invalidate(true);
            } finally {
                // If an exception occurs before the commit, children resume without layout and the
                // form resumes with it; applying is always cleared.
                if (!committed) {
                    foreach (Item item in items)
                        if (item.Control != form && !item.Control.IsDisposed)
                            item.Control.ResumeLayout(false);
                    form.ResumeLayout(true);
                }
                applying = false;
            }
        }
        /// <summary>
        /// Disposes every cached font and empties the cache; AttachedWindow calls this after
        /// releasing the handle.
        /// </summary>
        public void Dispose() { foreach (Font font in fonts.Values) font.Dispose(); fonts.Clear(); }
    }
}
