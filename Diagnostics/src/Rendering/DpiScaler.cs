/*
 * Rescales a form and all its child controls for a monitor DPI, working from a layout recorded at
 * a known authored scale rather than compounding earlier scalings. The constructor walks the
 * control tree once and stores each control's bounds and font size divided by the authored scale.
 * ApplyScale multiplies those logical values by the target scale, then runs a few layout passes to
 * settle auto-sized panels, table rows and scroll extents. The nested watcher, registered through
 * Attach, runs ApplyScale when the form is first shown and again on each DPI change message.
 * Static helpers give callers that size controls themselves a cached screen scale and shared
 * fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Rendering {
    // Scales a WinForms form proportionally to the monitor DPI.
    // Each control is restored from its recorded logical layout at the target scale.
    internal sealed class DpiScaler : IDisposable {
        /// <summary>
        /// One watcher per attached form, held in a static map; an entry is removed when its form
        /// is disposed.
        /// </summary>
        private static readonly Dictionary<Form,FormScaleWatcher> attached=new Dictionary<Form,FormScaleWatcher>();
        private readonly Form form;
        private readonly List<ControlSnapshot> items=new List<ControlSnapshot>();
        /// <summary>
        /// Fonts created by Fit, cached per family, rounded pixel size and style; this instance
        /// owns them and Dispose releases them.
        /// </summary>
        private readonly Dictionary<string,Font> fonts=new Dictionary<string,Font>();
        /// <summary>
        /// Scale at which the form was laid out, clamped to at least 0.5 by the constructor; stored
        /// sizes are divided by it.
        /// </summary>
        private readonly float authored;
        private readonly Size logicalClient;
        private readonly Size logicalMinimum;
        private readonly Action<float> changed;
        private readonly bool virtualCanvas;
        private bool applying;
        [DllImport("user32.dll",EntryPoint="GetDpiForWindow")]private static extern uint GetDpiForWindow(IntPtr hwnd);
        /// <summary>
        /// Forms that are already DpiAwareForm instances or already attached are ignored, so
        /// calling this twice adds no second watcher. AutoScaleMode is turned off so WinForms does
        /// not scale the form on top of this class.
        /// </summary>
        public static void Attach(Form form,float authoredScale){
            if(form is DpiAwareForm||attached.ContainsKey(form))return;
            form.AutoScaleMode=AutoScaleMode.None;
            FormScaleWatcher binding=new FormScaleWatcher(form,authoredScale);attached.Add(form,binding);
            form.Disposed+=delegate{binding.Dispose();attached.Remove(form);};
        }
        /// <summary>
        /// The form must have been passed to Attach first; the dictionary indexer throws otherwise.
        /// The client size is rebuilt from the logical size.
        /// </summary>
        public static void ApplyDpi(Form attachedForm,int dpi){attached[attachedForm].Layout.ApplyScale(dpi,true);}
        public static int GetDpi(Control control){
            // Prefers the per-window DPI once a handle exists. If the user32 entry point is
            // missing, or it returns 0, the DPI is read from a Graphics object for the control
            // instead.
            try{if(control.IsHandleCreated){uint dpi=GetDpiForWindow(control.Handle);if(dpi>0)return (int)dpi;}}
            catch(EntryPointNotFoundException){}
            using(Graphics graphics=control.CreateGraphics())return (int)Math.Round(graphics.DpiX);
        }
        // The screen scale for code that sizes controls itself, read once from the screen device
        // context (144 DPI gives 1.5); 1 where it cannot be read.
        private static float screenScale;
        private static readonly Dictionary<string,Font> shared=new Dictionary<string,Font>();
        /// <summary>
        /// Cached after the first successful read, because a positive field short-circuits later
        /// calls. A failed read caches 1, so the screen is not queried again.
        /// </summary>
        private static float ScreenScale(){
            if(screenScale>0)return screenScale;
            try{using(Graphics graphics=Graphics.FromHwnd(IntPtr.Zero))screenScale=graphics.DpiX>0?graphics.DpiX/96f:1f;}catch{screenScale=1f;}
            return screenScale;
        }
        /// <summary>
        /// A logical 96-DPI length in screen pixels, rounded: Scale(15) is 15 at 96 DPI and 23 at 144.
        /// </summary>
        public static int Scale(double length){return (int)Math.Round(length*ScreenScale());}
        /// <summary>
        /// The UI face (or the mono face) at a logical pixel size scaled to the screen. Fonts are
        /// shared per size and style and live for the process, so callers must not dispose them.
        /// </summary>
        public static Font UiFont(float logicalPixels,FontStyle style,bool mono){
            // Pixel sizes are rounded to quarter pixels so nearby requests share a cache entry: 11
            // logical pixels at scale 1.25 gives 13.75.
            float pixels=(float)Math.Round(logicalPixels*ScreenScale()*4)/4;
            string family=mono?ThemeHelper.MonoFont:ThemeHelper.PrimaryFont;
            string key=family+Resources.UiText.ah()+pixels.ToString(System.Globalization.CultureInfo.InvariantCulture)+Resources.UiText.ah()+((int)style).ToString();
            Font font;
            // Cached fonts stay in the shared map and are never disposed. Sizes below 1 pixel are
            // raised to 1.
            if(!shared.TryGetValue(key,out font)){font=new Font(family,Math.Max(1,pixels),style,GraphicsUnit.Pixel);shared.Add(key,font);}
            return font;
        }
        public DpiScaler(Form owner,float authoredScale,Action<float>onScaleChanged,bool useVirtualCanvas,bool measureAutoSize=false){
            // onScaleChanged may be null. It receives the target scale (DPI/96) before any control
            // is resized.
            form=owner;authored=Math.Max(0.5f,authoredScale);changed=onScaleChanged;virtualCanvas=useVirtualCanvas;
            // With measureAutoSize set, fonts are applied at the authored scale and the auto-sized client size
            // is measured and fixed. The snapshots are then cleared so the Register call below
            // does not add duplicates.
            if(measureAutoSize){
                // Registers a first, temporary snapshot so the fonts can be set at the authored
                // scale before the auto-size is measured.
                Register(owner);
                foreach(ControlSnapshot item in items)item.Control.Font=Fit(item,authored);
                owner.PerformLayout();
                // Fixes the window at its preferred size, then turns AutoSize off so later
                // rescaling works from this measured size.
                owner.Size=owner.GetPreferredSize(Size.Empty);
                owner.AutoSize=false;items.Clear();
            }
            // The captured client size and minimum are stored in logical units, so they must be
            // read after any auto-size measurement above.
            logicalClient=Logical(owner.ClientSize);
            // The window frame is subtracted so the minimum stays a client-area size. An empty
            // MinimumSize falls back to the logical client size.
            Size frame=owner.Size-owner.ClientSize;
            logicalMinimum=owner.MinimumSize.IsEmpty?logicalClient
                :Logical(new Size(Math.Max(1,owner.MinimumSize.Width-frame.Width),Math.Max(1,owner.MinimumSize.Height-frame.Height)));
            Register(owner);
        }
        /// <summary>
        /// Divides by the authored scale and rounds: 500x400 at 1.25 becomes 400x320.
        /// </summary>
        private Size Logical(Size authoredSize){return new Size((int)Math.Round(authoredSize.Width/authored),(int)Math.Round(authoredSize.Height/authored));}
        private void Register(Control control){
            // Turns off automatic scaling on nested containers as well, so their own scaling does
            // not add to this class's.
            if(control is ContainerControl container)container.AutoScaleMode=AutoScaleMode.None;
            // Bounds are stored in logical units, but padding, margin and min/max sizes stay in
            // authored pixels and are later scaled by target/authored. Pixel-unit fonts are
            // divided by the authored scale; point fonts are converted at 96 DPI, so 9 pt becomes
            // 12 pixels.
            ControlSnapshot item=new ControlSnapshot{Control=control,Bounds=new RectangleF(control.Left/authored,control.Top/authored,control.Width/authored,control.Height/authored),Padding=control.Padding,Margin=control.Margin,
                Minimum=control.MinimumSize,Maximum=control.MaximumSize,Family=control.Font.FontFamily.Name,Style=control.Font.Style,Pixels=control.Font.Unit==GraphicsUnit.Pixel?control.Font.Size/authored:control.Font.SizeInPoints*96f/72f};
            if(control is TableLayoutPanel table){
                item.Rows=new float[table.RowStyles.Count];
                // Only absolute row and column sizes are recorded; -1 marks percent and auto
                // styles, which ApplyScale leaves alone.
                for(int i=0;i<item.Rows.Length;i++)item.Rows[i]=table.RowStyles[i].SizeType==SizeType.Absolute?table.RowStyles[i].Height/authored:-1;
                item.Columns=new float[table.ColumnStyles.Count];
                for(int i=0;i<item.Columns.Length;i++)item.Columns[i]=table.ColumnStyles[i].SizeType==SizeType.Absolute?table.ColumnStyles[i].Width/authored:-1;
            }
            if(control is ListView lv){
                item.ListColumns=new int[lv.Columns.Count];
                for(int i=0;i<item.ListColumns.Length;i++)item.ListColumns[i]=(int)Math.Round(lv.Columns[i].Width/authored);
            }
            items.Add(item);
            // The recursion adds a parent before its children, so items is in pre-order with the
            // form first.
            foreach(Control child in control.Controls)Register(child);
        }
        private Font Fit(ControlSnapshot snapshot,float scale){
            // snapshot.Pixels is a logical 96-DPI size, so it is multiplied by the full target
            // scale and rounded to a quarter pixel.
            float pixels=(float)Math.Round(snapshot.Pixels*scale*4)/4;
            string key=snapshot.Family+Resources.UiText.ah()+pixels.ToString(Resources.UiText.Bbs())+Resources.UiText.ah()+((int)snapshot.Style).ToString();
            Font font;
            if(!fonts.TryGetValue(key,out font)){font=new Font(snapshot.Family,Math.Max(1,pixels),snapshot.Style,GraphicsUnit.Pixel);fonts.Add(key,font);}
            return font;
        }
        /// <summary>
        /// Each side is rounded on its own: at a ratio of 1.2, a padding of 10 becomes 12.
        /// </summary>
        private Padding Fit(Padding padding,float ratio){return new Padding((int)Math.Round(padding.Left*ratio),(int)Math.Round(padding.Top*ratio),(int)Math.Round(padding.Right*ratio),(int)Math.Round(padding.Bottom*ratio));}
        public void ApplyScale(int dpi,bool rebuildClientSize){
            // Calls made while a rescale is already running are ignored, for example when the
            // callback or a resize leads back here. DPIs outside 72 to 480 are also ignored.
            if(applying||form.IsDisposed||dpi<72||dpi>480)return;
            applying=true;
            // At 144 DPI with an authored scale of 1.25, target is 1.5 and ratio is 1.2. A logical
            // X of 80 then maps to 120.
            float target=dpi/96f,ratio=target/authored;
            // Saved so the scroll offset can be restored after the layout is rebuilt.
            Point scroll=form.AutoScrollPosition;
            bool rendered=false;
            form.SuspendLayout();
            foreach(ControlSnapshot item in items)if(!ReferenceEquals(item.Control,form)&&!item.Control.IsDisposed)item.Control.SuspendLayout();
            try{
                // Clears the minimum and the scroll offset first, so the old minimum cannot block
                // the smaller or larger sizes set below.
                form.MinimumSize=Size.Empty;
                form.AutoScrollPosition=Point.Empty;
                if(changed!=null)changed(target);
                foreach(ControlSnapshot item in items){
                    Control control=item.Control;if(control.IsDisposed)continue;
                    control.Padding=Fit(item.Padding,ratio);control.Margin=Fit(item.Margin,ratio);control.Font=Fit(item,target);
                    if(!ReferenceEquals(control,form)){
                        control.MinimumSize=new Size((int)Math.Round(item.Minimum.Width*ratio),(int)Math.Round(item.Minimum.Height*ratio));
                        control.MaximumSize=new Size((int)Math.Round(item.Maximum.Width*ratio),(int)Math.Round(item.Maximum.Height*ratio));
                        RectangleF bounds=item.Bounds;
                        // Only geometry the layout engine does not own is set. Undocked controls
                        // get full bounds, Top/Bottom-docked controls get their height only,
                        // Left/Right-docked controls get their width only, and auto-sized controls
                        // keep their size.
                        if(control.Dock==DockStyle.None&&!control.AutoSize)control.SetBounds((int)Math.Round(bounds.X*target),(int)Math.Round(bounds.Y*target),(int)Math.Round(bounds.Width*target),(int)Math.Round(bounds.Height*target));
                        else if((control.Dock==DockStyle.Top||control.Dock==DockStyle.Bottom)&&!control.AutoSize)control.Height=(int)Math.Round(bounds.Height*target);
                        else if((control.Dock==DockStyle.Left||control.Dock==DockStyle.Right)&&!control.AutoSize)control.Width=(int)Math.Round(bounds.Width*target);
                    }
                    if(control is TableLayoutPanel table){
                        for(int i=0;i<item.Rows.Length;i++)if(item.Rows[i]>=0)table.RowStyles[i].Height=item.Rows[i]*target;
                        for(int i=0;i<item.Columns.Length;i++)if(item.Columns[i]>=0)table.ColumnStyles[i].Width=item.Columns[i]*target;
                    }
                    if(control is ListView listView&&item.ListColumns!=null)for(int i=0;i<item.ListColumns.Length;i++)listView.Columns[i].Width=(int)Math.Round(item.ListColumns[i]*target);
                    // Owner-drawn combo boxes need their item height set by hand; at scale 1.5 it
                    // is the font height plus 2.
                    if(control is ComboBox combo&&combo.DrawMode!=DrawMode.Normal)combo.ItemHeight=Math.Max(1,combo.Font.Height+(int)Math.Ceiling(target));
                }
                Rectangle screen=Screen.FromControl(form).WorkingArea;Size frame=form.Size-form.ClientSize;
                // The largest client size is the working area minus the frame and a 16-pixel
                // margin, but never below 200x160.
                Size maximum=new Size(Math.Max(200,screen.Width-frame.Width-16),Math.Max(160,screen.Height-frame.Height-16));
                // With rebuildClientSize set, the client size is rebuilt from the logical size. Otherwise the
                // current size, already set from the suggested rectangle, is kept and only capped
                // to the screen.
                if(form.TopLevel&&form.WindowState!=FormWindowState.Maximized)form.ClientSize=rebuildClientSize
                    ?new Size(Math.Min(maximum.Width,(int)Math.Round(logicalClient.Width*target)),Math.Min(maximum.Height,(int)Math.Round(logicalClient.Height*target)))
                    :new Size(Math.Min(maximum.Width,form.ClientSize.Width),Math.Min(maximum.Height,form.ClientSize.Height));
                form.AutoScroll=virtualCanvas;
                // With a virtual canvas, the form scrolls once it is smaller than the scaled
                // logical minimum instead of shrinking its content.
                form.AutoScrollMinSize=virtualCanvas?new Size((int)Math.Round(logicalMinimum.Width*target),(int)Math.Round(logicalMinimum.Height*target)):Size.Empty;
                form.MinimumSize=form.TopLevel
                    ?new Size(Math.Min(maximum.Width,(int)Math.Round(logicalMinimum.Width*target))+frame.Width,Math.Min(maximum.Height,(int)Math.Round(logicalMinimum.Height*target))+frame.Height):Size.Empty;
                // Resume children in reverse registration order, then the form.
                for(int i=items.Count-1;i>=0;i--)if(!ReferenceEquals(items[i].Control,form)&&!items[i].Control.IsDisposed)items[i].Control.ResumeLayout(true);
                form.ResumeLayout(true);
                // Marks that every control was resumed, so the finally block does not resume them
                // a second time.
                rendered=true;
                form.PerformLayout();
                // The width clamping, the flow heights and the row heights depend on each other.
                // Three passes, each followed by a layout, let later passes see sizes set by
                // earlier ones.
                for(int pass=0;pass<3;pass++){
                    foreach(ControlSnapshot item in items){
                        Control control=item.Control;if(control.IsDisposed||!control.Visible)continue;
                        // Docked AutoSize layout panels are clamped to the width available in their parent.
                        if(control.AutoSize&&(control is TableLayoutPanel||control is FlowLayoutPanel)&&control.Parent!=null&&
                            (control.Dock==DockStyle.Top||control.Dock==DockStyle.Bottom)){
                            // The width is the parent's display width less this control's
                            // horizontal margin, but at least 1.
                            int usable=Math.Max(1,control.Parent.DisplayRectangle.Width-control.Margin.Horizontal);
                            control.MaximumSize=new Size(usable,control.MaximumSize.Height);control.Width=usable;
                        }
                        // Reserve the height a wrapping FlowLayoutPanel needs at its current width.
                        if(control is FlowLayoutPanel flow&&flow.AutoSize&&flow.ClientSize.Width>0)
                            flow.MinimumSize=new Size(flow.MinimumSize.Width,Math.Max(1,flow.GetPreferredSize(new Size(flow.ClientSize.Width,0)).Height));
                        TableLayoutPanel parent=control.Parent as TableLayoutPanel;
                        if(parent!=null&&(control is ComboBox||control is Button)){
                            int row=parent.GetPositionFromControl(control).Row;
                            if(row>=0&&row<parent.RowStyles.Count&&parent.RowStyles[row].SizeType==SizeType.Absolute){
                                RowStyle style=parent.RowStyles[row];float current=parent.RowStyles[row].Height;
                                // A row only grows here, never shrinks, so the tallest combo box
                                // or button in it decides its height.
                                style.Height=Math.Max(current,control.GetPreferredSize(new Size(control.Width,0)).Height+control.Margin.Vertical);
                            }
                        }
                        // Derive a scrolling table's AutoScrollMinSize from its visible content.
                        ScrollableControl scrollable=control as ScrollableControl;
                        if(scrollable!=null&&!ReferenceEquals(scrollable,form)&&scrollable.AutoScroll&&control is TableLayoutPanel){
                            int needed=control.Padding.Vertical;
                            // AutoScrollPosition.Y is zero or negative, so subtracting it turns a
                            // child's on-screen bottom into its position within the scrolled
                            // content.
                            foreach(Control child in control.Controls)if(child.Visible)needed=Math.Max(needed,child.Bottom-scrollable.AutoScrollPosition.Y+child.Margin.Bottom+control.Padding.Bottom);
                            scrollable.AutoScrollMinSize=new Size(0,needed);
                        }
                    }
                    form.PerformLayout();
                }
                if(form.TopLevel&&form.WindowState==FormWindowState.Normal)
                    form.Location=new Point(Math.Max(screen.Left,Math.Min(form.Left,screen.Right-form.Width)),Math.Max(screen.Top,Math.Min(form.Top,screen.Bottom-form.Height)));
                // AutoScrollPosition reads back as negative values but must be set with positive
                // ones, so the saved offset is negated.
                form.AutoScrollPosition=new Point(-scroll.X,-scroll.Y);
                DpiAwareForm blower=form as DpiAwareForm;if(blower!=null)blower.OnLayoutReady();
                form.Invalidate(true);
            }finally{
                if(!rendered){
                    // Reached only if an exception stopped the rescale before resume. Children
                    // resume without layout, then the form is laid out once.
                    foreach(ControlSnapshot item in items)if(!ReferenceEquals(item.Control,form)&&!item.Control.IsDisposed)item.Control.ResumeLayout(false);
                    form.ResumeLayout(true);
                }
                applying=false;
            }
        }
        /// <summary>
        /// Releases only this instance's fonts. Fonts from UiFont are shared and are kept.
        /// </summary>
        public void Dispose(){foreach(Font font in fonts.Values)font.Dispose();fonts.Clear();}
        sealed class ControlSnapshot{
            /// <summary>
            /// Holds one control's recorded layout. Bounds and Pixels are logical; Padding, Margin,
            /// Minimum and Maximum are in authored pixels; the row, column and list-column arrays
            /// are set only for tables and list views.
            /// </summary>
            public Control Control;public RectangleF Bounds;public Padding Padding,Margin;public Size Minimum,Maximum;
            public string Family;public float Pixels;public FontStyle Style;public float[] Rows,Columns;public int[] ListColumns;
        }
        // Listens for DPI change messages on the form's handle and rescales the form to the new DPI.
        sealed class FormScaleWatcher:NativeWindow,IDisposable{
            readonly Form form;internal readonly DpiScaler Layout;
            public FormScaleWatcher(Form owner,float authoredScale){
                // Uses a virtual canvas, and measures the auto-size when the form is AutoSize.
                form=owner;Layout=new DpiScaler(owner,authoredScale,null,true,owner.AutoSize);
                // The handle is reattached each time the form's handle is recreated and released
                // when it is destroyed.
                owner.HandleCreated+=delegate{AssignHandle(owner.Handle);};owner.HandleDestroyed+=delegate{ReleaseHandle();};
                // Scales once the form is first shown, using the DPI of the window's current
                // monitor.
                owner.Shown+=delegate{Layout.ApplyScale(DpiScaler.GetDpi(owner),true);};
                if(owner.IsHandleCreated)AssignHandle(owner.Handle);
            }
            [StructLayout(LayoutKind.Sequential)]struct NativeRect{public int Left,Top,Right,Bottom;}
            protected override void WndProc(ref Message m){
                // All messages except the DPI change, and any message without a suggested
                // rectangle, go to the window's normal handling.
                if(m.Msg!=0x2E0||m.LParam==IntPtr.Zero){base.WndProc(ref m);return;}
                // The low word of WParam carries the new DPI, and LParam points to the suggested
                // window rectangle.
                int dpi=(int)(m.WParam.ToInt64()&0xFFFF);NativeRect suggested=(NativeRect)Marshal.PtrToStructure(m.LParam,typeof(NativeRect));
                // Cleared before the default handling so a minimum size left from the old DPI
                // cannot enlarge the suggested bounds.
                form.MinimumSize=Size.Empty;
                base.WndProc(ref m);
                if(suggested.Right>suggested.Left&&suggested.Bottom>suggested.Top)form.Bounds=Rectangle.FromLTRB(suggested.Left,suggested.Top,suggested.Right,suggested.Bottom);
                // Passes false so the suggested size just applied is kept and only capped to the
                // screen.
                Layout.ApplyScale(dpi,false);
            }
            /// <summary>
            /// Stops listening to the window, then disposes the scaler's fonts.
            /// </summary>
            public void Dispose(){ReleaseHandle();Layout.Dispose();}
        }
    }
}
