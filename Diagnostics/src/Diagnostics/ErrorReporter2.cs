/*
 * Installs a WinForms handler for unhandled UI-thread exceptions that opens an error dialog with
 * redacted details, an optional user description and a send button. Start has to run before the
 * first window is created, because SetCompatibleTextRenderingDefault may not be called after that.
 * ShowErrorDialog saves a report before building any UI, then sizes the form from the DPI scale.
 * ErrorDialogState holds the controls so that OnSendClick and OnFormShown can reach them after
 * wiring. If the dialog itself throws, the handler saves a second report for that failure and
 * falls back to a plain MessageBox whose text depends on SessionGate2.FlashDangGhi.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Session;
using FlashTool;
using UiText = Resources.UiText;

namespace Diagnostics;

static class ErrorReporter2
{
    internal static void Start()
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of the default
        // handling.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += static (_, args) =>
        {
            try
            {
                ShowErrorDialog(args.Exception);
            }
            catch (Exception ex)
            {
                CrashReporter.SaveErrorReport(UiText.BPA(), ex, UiText.X(), false);
                // The empty catch keeps a failing fallback box from throwing again inside the
                // exception handler.
                try { MessageBox.Show(SessionGate2.FlashDangGhi ? UiText.BPB() : UiText.BPa(), Labels.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
            }
        };
    }

    private static void ShowErrorDialog(Exception exception)
    {
        ErrorDialogState state = new() { error = exception };
        // The returned report string feeds GetReportStatus for the status box, and OnSendClick
        // later uses the same call with the user's description.
        string report = CrashReporter.SaveErrorReport(UiText.BGl(), state.error, UiText.X(), false);
        // RegenerationCritical takes precedence over FlashDangGhi when both are set.
        string message = SessionGate2.RegenerationCritical ? UiText.BGN() : SessionGate2.FlashDangGhi ? UiText.BGm() : UiText.BGM();
        Form form = new()
        {
            Text = UiText.BGn(),
            Font = new(UiText.aT(), 9f),
            AutoScaleDimensions = new(96f, 96f),
            AutoScaleMode = AutoScaleMode.None,
            ClientSize = new(620, 440),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false
        };
        state.form = form;

        try
        {
            // Example: at 144 DPI the scale is 1.5, so 620x440 becomes 930x660, and the next lines
            // cap each side at the work area minus 40 wide and minus 80 high.
            float scale = Rendering.DpiScaler.GetDpi(form) / 96f;
            form.Font = new(UiText.aT(), 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
            Rectangle workArea = Screen.FromControl(form).WorkingArea;
            form.ClientSize = new((int)(620 * scale) < workArea.Width - 40 ? (int)(620 * scale) : workArea.Width - 40, (int)(440 * scale) < workArea.Height - 80 ? (int)(440 * scale) : workArea.Height - 80);
            Label messageLabel = new() { Text = message, Dock = DockStyle.Fill, AutoSize = true, Padding = new(0, 8, 0, 8), ForeColor = Color.DarkRed };
            // The exception text is passed through redaction before it is displayed.
            TextBox detailsBox = new() { Text = CrashReporter.RedactSensitiveText(state.error.ToString()), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Top, Height = 140 };
            // The limit of 2000 characters also bounds the description that is saved with the
            // report.
            TextBox descriptionBox = new() { Multiline = true, MaxLength = 2000, Dock = DockStyle.Top, Height = 75 };
            state.description = descriptionBox;
            state.status = new() { Text = CrashReporter.GetReportStatus(report), ReadOnly = true, Multiline = true, Dock = DockStyle.Top, Height = 65 };
            state.send = new() { Text = UiText.BGD(), AutoSize = true };
            state.close = new() { Text = UiText.BGd(), AutoSize = true, DialogResult = DialogResult.Cancel };
            state.send.Click += state.OnSendClick;
            FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, AutoSize = true, Padding = new(0, 8, 0, 0) };
            buttons.Controls.Add(state.send);
            buttons.Controls.Add(state.close);

            TableLayoutPanel layout = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new(12),
                AutoScroll = true
            };
            layout.ColumnStyles.Add(new(SizeType.Percent, 100));
            // Rows from top to bottom: status at a fixed 65 scaled pixels, message sized to fit,
            // then details and description sharing the rest 65 to 35, and buttons sized to fit.
            layout.RowStyles.Add(new(SizeType.Absolute, 65 * scale));
            layout.RowStyles.Add(new(SizeType.AutoSize));
            layout.RowStyles.Add(new(SizeType.Percent, 65));
            layout.RowStyles.Add(new(SizeType.Percent, 35));
            layout.RowStyles.Add(new(SizeType.AutoSize));
            // Overrides the Dock.Top set earlier so that each box fills its table cell.
            detailsBox.Dock = state.description.Dock = state.status.Dock = DockStyle.Fill;
            layout.Controls.Add(state.status, 0, 0);
            layout.Controls.Add(messageLabel, 0, 1);
            layout.Controls.Add(detailsBox, 0, 2);
            layout.Controls.Add(state.description, 0, 3);
            layout.Controls.Add(buttons, 0, 4);
            form.Controls.Add(layout);
            form.CancelButton = state.close;
            // Enter and Escape both map to the close button, so neither key sends a report.
            form.AcceptButton = state.close;
            form.Shown += state.OnFormShown;
            form.ShowDialog();
        }
        finally
        {
            // Disposal runs even if building or showing the form throws, and that exception then
            // reaches the catch in Start's handler.
            form?.Dispose();
        }
    }

    sealed class ErrorDialogState
    {
        public Exception error = null!;

        public Form form = null!;

        public TextBox description = null!, status = null!;

        public Button send = null!, close = null!;

        /// <summary>
        /// Saves a new report that carries the typed description. Only when the saved report string
        /// is non-empty does it lock the inputs and run the upload off the UI thread. The status is
        /// refreshed afterwards only if the user has not closed the form during the upload.
        /// </summary>
        internal async void OnSendClick(object? sender, EventArgs e)
        {
            string report = CrashReporter.SaveErrorReport(UiText.Mg(), error, description.Text, false);
            status.Text = CrashReporter.GetReportStatus(report);

            if (report.Length > 0)
            {
                send.Enabled = false;
                description.ReadOnly = true;
                await Task.Run(CrashReporter.UploadPendingReports);
                if (!form.IsDisposed)
                    status.Text = CrashReporter.GetReportStatus(report);
            }
        }

        /// <summary>
        /// Focus goes to the close button when the form is shown.
        /// </summary>
        internal void OnFormShown(object? sender, EventArgs e) => close.Focus();
    }
}
