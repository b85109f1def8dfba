using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

/// <summary>
/// Shows the chosen engine file as a tile: its name in bold, the folder and Meta (size or state)
/// muted under it, or the accepted Formats while no file is chosen. The file control itself stays
/// as a hidden child, so code keeps reading and writing its Text. A click on the tile runs the
/// load button.
/// </summary>
public sealed class FileTile : Control
{
    private readonly Control file;
    private readonly Button load;
    private readonly Workspace ui;
    public bool Bordered;
    public string Formats;
    public Func<string> Meta;
    private string name, detail;

    public FileTile(Control file, Button load, Workspace workspace)
    {
        this.file = file;
        this.load = load;
        ui = workspace;
        DoubleBuffered = true;
        ResizeRedraw = true;
        Dock = DockStyle.Fill;
        Margin = Padding.Empty;
        Cursor = Cursors.Hand;
        Controls.Add(file);
        file.Visible = false;
        file.TextChanged += (_, _) => UpdateText();
        UpdateText();
    }

    /// <summary>True while the file control holds no path.</summary>
    public bool Empty => string.IsNullOrWhiteSpace(file.Text);

    /// <summary>The name line as shown: the file name, or the empty prompt.</summary>
    public string NameText => name;

    public string DetailText => detail;

    /// <summary>Recomputes both lines from the file control and Meta, and repaints on change.</summary>
    public void UpdateText()
    {
        string path = (file.Text ?? string.Empty).Trim();
        string newName, newDetail;
        if (path.Length == 0)
        {
            newName = load != null && !string.IsNullOrEmpty(load.Text) ? load.Text : Resources.UiText.None();
            newDetail = Formats ?? string.Empty;
        }
        else
        {
            string folder = null;
            try
            {
                newName = Path.GetFileName(path);
                folder = Path.GetDirectoryName(path);
            }
            catch (ArgumentException)
            {
                newName = path;
            }

            string meta = Meta != null ? Meta() : null;
            newDetail = string.IsNullOrEmpty(meta) ? folder ?? string.Empty : string.IsNullOrEmpty(folder) ? meta : meta + "  ·  " + folder;
        }

        if (newName != name || newDetail != detail)
        {
            name = newName;
            detail = newDetail;
            Invalidate();
        }
    }

    public override Size GetPreferredSize(Size proposedSize)
    {
        // Two text lines plus 7 px above, between and below at scale 1.
        int height = ui.Font(13f, true).Height + ui.Font(12f).Height + (int)(14 * ui.Scale);
        return new Size(Math.Max(proposedSize.Width, (int)(200 * ui.Scale)), height);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (load != null && load.Enabled && load.Visible) load.PerformClick();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        UpdateTextQuiet();
        Palette c = ui.Colors();
        float s = ui.Scale;
        Graphics g = e.Graphics;
        g.Clear(Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : c.Card);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath path = Drawing.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), ui.InputRadius * s))
        {
            using (SolidBrush fill = new SolidBrush(c.Input)) g.FillPath(fill, path);
            if (Bordered || Empty)
            {
                using (Pen border = new Pen(Empty ? c.Lines : c.Border) { DashStyle = Empty ? DashStyle.Dash : DashStyle.Solid })
                    g.DrawPath(border, path);
            }
        }

        // A document mark on the left, then the two lines.
        int mark = (int)(14 * s), left = (int)(12 * s);
        using (Pen pen = new Pen(Empty ? c.Muted : c.Accent, Math.Max(1f, 1.25f * s)))
        {
            float top = Height / 2f - mark * 0.65f;
            g.DrawRectangle(pen, left, top, mark * 0.8f, mark * 1.3f);
        }

        int textLeft = left + mark + (int)(12 * s), width = Math.Max(1, Width - textLeft - (int)(10 * s));
        Font bold = ui.Font(13f, true), small = ui.Font(12f);
        int block = bold.Height + small.Height, y = Math.Max(0, (Height - block) / 2);
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        TextRenderer.DrawText(g, name ?? string.Empty, bold, new Rectangle(textLeft, y, width, bold.Height), Empty ? c.Muted : c.Text, flags);
        TextRenderer.DrawText(g, detail ?? string.Empty, small, new Rectangle(textLeft, y + bold.Height, width, small.Height), c.Muted, flags | TextFormatFlags.PathEllipsis);
    }

    private void UpdateTextQuiet()
    {
        // Meta can change without the path changing (a file prepared, a size read), so the lines
        // are refreshed before each paint; a change found here only schedules one more paint.
        string oldName = name, oldDetail = detail;
        UpdateText();
        if (oldName != name || oldDetail != detail) Invalidate();
    }
}
