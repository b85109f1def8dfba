/*
 * Builds WinForms controls that are painted and sized from a swappable palette and a scale factor.
 * Each factory method sets up its control and registers closures in one or more lists: sizing for
 * fonts and scaled metrics, theme for colours, and dataUpdates for text drawn from live values.
 * Update runs sizing and then theme, Refresh runs theme and then data, and RefreshData runs data
 * alone. So a built control picks up its fonts and colours only when Update is called, while
 * custom paint handlers read the palette on every paint. Fonts come from a shared cache, are owned
 * by the workspace, and are disposed together.
 */
namespace MelviRo.FlashUi;

using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

/// <summary>The shared window backend: fonts, labels, cards, inputs and buttons hand-painted to the palette.</summary>
public sealed class Workspace : IDisposable
{
    /// <summary>
    /// Called on every theme pass and every custom paint, so pointing it at another palette and
    /// calling Refresh or Update recolours every control built here.
    /// </summary>
    public Func<Palette> Colors;
    /// <summary>
    /// Scale multiplies pixel metrics everywhere, while TextScale only enters Font and the combo
    /// item height. Radii are stored unscaled and multiplied by Scale when drawn.
    /// </summary>
    public float Scale = 1, TextScale = 1, ButtonRadius = 5, CardRadius = 7, InputRadius = 4, SegmentRadius = 6;
    public float ButtonPx = 13;
    public bool ButtonBold = true;
    /// <summary>
    /// The closure lists only grow. Every control built adds entries, and nothing removes them.
    /// </summary>
    private readonly List<Action> dataUpdates = [];
    private readonly List<Font> fonts = [];
    private readonly List<Action> theme = [];
    private readonly List<Action> sizing = [];
    public Workspace(Func<Palette> colors) { Colors = colors; }

    public Font Font(float px, bool bold = false, bool mono = false)
    {
        // Rounds to the nearest half pixel. For example, 13 px at Scale 1.15 gives about 14.95,
        // doubled to 29.9, rounded to 30, then halved to 15.
        var size = (float)Math.Round(px * TextScale * Scale * 2) / 2;
        // Sizes never go below 11 px times Scale, whatever the text scale.
        size = Math.Max(11 * Scale, size);
        // The cache matches on size, weight and family. OriginalFontName is compared first because
        // the family name can differ from the one requested when Windows substitutes a face.
        var found = fonts.Find(font => Math.Abs(font.Size - size) < 0.01 && font.Bold == bold && (font.OriginalFontName ?? font.FontFamily.Name) == (mono ? Resources.UiText.Mono() : Resources.UiText.UiName()));
        if (found == null)
        {
            // Pixel units keep the size independent of the point-to-pixel conversion of the
            // screen.
            found = new Font(mono ? Resources.UiText.Mono() : Resources.UiText.UiName(), size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            fonts.Add(found);
        }

        return found;
    }

    /// <summary>The display face at a scaled pixel size.</summary>
    public Font DisplayFont(float px)
    {
        // Unlike Font, this ignores TextScale, applies no rounding or minimum, and always returns
        // the regular weight.
        var size = px * Scale;
        var found = fonts.Find(font => (font.OriginalFontName ?? font.FontFamily.Name) == Resources.UiText.Display() && Math.Abs(font.Size - size) < 0.01);
        if (found == null)
        {
            found = new Font(Resources.UiText.Display(), size, FontStyle.Regular, GraphicsUnit.Pixel);
            fonts.Add(found);
        }

        return found;
    }

    public Label Label(string text, bool bold)
    {
        // UseMnemonic is off so an ampersand in the text shows literally instead of underlining
        // the next letter.
        var label = new Label { Text = text, AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false };
        // Bold labels take the main text colour, and plain ones take the muted colour.
        theme.Add(() => { label.ForeColor = bold ? Colors().Text : Colors().Muted; label.BackColor = Colors().Card; });
        sizing.Add(() => label.Font = Font(13, bold, false));
        return label;
    }

    /// <summary>A bordered section, the rounded block that holds each group of controls.</summary>
    public Card Card(string heading, string hint)
    {
        // A null or empty heading makes the card headerless, which removes the space reserved for
        // the heading in the padding below.
        var card = new Card { Heading = heading, Hint = hint, Headerless = string.IsNullOrEmpty(heading), Colors = Colors, Dock = DockStyle.Fill };
        theme.Add(() => { card.BackColor = Colors().Card; card.ForeColor = Colors().Text; card.Invalidate(); });
        sizing.Add(() =>
        {
            card.Scale = Scale;
            card.Radius = CardRadius;
            card.Font = Font(11, false, false);
            card.HeadingFont = Font(15, true, false);
            // The top padding is 61 scaled pixels with a heading and 17 without, so child controls
            // start below the drawn heading.
            card.Padding = new Padding((int)(18 * Scale), (int)((card.Headerless ? 17 : 61) * Scale), (int)(18 * Scale), (int)(17 * Scale));
            card.Invalidate();
        });
        return card;
    }

    /// <summary>A borderless grid on the card colour.</summary>
    public TableLayoutPanel Grid(int columns)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        theme.Add(() => grid.BackColor = Colors().Card);
        return grid;
    }

