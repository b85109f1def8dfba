/*
 * Builds a fixed-size modal password prompt whose colours come from a palette derived from the
 * owner's background. It lays the prompt out as a one-column, seven-row table: title, message, the
 * caller's prompt text, a label, the input field, a status line and a right-aligned Cancel/Open
 * pair. Open stays disabled until something is typed, and Enter and Escape are wired to the two
 * buttons. Styling is applied once at creation and again on Load with the measured DPI scale. The
 * layout helper is disposed together with the form.
 */
using System.Drawing;
using System.Windows.Forms;
using Resources;
using MelviRo.FlashUi;
namespace FlashTool;

internal static class PasswordDialogFactory
{
    internal static Form CreatePasswordForm(IWin32Window owner, string promptText, bool wrongBefore)
    {
        // When the owner is a Control its BackColor seeds the palette; otherwise a fixed dark
        // colour does.
        var Theme = Palette.For(owner is Control cc ? cc.BackColor : Color.FromArgb(24, 31, 39));
        TextBox box;
        Form form;
        Workspace Layout;
        Label title;
        InputFrame field;
        Label status;
        Button open;
        form = new Form
        {
            Name = UiText.au(),
            Text = UiText.aV(),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleDimensions = new SizeF(96f, 96f),
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(480, 304),
            Font = new System.Drawing.Font(UiText.aT(), 10.0f),
            BackColor = Theme.Card,
            ForeColor = Theme.Text,
            Padding = new Padding(24)
        };
        Layout = new Workspace(() => Theme);
        var grid = Layout.Grid(1);
        grid.RowCount = 7;
        grid.RowStyles.Clear();
        grid.ColumnStyles.Clear();
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Absolute heights for title, message, prompt, label, field, status and buttons add up to
        // 256 px; with 24 px padding top and bottom this gives 304, the client height set above.
        foreach (var height in new[] { 30, 28, 42, 24, 44, 44, 44 }) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        title = Layout.Label(UiText.av(), true);
        title.Font = Layout.Font(18, true, false);
        var message = Layout.Label(UiText.aW(), false);
        // A null prompt text is replaced, and UseMnemonic is off so an ampersand in the prompt
        // shows literally.
        var prompt = new Label { Name = UiText.aw(), Text = promptText ?? UiText.Empty2(), AccessibleName = UiText.aX(), Dock = DockStyle.Fill, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Theme.Input, ForeColor = Theme.Text, Padding = new Padding(10, 0, 10, 0), Margin = new Padding(0, 4, 0, 6) };
        var label = Layout.Label(UiText.ax(), false);
        box = new TextBox { Name = UiText.aO(), UseSystemPasswordChar = true };
        field = Layout.Input(box);
        field.Margin = new Padding(0, 2, 0, 2);
        status = Layout.Label(wrongBefore ? UiText.ay() : UiText.aY(), false);
        status.Name = UiText.aZ();
        status.ForeColor = wrongBefore ? Theme.Warning : Theme.Muted;
        // The percent column takes all spare width, so Cancel (100 px) and Open (110 px) in
        // columns 1 and 2 sit against the right edge.
        var buttons = Layout.Grid(3);
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        var cancel = new Button { Name = UiText.az(), Text = UiText.BA(), DialogResult = DialogResult.Cancel };
        open = new Button { Name = UiText.Ba(), Text = UiText.BB(), DialogResult = DialogResult.OK, Enabled = false };
        buttons.Controls.Add(cancel, 1, 0);
        buttons.Controls.Add(open, 2, 0);
        Layout.Button(cancel, false);
        Layout.Button(open, true);
        grid.Controls.Add(title, 0, 0);
        grid.Controls.Add(message, 0, 1);
        grid.Controls.Add(prompt, 0, 2);
        grid.Controls.Add(label, 0, 3);
        grid.Controls.Add(field, 0, 4);
        grid.Controls.Add(status, 0, 5);
        grid.Controls.Add(buttons, 0, 6);
        form.Controls.Add(grid);
        // Enter and Escape press these buttons, and their DialogResult values close the dialog as
        // OK or Cancel.
        form.AcceptButton = open;
        form.CancelButton = cancel;
        // Open is enabled exactly while the box holds at least one character.
        box.TextChanged += delegate { open.Enabled = box.TextLength > 0; };
        form.Shown += delegate { box.Focus(); };
        form.Load += delegate
        {
            using (var graphics = form.CreateGraphics())
            {
                // Scale is the DPI ratio against 96; at 144 DPI it is 1.5, so the field margins
                // below become 3 px.
                Layout.Scale = graphics.DpiX / 96f;
            }
            Layout.Update();
            title.Font = Layout.Font(18, true, false);
            field.Margin = new Padding(0, (int)(2 * Layout.Scale), 0, (int)(2 * Layout.Scale));
            status.ForeColor = wrongBefore ? Theme.Warning : Theme.Muted;
        };
        form.Disposed += delegate { Layout.Dispose(); };
        // Gives the controls their styling before the form is shown; the Load handler repeats
        // these steps with the measured scale.
        Layout.Update();
        title.Font = Layout.Font(18, true, false);
        field.Margin = new Padding(0, 2, 0, 2);
        status.ForeColor = wrongBefore ? Theme.Warning : Theme.Muted;
        return form;
    }
}
