/*
 * Turns flashing-session state into what the user sees for the host panel, and lets the host drive
 * the panel. The host queries status text and tone, asks before closing, swaps in a fresh session,
 * selects a brand and pushes theme colors and scale. Most decisions read a shared set of flags:
 * working, identifying, closing, hostLeaveFailed and embeddedCompact, plus session.Gate.
 * EnterEmbeddedMode runs once: it builds the compact layout, then localizes it, then recolors it
 * later through ApplyTheme, which uses an old-to-new color map. Failures are logged to the panel's
 * log box and the session log, and are shown in the operation label and a message box.
 */
namespace FlashTool;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MelviRo.FlashEngine;
using MelviRo.FlashUi;
using MelviRo.Standalone;

internal sealed partial class FlashPanel : UserControl, IFlashHost
{

    /// <summary>
    /// Decides whether the host may close the panel; a true result also sets closing, which
    /// ResetClosing clears later only when nothing is busy.
    /// </summary>
    public bool ConfirmClose()
    {
// Identification can't be interrupted, so the close is refused with a warning and no choice.
if (identifying)
        {
_ = MessageBox.Show(ChuHopThoai, Resources.UiText.fa(), Resources.UiText.fB(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
return false;
        }
// Busy work refuses outright; when no recovery is pending, or a close was already confirmed,
// closing proceeds without asking.
if (working || session.Gate.Busy) { _ = MessageBox.Show(ChuHopThoai, Resources.UiText.fb()); return false; } if (!session.Gate.RecoveryRequired || closing) { closing = true; return true; }
// Recovery is pending, so the user must confirm, and No is the default button. The trailing
// assignment sets closing only on Yes and yields true, so the method returns true exactly then.
return MessageBox.Show(ChuHopThoai, Selected != null && Selected.Family == Resources.UiText.BY() ? Resources.UiText.fc() : Selected != null && Selected.Family == Resources.UiText.BY() ? Resources.UiText.fc() : Resources.UiText.fC(), Resources.UiText.fD(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes && (closing = true);
    }

    /// <summary>
    /// Safe to read before a session exists, because the null check comes before session.Gate.
    /// </summary>
    public bool DangBan { get { return working || session != null && session.Gate.Busy; } }

    private void EnsureHostAllowed()
    {
// A failed session swap leaves the host unusable, so every guarded operation throws until this
// flag is cleared.
if (hostLeaveFailed) { throw new System.InvalidOperationException(Resources.UiText.fd()); }
// A null HostPermission allows the call; only a delegate that returns false blocks it.
if (HostPermission != null && !HostPermission()) { throw new System.InvalidOperationException(Resources.UiText.fE()); }
    }

    public void ResetClosing() { if (!DangBan) { closing = false; } }

    /// <summary>
    /// Returns silently while log is null, so it can be called before the log section has been
    /// built.
    /// </summary>
    private void AppendLog(string tag, string text)
    {
if (log == null) { return; }
// Caps the log box: past 300000 characters it replaces the oldest 100000 with Empty2(), so the
// text stays bounded without clearing recent lines.
if (log.TextLength > 300000) { log.Select(0, 100000); log.SelectedText = Resources.UiText.Empty2(); }
// Each line is a timestamp, the tag and the text, joined by the as() separator, and the caret is
// moved to the end so the newest line is in view.
log.AppendText(System.DateTime.Now.ToString(Resources.UiText.Fq()) + Resources.UiText.@as() + tag + Resources.UiText.@as() + text + System.Environment.NewLine); log.SelectionStart = log.TextLength; log.ScrollToCaret();
    }

    private void ShowError(string title, System.Exception error)
    {
this.AppendLog(Resources.UiText.FR(), error.Message); if (session != null && session.Log != null) { session.Log.Record(Resources.UiText.Fr(), new LogRecord<string, string>(title, error.Message)); }
// Without a session only the plain notice formatter can run; with one, the session's
// Iso15765ForeignFrames and Iso15765LastForeign values feed the coded formatter. A null head means
// no extra notice.
string head = session == null ? FlashSession.FormatNotice(error.Message) : FlashSession.FormatCodedNotice(error.Message, session.Iso15765ForeignFrames, session.Iso15765LastForeign);
if (head != null)
        {
this.AppendLog(Resources.UiText.FS(), head); operation.Text = head;
        }

_ = MessageBox.Show(ChuHopThoai, error.Message + (head == null ? Resources.UiText.Empty2() : Resources.UiText.Fs() + head), title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// duringWrite selects the write-failure title and detail text. The detail also depends on
    /// whether the selected family matches BY().
    /// </summary>
    private void ShowFailure(System.Exception error, bool duringWrite)
    {

// oHan is set only for an IOException whose message starts with the FT() prefix; otherwise it gets
// Empty2().
string oHan = error is System.IO.IOException && error.Message.StartsWith(Resources.UiText.FT(), System.StringComparison.Ordinal) ? error.Message : Resources.UiText.Empty2();

// Checks run in order and the first match wins; a non-empty oHan outranks every exception-type
// check.
string reason = oHan.Length > 0 ? Resources.UiText.FW() :
    error is System.TimeoutException ? Resources.UiText.Fv() :
    error is System.IO.IOException ? Resources.UiText.FV() :
    error is MelviRo.Standalone.Preflight.PreflightException ? Resources.UiText.Fu() :
    error is System.InvalidOperationException ? Resources.UiText.FU() : Resources.UiText.Ft();
string tieuDe = duringWrite ? Resources.UiText.FX() : Resources.UiText.Fw();
string detail = duringWrite ? (Selected != null && Selected.Family == Resources.UiText.BY() ? Resources.UiText.Fy() : Resources.UiText.FY()) : Resources.UiText.Fx();
// The session log keeps the full error.ToString() and the write flag, while the panel log keeps
// only the short reason and detail.
this.AppendLog(tieuDe, reason + Resources.UiText.aL() + detail + (oHan.Length > 0 ? Resources.UiText.aL() + oHan : Resources.UiText.Empty2())); if (session != null && session.Log != null) { session.Log.Record(Resources.UiText.FZ(), new LogFlagRecord<string, bool>(error.ToString(), duringWrite)); }
// When oHan is set, the status label shows it instead of the generic detail.
operation.Text = reason + Resources.UiText.aL() + (oHan.Length > 0 ? oHan : detail);
_ = MessageBox.Show(ChuHopThoai, reason + (oHan.Length > 0 ? Resources.UiText.Fs() + oHan : Resources.UiText.Empty2()) + Resources.UiText.Fs() + detail + Resources.UiText.Fz(), tieuDe, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void OpenLastFolder()
{
// Runs only for an existing folder. The path is wrapped in ai() on both sides after any ai()
// already inside it is removed.
if (!string.IsNullOrEmpty(lastFolder) && System.IO.Directory.Exists(lastFolder)) { System.Diagnostics.Process.Start(Resources.UiText.fA(), Resources.UiText.ai() + lastFolder.Replace(Resources.UiText.ai(), Resources.UiText.Empty2()) + Resources.UiText.ai()); }
    }

    private void ApplyLocalization()
{
// Maps each control's current text to its replacement. A collection initializer calls Add, so two
// equal keys would throw ArgumentException.
Dictionary<string, string> words = new Dictionary<string, string>
{
    { Resources.UiText.fe(), Resources.UiText.Eq() },
    { Resources.UiText.fF(), Resources.UiText.ET() },
    { Resources.UiText.ff(), Resources.UiText.Et() },
    { Resources.UiText.fG(), Resources.UiText.EV() },
    { Resources.UiText.fg(), Resources.UiText.z() },
    { Resources.UiText.EX(), Resources.UiText.fH() },
    { Resources.UiText.fh(), Resources.UiText.Ex() },
    { Resources.UiText.Ez(), Resources.UiText.fI() },
    { Resources.UiText.eX(), Resources.UiText.fi() },
    { Resources.UiText.fJ(), Resources.UiText.Ey() },
    { Resources.UiText.fj(), Resources.UiText.EZ() },
    { Resources.UiText.fK(), Resources.UiText.Ev() },
    { Resources.UiText.fk(), Resources.UiText.fL() },
    { Resources.UiText.fl(), Resources.UiText.fM() },
    { Resources.UiText.fm(), Resources.UiText.fN() },
    { Resources.UiText.fn(), Resources.UiText.eH() },
    { Resources.UiText.fO(), Resources.UiText.eA() },
    { Resources.UiText.fo(), Resources.UiText.eA() },
    { Resources.UiText.fP(), Resources.UiText.eD() },
    { Resources.UiText.fp(), Resources.UiText.ed() },
    { Resources.UiText.fQ(), Resources.UiText.eE() },
    { Resources.UiText.fq(), Resources.UiText.ea() },
    { Resources.UiText.fR(), Resources.UiText.eB() },
    { Resources.UiText.fr(), Resources.UiText.fS() },
    { Resources.UiText.fs(), Resources.UiText.fT() },
    { Resources.UiText.ft(), Resources.UiText.fU() },
    { Resources.UiText.fu(), Resources.UiText.fV() },
    { Resources.UiText.fv(), Resources.UiText.fW() },
    { Resources.UiText.fw(), Resources.UiText.fX() },
    { Resources.UiText.fx(), Resources.UiText.Fo() },
    { Resources.UiText.fY(), Resources.UiText.fy() },
    { Resources.UiText.fZ(), Resources.UiText.fz() }
};
// Declared first and assigned afterwards so the lambda can call itself on child controls. Only
// Label, Button, CheckBox and GroupBox texts found in the map are changed.
Action<Control> attach = null; attach = c =>
{
if (c is Label label && words.TryGetValue(label.Text, out string v)) { label.Text = v; }
if (c is Button b && words.TryGetValue(b.Text, out string v2)) { b.Text = v2; }
if (c is CheckBox ch && words.TryGetValue(ch.Text, out string v3)) { ch.Text = v3; }
if (c is GroupBox g && words.TryGetValue(g.Text, out string v4)) { g.Text = v4; }
foreach (Control child in c.Controls) { attach(child); }
}
; attach(this); this.identity.Text = Resources.UiText.GA();
operation.Text = Resources.UiText.Empty2(); summary.Text = Resources.UiText.eH();
// Tab buttons are translated in a separate pass from the control-tree walk above.
foreach (Button t2 in this.rTabButtons) { if (words.TryGetValue(t2.Text, out string t3)) { t2.Text = t3; } }
// Guarded so the third page is renamed only when at least three pages exist.
if (this.rPageList.Count > 2) { this.rPageList[2].Text = Resources.UiText.Ga(); }
// Items are formatted when displayed. The argument passed to pc.Text is true while the combo box
// is narrower than 1 pixel.
profile.FormattingEnabled = true; profile.Format += (p, ed) => { if (ed.ListItem is ProfileChoice pc) { ed.Value = MelviRo.FlashUi.TiengViet.là(pc.Text(((Control)p).Width < 1)); } };
    }

    /// <summary>
    /// Returns true only when the old session was closed and a new one created. If disconnect,
    /// dispose or creation throws, hostLeaveFailed blocks later host operations and closing is
    /// cleared.
    /// </summary>
    public bool ReplaceSession()
{
if (hostLeaveFailed) { _ = MessageBox.Show(ChuHopThoai, Resources.UiText.GB(), Resources.UiText.Gb(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
// ConfirmClose can refuse or ask the user, and a true result means closing is set.
if (!ConfirmClose()) { return false; }
try
        {
session.Disconnect(); session.Dispose(); session = CreateSession(); this.ResetState(); identity.Clear(); ClearAddressFields();
status.Text = Resources.UiText.Fo(); this.UpdateControlStates(); return true;
        }
catch (Exception error)
        {
hostLeaveFailed = true; closing = false; this.ShowError(Resources.UiText.GC(), error); return false;
        }
    }

    /// <summary>
    /// Runs only once, guarded by embeddedCompact, and needs shell to exist. Layout is suspended
    /// and resumed in finally, so an exception still resumes it.
    /// </summary>
    public void EnterEmbeddedMode()
    {
if (embeddedCompact || shell == null) { return; }
embeddedCompact = true; this.SuspendLayout(); shell.SuspendLayout();
try
{
ShowLicenceBar = false;
MinimumSize = System.Drawing.Size.Empty;
headerTitle.Text = Resources.UiText.Gc(); headerSubtitle.Text = Resources.UiText.GD();
string[] captions = { Resources.UiText.cd(), Resources.UiText.EO(), Resources.UiText.dX(), Resources.UiText.Gd(), Resources.UiText.ER(), Resources.UiText.GE(), Resources.UiText.Eu(), Resources.UiText.ax() };
// Writes the eight captions down column 0 of setup, so setup needs a control at rows 0 to 7 of
// that column, or GetControlFromPosition returns null.
for (int i = 0; i < captions.Length; i++) { setup.GetControlFromPosition(0, i).Text = captions[i]; }
this.rBody = setup.Parent as System.Windows.Forms.TableLayoutPanel; this.rBody.ColumnStyles[0].Width = 52F; this.rBody.ColumnStyles[1].Width = 48F;
this.ApplyTheme(this); this.BackColor = this.shell.BackColor = this.rBody.BackColor = this.lower.BackColor = this.footer.BackColor = rBackground;
this.headerPanel.BackColor = headerTitle.BackColor = headerSubtitle.BackColor = footerInfo.BackColor = rBackground;
this.headerTitle.ForeColor = rText; this.headerSubtitle.ForeColor = rMuted; this.status.ForeColor = rAccent;
this.recovery.ForeColor = rWarn; this.footerInfo.ForeColor = rMuted; this.protocol.ForeColor = this.operation.ForeColor = this.summary.ForeColor = rMuted;
// Localization runs after both builders so the walk also reaches the controls they add.
this.BuildEmbeddedLayout(); this.BuildLogSection(); this.ApplyLocalization();
// Added only here, and the embeddedCompact guard keeps the handler from being added twice.
this.Resize += new System.EventHandler(this.OnPanelResize);
this.ApplyLayout();
this.UpdateControlStates();
}
finally
{
shell.ResumeLayout(true);
this.ResumeLayout(true);
}
    }

    /// <summary>
    /// Checks run in priority order: classic engine, no session, busy, licence, boot mode,
    /// successful query, no connection, then the default text.
    /// </summary>
    public string GetStatusText()
    {
if (rClassic && classicEngine != null) { return classicEngine.StatusText(); }
if (session == null) { return Resources.UiText.Ge(); }
if (working || session.Gate.Busy) { return Resources.UiText.GF(); }
if (!MelviRo.Lic.MiroviaLic.DuocChay) { return Resources.UiText.Gf(); }
if (session.BootMode) { return Resources.UiText.GG(); }
if (session.Gate.QuerySucceeded) { return Resources.UiText.Gg(); }
if (!session.HasConnection) { return Resources.UiText.Ge(); }
return Resources.UiText.GH();
    }

/// <summary>
/// Tones follow the same priority as GetStatusText: 0 means no session or no connection, 1
/// connected but not queried, 2 queried, 3 busy, 4 licence or boot mode. For example, a connected
/// session that is not busy and has no successful query gives 1.
/// </summary>
public int GetStatusTone()
    {
if (rClassic && classicEngine != null) { return classicEngine.StatusTone(); }
if (session == null) { return 0; }
if (working || session.Gate.Busy) { return 3; }
return (!MelviRo.Lic.MiroviaLic.DuocChay || session.BootMode) ? 4 : (!session.Gate.QuerySucceeded ? (session.HasConnection ? 1 : 0) : 2);
    }

    public void SelectBrand(string name)
{
// In classic mode, any name other than ba() needs TryLeaveClassicMode to succeed first; otherwise
// nothing is selected.
if (rClassic && name != Resources.UiText.ba() && !TryLeaveClassicMode()) { return; }
// Selects only when the list is enabled, contains the name and differs from the current text.
if (family != null && family.Enabled && family.Items.Contains(name) && family.Text != name) { family.SelectedItem = name; }
    }
    public string HangDangChon { get { return family != null ? family.Text : Resources.UiText.Empty2(); } }

private void LayoutMethodBar()
    {
// Skips layout until all parts exist and both scale and width are positive.
if ((object)rTop == null || (object)segments == null || (object)rMethodFrame == null || (object)rMethodNote == null || rScale <= 0 || rTop.Width <= 0) { return; }
float f = rScale;
// Caption width is the measured single-line text plus 4 pixels per unit of scale.
int capWidth = MelviRo.FlashUi.TextMeasure.Measure(rMethodCaption.Text, rMethodCaption.Font, System.Drawing.Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + (int)(4 * f);
System.Drawing.Rectangle seg, mc, mf, mn;
ComputeMethodBounds(rTop.Width, f, rCompact, segments.Need, capWidth, out seg, out mc, out mf, out mn);
if (segments.Bounds != seg) { segments.Bounds = seg; }
rMethodCaption.Visible = !mc.IsEmpty;
if (!mc.IsEmpty && rMethodCaption.Bounds != mc) { rMethodCaption.Bounds = mc; }
if (rMethodFrame.Bounds != mf) { rMethodFrame.Bounds = mf; }
// notes[0] is kept as the full text for rNoteFull and the tooltip. The label shows the first
// candidate that fits mn.Width and hides when none fits.
string[] notes = GetSelectorItems();
rNoteFull = notes[0];
string noteText = PickFittingText(notes, rMethodNote.Font, mn.Width);
if (rMethodNote.Text != noteText) { rMethodNote.Text = noteText; }
rMethodNote.Visible = noteText.Length > 0;
if (rMethodNote.Bounds != mn) { rMethodNote.Bounds = mn; }
if (toolTip != null) { toolTip.SetToolTip(rMethodNote, notes[0]); }

    }

    /// <summary>
    /// Truncates after scaling; for example, compact at scale 1.25 gives (int)(48*1.25) = 60.
    /// </summary>
    public static int ComputeRowHeight(float scale, bool compact) { return (int)((compact ? 48 : 58) * scale) ; }
    /// <summary>
    /// Lays out left to right: segments, then an optional caption, then the frame, then the note in
    /// the remaining width, vertically centred in the row. At scale 1, not compact, width 800, need
    /// 300 and caption 60, the values are n=58, h=36, y=11, margin 12 and gap 18. Segments get x=12
    /// and width 300. The caption fits because 800-330-12-60-8=390 is at least 320, so it sits at
    /// x=330. The frame sits at 398 with width 320, and the note at 736 with width 52. The method
    /// returns 58.
    /// </summary>
    public static int ComputeMethodBounds(int width, float scale, bool compact, int segmentNeed, int captionWidth, out Rectangle segmentBounds, out Rectangle captionBounds, out Rectangle frameBounds, out Rectangle noteBounds)
{
int n = ComputeRowHeight(scale, compact), h = (int)((compact ? 32 : 36) * scale), y = (n - h) / 2, m = (int)(12 * scale), g = (int)(18 * scale);
int cursor = m; segmentBounds = new Rectangle(cursor, y, System.Math.Max(1, System.Math.Min(segmentNeed, width - 2 * m)), h);
    cursor = segmentBounds.Right + g;
int showCaption = (int)(320 * scale), showNote = (int)(220 * scale);
bool fits = width - cursor - m - captionWidth - (int)(8 * scale) >= showCaption;
    captionBounds = fits ? new Rectangle(cursor, y, captionWidth, h) : Rectangle.Empty; if (fits) { cursor += captionWidth + (int)(8 * scale); }
    // The frame aims for at least showNote and at most showCaption, but never exceeds the space
    // left and never falls below 1 pixel.
    frameBounds = new Rectangle(cursor, y, System.Math.Max(1, System.Math.Min(System.Math.Max(showNote, System.Math.Min(showCaption, width - cursor - m)), width - cursor - m)), h);
    cursor = frameBounds.Right + g;
    noteBounds = new Rectangle(cursor, y, System.Math.Max(0, width - cursor - m), h);
    return n;
    }
    public static string PickFittingText(string[] candidates, System.Drawing.Font font, int maxWidth)
{
// Returns the first non-empty candidate whose single-line width is at most maxWidth; with no
// match, or a null list or font, it returns Empty2().
if (candidates != null && font != null) { foreach (string s in candidates) { if (!string.IsNullOrEmpty(s) && MelviRo.FlashUi.TextMeasure.Measure(s, font, System.Drawing.Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width <= maxWidth) { return s; } } }
return Resources.UiText.Empty2();
    }

    /// <summary>
    /// An empty rBand falls back to rCard blended 45% toward rBackground.
    /// </summary>
    private Color RBand { get { return rBand.IsEmpty ? BlendColors(rCard, rBackground, 0.45) : rBand; } }
    /// <summary>
    /// The new colors are always stored, but are repainted only in embedded mode once rModern
    /// exists.
    /// </summary>
    public void ApplyBandColors(Color band, Color line) { rBand = band; rLine = line; if (embeddedCompact && rModern != null) { needsRelayout = true; ApplyLayout(); Invalidate(true); } }
    public void ApplyTheme(System.Drawing.Color background, System.Drawing.Color card, System.Drawing.Color input, System.Drawing.Color text, System.Drawing.Color muted, System.Drawing.Color accent, System.Drawing.Color button, System.Drawing.Color border, System.Drawing.Color warn)
{
// Snapshots the previous palette before overwriting it, so the controls' current colors can be
// mapped to the new ones.
System.Drawing.Color[] old = { rBackground, rCard, rInput, rText, rMuted, rAccent, rButton, rBorder, rWarn }; rBackground = background; rCard = card; rInput = input; rText = text; rMuted = muted; rAccent = accent; rButton = button; rBorder = border; rWarn = warn;
    if (!embeddedCompact) { return; } System.Drawing.Color[] repl = { rBackground, rCard, rInput, rText, rMuted, rAccent, rButton, rBorder, rWarn };
    var map = new System.Collections.Generic.Dictionary<System.Drawing.Color, System.Drawing.Color>();
// When two palette slots shared one old color, the first slot's replacement wins, because later
// duplicates are skipped.
for (int i = 0; i < old.Length; i++) { if (!map.ContainsKey(old[i])) { map[old[i]] = repl[i]; } } this.ApplyThemeToControl(this, map);
// Reselects the current page, and the flash button below is recolored, once the generic walk has
// run.
if (rTabButtons.Count > 0) { this.SelectPage(rTrang); }
if ((object)flash != null && session != null) { this.UpdateFlashButton(session.BootMode); }
if (rModern != null) { ApplyLayout(); } Invalidate(true);
}

private void ApplyThemeToControl(Control root, System.Collections.Generic.Dictionary<System.Drawing.Color, System.Drawing.Color> map) {
   System.Drawing.Color color;
   if (map.TryGetValue(root.BackColor, out color)) { root.BackColor = color; }
   if (map.TryGetValue(root.ForeColor, out color)) { root.ForeColor = color; }
                          // Flat buttons also get their border color mapped. A hover color that
                          // has been set is replaced with RHover, because hover colors are derived
                          // rather than taken from the palette.
                          if (root is System.Windows.Forms.ButtonBase button && button.FlatStyle == System.Windows.Forms.FlatStyle.Flat) { if (map.TryGetValue(button.FlatAppearance.BorderColor, out color)) { button.FlatAppearance.BorderColor = color; } if (!button.FlatAppearance.MouseOverBackColor.IsEmpty) { button.FlatAppearance.MouseOverBackColor = RHover; } }
            foreach (System.Windows.Forms.Control child in root.Controls) { ApplyThemeToControl(child, map); }
        }

    /// <summary>
    /// Setting a provider relays out right away.
    /// </summary>
    public Func<float> ScaleProvider { get { return scaleProvider; } set { scaleProvider = value; ApplyLayout(); } }
    public void RefreshLayout() { ApplyLayout(); }

    /// <summary>
    /// An enabled button in boot mode gets a fixed RGB color instead of rAccent; a disabled one
    /// falls back to rButton and rMuted.
    /// </summary>
    private void UpdateFlashButton(bool bootMode) { flash.BackColor = flash.Enabled ? (bootMode ? System.Drawing.Color.FromArgb(165, 69, 19) : rAccent) : rButton; flash.ForeColor = flash.Enabled ? rInput : rMuted; }

    public void AddStatusChanged(System.Action handler) { TrangThaiDoi += handler; } public void RemoveStatusChanged(System.Action handler) { TrangThaiDoi -= handler; }
/// <summary>
/// A card brightness above 0.5 counts as a light theme; RSelected and RHover blend toward rAccent
/// only then and use fixed dark colors otherwise.
/// </summary>
private bool RSang { get { return rCard.GetBrightness() > 0.5f; } }
private Color RSelected { get { return RSang ? BlendColors(rCard, rAccent, 0.12) : Color.FromArgb(22, 47, 47); } }
private Color RHover { get { return RSang ? BlendColors(rButton, rAccent, 0.10) : Color.FromArgb(39, 58, 65); } }
/// <summary>
/// Interpolates each channel linearly and truncates, and the result is fully opaque. For example, R
/// from 0 to 200 at 0.45 gives 90.
/// </summary>
private static Color BlendColors(Color from, Color to, double amount) { return Color.FromArgb((int)(from.R + (to.R - from.R) * amount), (int)(from.G + (to.G - from.G) * amount), (int)(from.B + (to.B - from.B) * amount)); }
}