    /// <summary>The rounded field that wraps an input, so a box is never the flat bar Windows would draw.</summary>
    public InputFrame Input(Control input)
    {
        // Text boxes that mask their input get a PasswordFrame. Every other control gets a plain
        // InputFrame.
        var frame = input is TextBox { UseSystemPasswordChar: true } or TextBox { PasswordChar: not '\0' } ? new PasswordFrame((TextBox)input, Colors) : new InputFrame(input, Colors);
        frame.Dock = DockStyle.Fill;
        frame.Margin = new Padding(0, 4, 0, 4);
        theme.Add(() => input.BackColor = frame.BackColor = Colors().Input);
        theme.Add(() => { input.ForeColor = Colors().Text; frame.Invalidate(); });
        sizing.Add(() =>
        {
            frame.Scale = Scale;
            frame.Radius = InputRadius;
            // A text box is given the monospace face only when its Name equals the mono marker
            // name.
            input.Font = Font(14, false, input is TextBox textBox && textBox.Name == Resources.UiText.MonoName());
            if (input is ComboBox combo)
                combo.ItemHeight = (int)(23 * TextScale * Scale);
            frame.Margin = new Padding(0, (int)(6 * Scale), 0, (int)(6 * Scale));
            frame.PerformLayout();
        });
        if (input is ComboBox dropDown)
            dropDown.DropDown += (_, _) => FitDropDown(dropDown);
        return frame;
    }

    /// <summary>Widens a combo's pop-down to its longest item, within the screen.</summary>
    public static void FitDropDown(ComboBox combo)
    {
        var widest = 0;
        foreach (var item in combo.Items)
            widest = Math.Max(widest, TextMeasure.Measure(combo.GetItemText(item), combo.Font, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width);
        // Space for a scroll bar is added only when there are more items than the list shows at
        // once.
        var scroll = combo.Items.Count > combo.MaxDropDownItems ? SystemInformation.VerticalScrollBarWidth : 0;
        // For example, the widest item at 200 px with a 20 px font and no scroll bar gives 200 + 0
        // + 8 + 10 = 218.
        var fit = widest + scroll + 8 + combo.Font.Height / 2;
        var screen = Screen.FromControl(combo).WorkingArea.Width - 16;
        // The result is never narrower than the combo itself, nor wider than the working area less
        // 16 px. With a 150 px combo on a 1920 px screen, 218 is kept.
        combo.DropDownWidth = Math.Max(combo.Width, Math.Min(screen, fit));
    }

    public Control Field(TableLayoutPanel grid, int row, string caption, Control input)
    {
        // The two column styles are added only on the first Field call for a grid, so later rows
        // reuse them.
        if (grid.ColumnStyles.Count == 0)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }

        grid.Controls.Add(Label(caption, false), 0, row);
        var frame = Input(input);
        grid.Controls.Add(frame, 1, row);
        // Each Field call registers its own closure for the same column. All of them set the
        // caption column to 136 scaled pixels.
        sizing.Add(() => grid.ColumnStyles[0].Width = 136 * Scale);
        return frame;
    }

    public void Button(Button button, bool primary)
    {
        Button(button, () => primary);
    }

    /// <summary>A hand-painted rounded button, filled with the accent colour while it is the primary action.</summary>
    public void Button(Button button, Func<bool> primaryNow)
    {
        // Any span set in the designer is reset to one cell.
        if (button.Parent is TableLayoutPanel grid)
        {
            grid.SetColumnSpan(button, 1);
            grid.SetRowSpan(button, 1);
        }

        button.AutoSize = false;
        button.Dock = DockStyle.Fill;
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        // The hover flag is captured per button, so each button tracks the mouse on its own.
        var hover = false;
        button.MouseEnter += (_, _) => { hover = true; button.Invalidate(); };
        button.MouseLeave += (_, _) => { hover = false; button.Invalidate(); };
        button.Paint += (_, e) =>
        {
            var palette = Colors();
            var primary = primaryNow();
            // The fill is chosen in priority order: disabled, then primary, then hovered, then the
            // plain card colour.
            var fill = !button.Enabled ? palette.Disabled : primary ? palette.Accent : hover ? palette.Soft : palette.Card;
            // A primary button's label is white on a bright background colour, and otherwise the
            // background colour itself, so it contrasts with the accent fill.
            var label = !button.Enabled ? palette.Muted : primary ? palette.Background.GetBrightness() > 0.5 ? Color.White : palette.Background : palette.Text;

            // The corners outside the rounded face take the parent's colour
            using (var parent = new SolidBrush(button.Parent == null || button.Parent.BackColor.A != 255 ? palette.Card : button.Parent.BackColor))
                e.Graphics.FillRectangle(parent, button.ClientRectangle);

            // The half-pixel inset and size reduced by one keep the one-pixel border stroke inside
            // the client area.
            e.Graphics.SmoothingMode = ButtonRadius > 0 ? SmoothingMode.AntiAlias : SmoothingMode.None;
            using (var path = Drawing.Round(new RectangleF(0.5f, 0.5f, button.Width - 1, button.Height - 1), ButtonRadius * Scale))
            {
                using (Brush brush = new SolidBrush(fill)) e.Graphics.FillPath(brush, path);
                using Pen border = new(primary && button.Enabled ? palette.Accent : palette.Border);
                e.Graphics.DrawPath(border, path);
            }

            TextRenderer.DrawText(e.Graphics, button.Text, button.Font, button.ClientRectangle, label, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            // The focus rectangle is inset 4 px inside the face, in the accent colour over the
            // current fill.
            if (button.Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(button.ClientRectangle, -4, -4), palette.Accent, fill);
        };
        theme.Add(() => { button.BackColor = Colors().Card; button.ForeColor = Colors().Text; button.Invalidate(); });
        // Only the right margin scales. The top and bottom stay at 3 px.
        sizing.Add(() => { button.Font = Font(ButtonPx, ButtonBold, false); button.Margin = new Padding(0, 3, (int)(8 * Scale), 3); });
    }

    /// <summary>A caption above an input, rather than beside it.</summary>
    public TableLayoutPanel Stack(string caption, Control input, out Label label)
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The caption row starts at 20 px and is rescaled by the sizing closure below.
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var captionLabel = new Label { Text = caption, AutoSize = false, Dock = DockStyle.Fill, Margin = Padding.Empty, UseMnemonic = false, TextAlign = ContentAlignment.BottomLeft, AutoEllipsis = true };
        InputFrame frame = Input(input);
        grid.Controls.Add(captionLabel, 0, 0);
        grid.Controls.Add(frame, 0, 1);
        theme.Add(() => grid.BackColor = captionLabel.BackColor = Colors().Card);
        theme.Add(() => captionLabel.ForeColor = Colors().Muted);
        sizing.Add(() =>
        {
            captionLabel.Font = Font(11, true, false);
            grid.RowStyles[0].Height = 20 * Scale;
            frame.Margin = new Padding(0, (int)(3 * Scale), 0, 0);
        });
        label = captionLabel;
        return grid;
    }

    /// <summary>A drawn checkbox, its label in the warning colour while <paramref name="warning"/> holds.</summary>
    public void Check(CheckBox check, Func<string>? text, Func<bool>? warning)
    {
        check.Paint += (_, e) =>
        {
            var palette = Colors();
            // The background uses the parent's colour only when it is fully opaque, and falls back
            // to the card colour otherwise.
            using (var back = new SolidBrush(check.Parent?.BackColor.A == 255 ? check.Parent.BackColor : palette.Card)) e.Graphics.FillRectangle(back, check.ClientRectangle);
            // The box side is 17 px scaled, and it is vertically centred with a 2 px left gap.
            var box = (int)(17 * Scale);
            var rect = new Rectangle(2, (check.Height - box) / 2, box, box);
            using (var fill = new SolidBrush(check.Checked && check.Enabled ? palette.Accent : palette.Input)) e.Graphics.FillRectangle(fill, rect);
            using (var border = new Pen(!check.Enabled ? palette.Disabled : check.Checked ? palette.Accent : palette.Border)) e.Graphics.DrawRectangle(border, rect);
            if (check.Checked)
                TextRenderer.DrawText(e.Graphics, Resources.UiText.Dash(), check.Font, rect, check.Enabled ? palette.Background.GetBrightness() > 0.5 ? Color.White : palette.Background : palette.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // When a text delegate is given, it replaces the checkbox's own Text on every paint.
            var label = text != null ? text() : check.Text;
            TextRenderer.DrawText(e.Graphics, label, check.Font, new Rectangle(box + (int)(10 * Scale), 0, Math.Max(1, check.Width - box - (int)(10 * Scale)), check.Height),
                !check.Enabled ? palette.Muted : warning != null && warning() ? palette.Warning : palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };
    }

    /// <summary>Grey text inside an empty box, the placeholder (EM_SETCUEBANNER, which takes once the handle exists).</summary>
    public static void Cue(TextBox box, string text)
    {
        // The wParam of 1 asks Windows to keep showing the cue while the box has focus.
        EventHandler apply = (_, _) => SendMessage(box.Handle, 0x1501, 1, text);
        // Applying on HandleCreated restores the cue whenever the handle is recreated, since the
        // banner belongs to the native window.
        box.HandleCreated += apply;
        if (box.IsHandleCreated)
            apply(box, EventArgs.Empty);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    /// <summary>Opens a menu under a button, with each entry enabled or not as it opens.</summary>
    public void Menu(Button button, params MenuEntry[] entries)
    {
        var menu = new ContextMenuStrip();
        // The menu's lifetime is tied to the button, because nothing else holds it.
        button.Disposed += (_, _) => menu.Dispose();
        foreach (var entry in entries)
        {
            var current = entry;
            var item = new ToolStripMenuItem(current.Text);
            item.Click += (_, _) => current.Run();
            menu.Items.Add(item);
        }

        menu.Opening += (_, _) =>
        {
            menu.Font = Font(13, false, false);
            for (var i = 0; i < entries.Length; i++)
                menu.Items[i].Enabled = entries[i].Enabled == null || entries[i].Enabled!();
        };
        button.Click += (_, _) => menu.Show(button, new Point(0, button.Height));
    }

    /// <summary>The colour strip a warning panel keeps down its left edge, at any scale.</summary>
    public void Notice(Control panel)
    {
        panel.Paint += (_, e) =>
        {
            using Brush bar = new SolidBrush(Colors().Warning);
            // The strip is 3 px scaled, but never thinner than 3 px.
            e.Graphics.FillRectangle(bar, 0, 0, Math.Max(3, (int)(3 * Scale)), panel.Height);
        };
        theme.Add(() => { panel.BackColor = Colors().WarningFill; panel.ForeColor = Colors().Warning; if (panel is Label text) text.TextAlign = ContentAlignment.MiddleLeft; });
        sizing.Add(() => { panel.Font = Font(12, false, false); panel.Padding = new Padding((int)(12 * Scale), 0, (int)(12 * Scale), 0); });
    }

    /// <summary>Caption and value pairs in two columns, filled again on each data refresh.</summary>
    public TableLayoutPanel Data(string[] captions, Func<string[]> values)
    {
        var grid = Grid(2);
        grid.RowCount = captions.Length;
        grid.RowStyles.Clear();
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 126));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var labels = new List<Label>();
        for (var i = 0; i < captions.Length; i++)
        {
            // Rows share the height equally. With four captions, each gets 25 percent.
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / captions.Length));
            var caption = Label(captions[i], false);
            caption.TextAlign = ContentAlignment.MiddleLeft;
            caption.Margin = new Padding(0, 0, 0, 1);
            // Value labels are bold and start with the none text until Fill supplies values.
            var value = Label(Resources.UiText.None(), true);
            value.Margin = new Padding(0, 0, 0, 1);
            value.TextAlign = ContentAlignment.MiddleLeft;
            grid.Controls.Add(caption, 0, i);
            grid.Controls.Add(value, 1, i);
            labels.Add(value);
        }

        // A rule under every row but the last
        grid.CellPaint += (_, e) =>
        {
            // Drawing only from the first column's cell, across the full grid width, gives one
            // line per row.
            if (e.Column == 0 && e.Row < captions.Length - 1)
                using (Pen line = new(Colors().Border))
                    e.Graphics.DrawLine(line, 0, e.CellBounds.Bottom - 1, grid.Width, e.CellBounds.Bottom - 1);
        };

        void Fill()
        {
            var now = values();
            for (var i = 0; i < labels.Count; i++)
                labels[i].Text = i < now.Length && !string.IsNullOrWhiteSpace(now[i]) ? now[i] : Resources.UiText.None();
        }

        dataUpdates.Add(Fill);
        sizing.Add(() => grid.ColumnStyles[0].Width = 126 * Scale);
        // Filling once here means the grid shows values before the first RefreshData.
        Fill();
        return grid;
    }

    public void Update()
    {
        // Sizing runs before theme, so fonts and metrics are in place before colours and the
        // invalidations the theme closures trigger.
        foreach (var action in sizing)
            action();
        foreach (var action in theme)
            action();
    }

    /// <summary>Refreshes only the items a view's data drives.</summary>
    public void RefreshData()
    {
        foreach (var action in dataUpdates)
            action();
    }

    public void Refresh()
    {
        // Only colours and data are refreshed here. Fonts and scaled sizes change only through
        // Update.
        foreach (var action in theme)
            action();
        RefreshData();
    }

    public void Dispose()
    {
        // Every font handed out by Font or DisplayFont is disposed here, so controls still holding
        // them should not be painted afterwards.
        foreach (var font in fonts)
            font.Dispose();
    }
}
