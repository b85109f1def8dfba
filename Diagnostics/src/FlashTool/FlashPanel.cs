/*
 * Hosts the flashing screen as a WinForms user control that also implements IFlashHost, keeping
 * all of its widgets, layout containers, theme colours and per-file check results as fields. The
 * constructor first fixes the two output roots and cleans folders, then builds the layout, creates
 * the session, and fills the family and adapter lists, logging any adapter discovery warnings. A
 * one-second timer and a one-time probe on handle creation keep the licence bar current. Licence
 * activation checks and normalises the typed token, then sends the request on a background thread
 * so the UI stays responsive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MelviRo.FlashEngine;
using MelviRo.FlashUi;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;

namespace FlashTool
{
	internal sealed partial class FlashPanel : UserControl, IFlashHost
    {
        /// <summary>
        /// Set on the first OnHandleCreated so the background licence check starts at most once,
        /// even if the window handle is recreated later.
        /// </summary>
        private bool licProbed;
        private ComboBox family;
        private ComboBox profile;
        private ComboBox adapter;
        private ComboBox rate;
        private TextBox @file;
        private TextBox password;
        private TextBox startAddr;
        private TextBox endAddr;
        private TextBox identity;
        private TextBox planView;
        private CheckBox full;
        private CheckBox confirmed;
        private CheckBox recovery;
        private ToggleSwitch legacyMode;
        private bool changingLegacy;
        private Button permanentReset;
        public Action<string, int, byte> HostPermanentReset;
        private Button query;
        private Button disconnect;
        private Button prepare;
        private Button flash;
        private Button browse;
        private Button openFolder;
        private Button backup;
        private Button library;
        private Button capture;
        private Button licBtn;
        private Button toggleLog;
        private TextBox licBox;
        private Label status;
        private Label summary;
        private Label protocol;
        private Label operation;
        private Label licState;
        private Label footerInfo;
        /// <summary>
        /// Fixed footer text.
        /// </summary>
        private const string FooterBase = "  One adapter session • Local logs • Verify the ECM result on the vehicle";
        private ProgressBar progress;
        private RichTextBox log;
        private FlashSession session;
        private PreparedSession prepared;
        private bool working;
        private bool closing;
        private bool identifying;
        private string lastFolder;
        /// <summary>
        /// Readonly, so it can only be assigned in the constructor, where it is always placed under
        /// the local application data folder.
        /// </summary>
        private readonly string preflightRoot;
        private string currentUiOperation;
        private string lastLoggedProgress;
        /// <summary>
        /// Created in the constructor with a 1000 ms interval; each tick calls
        /// OnLicenseStatusChanged.
        /// </summary>
        private System.Windows.Forms.Timer refresh;
        /// <summary>
        /// Either the caller's output root or a default under local application data;
        /// OutputDirectory falls back to it when no session log exists.
        /// </summary>
        private readonly string sessionsRoot;
        private TableLayoutPanel shell;
        private TableLayoutPanel licRow;
        private TableLayoutPanel setup;
        private TableLayoutPanel control;
        private TableLayoutPanel confirmRow;
        private TableLayoutPanel lower;
        private TableLayoutPanel footer;
        private Panel headerPanel;
        private Label headerTitle;
        private Label headerSubtitle;
        private bool embeddedCompact;
        private bool rChoXepSauDanhSach;
        private string recoveryFileKey;
        private string recoveryFileProblem;
        /// <summary>
        /// Fixed advisory text for EDC17CV42 full recovery.
        /// </summary>
        private const string Edc17RecoveryAdvisory = "EDC17CV42 Full recovery: Identify is not required. Use the correct original/backup for this ECM. Vehicle parameters come from that file. RP1210 boot recovery only.";
        private bool recoveryAdvancedWired;
        public Func<bool> HostPermission;
        public Action<bool> HostBusyChanged;
        private bool hostLeaveFailed;
        private int rTrang;
        private TableLayoutPanel rBody;
        private TableLayoutPanel rLog;
        private TableLayoutPanel rPage;
        private TableLayoutPanel rConn;
        private TableLayoutPanel rFileHead;
        private TableLayoutPanel rEcmHead;
        private TableLayoutPanel rWriteCell;
        private TableLayoutPanel rAct;
        private TableLayoutPanel rLogHead;
        private Panel rWorkspace;
        private FileTile rFileTile;
        private LogTable rLogTable;
        private CompareCard rCompare;
        private MiniProgress rMini;
        private Button rMore;
        private Label rProtocolCaption;
        private Label rArrow;
        private InputFrame rStartFrame;
        private InputFrame rEndFrame;
        private InputFrame rZipFrame;
        private Workspace rModern;
        private Card rConnCard;
        private Card rActCard;
        private Card rLogCard;
        private FlowLayoutPanel rTabs;
        private Panel rPages;
        private bool rLayoutBusy;
        private Size rLastSize;
        private float rLastScale;
        private Color rLastColor;
        private Font rBodyFont;
        private Font rHeadingFont;
        private Font rSmallFont;
        private Font rMonoFont;
        private ToolTip toolTip;
        private Func<float> scaleProvider;
        private TableLayoutPanel rMain;
        private TableLayoutPanel rForm;
        private TableLayoutPanel rFileRow;
        private TableLayoutPanel rModeRow;
        private TableLayoutPanel rSide;
        private TableLayoutPanel rSideBox;
        private TableLayoutPanel rTool;
        private TableLayoutPanel rToolBtns;
        private Panel rTop;
        private Segments segments;
        private ComboBox rMethod;
        private InputFrame rMethodFrame;
        private InputFrame rProfileFrame;
        private InputFrame rAdapterFrame;
        private InputFrame rRateFrame;
        private Label rMethodCaption;
        private Label rMethodNote;
        private Label rTitle;
        private Label rSub;
        private Label rMessage;
        private Label rFromLabel;
        private Label rToLabel;
        private Label rActivityCaption;
        private Label rToolHead;
        private Label rToolNote;
        private Label rToolWarn;
        private Label rPlanNote;
        private Label[] rFormCaps;
        private Card rFormCard;
        private Card rEcmCard;
        private Card rToolCard;
        private FlowLayoutPanel rSideHead;
        private Panel rEcmView;
        private FieldTable rEcmTable;
        private FieldTable rPlanTable;
        private Button rTabEcm;
        private Button rTabPlan;
        private Button rPlanBtn;
        private string rLastFamily;
        private string rLastTool;
        private string rNoteFull;
        private string rTtCu;
        private bool rMethodSync;
        private bool rCompact;
        private bool rLastMcm;
        private bool rFixShown;
        private TableLayoutPanel rMsgRow;
        private Palette rPal;
        private string rPalKey;
        public Action HostClassicMaxxforce;
        private Action TrangThaiDoi;
        private bool? rCuonToi;
        private bool PendingLayout;
        private bool needsRelayout;
        private bool rCoReset;
        private string rStateLayout;
        private FlashViewModel classicEngine;
        private bool rClassic;
        private bool rClRec;
        private TableLayoutPanel rFormCl;
        private TableLayoutPanel rClConn;
        private TableLayoutPanel rClFileRow;
        private TableLayoutPanel rClPasswordRow;
        private TableLayoutPanel rClVerify;
        private TableLayoutPanel rClAreas;
        private TableLayoutPanel rClAct;
        private Label rTitleCl;
        private Label rSubCl;
        private Label rClMessage;
        private Label rClStatus;
        private Label[] rClCaps;
        private InputFrame rClEcmFrame;
        private InputFrame rClAdapterFrame;
        private InputFrame rClProtoFrame;
        private InputFrame rClZipFrame;
        private FileTile rClFileTile;
        private LogTable rClLogTable;
        private Panel rOpHolder;
        private Button rPlanFix;
        public Action HostStandardMaxxforce;
        private Button rFixBtn;
        private Button mxStopBackup;
        private CheckBox rMcmPause;
        private Label rMcmCap;
        private Label rBkFrom;
        private Label rBkTo;
        private TableLayoutPanel rBackupRange;
        private InputFrame rBkStartFrame;
        private InputFrame rBkEndFrame;
        private bool rProfileCho;
        private PreparedSession identityPrepared;
        private DetroitFileIdentity checkedIdentity;
        private string checksumOfferedHash;
        private string typeWarningPath;
        private string typeWarningPassword;
        private long typeWarningWrite;
        private DetroitFileIdentity typeWarningIdentity;
        private string mxCheckedInput;
        private string mxCheckedPayloadHash;
        private string mxCheckedContainerHash;
        private string mxOffered;
        private MxInspection mxFileInspection;
        private TextBox mxBackupStart;
        private TextBox mxBackupEnd;
        private bool mxLegacy;
        private MelviRo.Maxxforce.Renrimex.MaxxFileInspection maxxInspection;
        private string maxxInput;
        private string maxxPayloadHash;
        private string maxxContainerHash;
        private string maxxOffered;

        /// <summary>
        /// Used as the panel's ForeColor in the constructor.
        /// </summary>
        private readonly Color ink = Color.FromArgb(28, 45, 65);
        private readonly Color blue = Color.FromArgb(36, 88, 172);
        private readonly Color muted = Color.FromArgb(83, 103, 126);
        /// <summary>
        /// Built once per panel instance when the field initialisers run, before the constructor
        /// body.
        /// </summary>
        private readonly List<ProfileChoice> profiles = ProfileChoice.All();
        /// <summary>
        /// Not readonly, so these dark theme defaults can be replaced after construction, unlike
        /// the readonly colours above.
        /// </summary>
        private Color rBackground = Color.FromArgb(14, 18, 23);
        private Color rCard = Color.FromArgb(24, 31, 39);
        private Color rInput = Color.FromArgb(10, 13, 17);
        private Color rText = Color.FromArgb(233, 238, 243);
        private Color rMuted = Color.FromArgb(147, 165, 182);
        private Color rAccent = Color.FromArgb(53, 192, 160);
        private Color rButton = Color.FromArgb(30, 39, 49);
        private Color rBorder = Color.FromArgb(42, 53, 64);
        private Color rWarn = Color.FromArgb(229, 185, 60);
        private readonly List<Font> rFonts = new List<Font>();
        private readonly List<Control> rPageList = new List<Control>();
        private readonly List<Button> rTabButtons = new List<Button>();
        private float rScale = -1f;
        private int rSideTab = 1;
        private Color rBand = Color.Empty;
        private Color rLine = Color.Empty;
        private readonly HashSet<Control> rCuonDaMoc = new HashSet<Control>();
        private bool rCoBackup = true;
        private long typeWarningLength = -1L;

        /// <summary>
        /// Win32 imports: SetWindowTheme comes from uxtheme and is declared with CharSet.Unicode so
        /// its strings are marshalled as UTF-16; the rest read a window's DPI, DPI-scaled system
        /// metrics and window style data, and show or hide a window's scroll bar.
        /// </summary>
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string pszSubAppName, string pszSubIdList);
        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int nIndex, int dpi);
        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hwnd, int wBar, bool bShow);

        /// <summary>
        /// Returns the hosting Form when the panel is already inside one, and the panel itself
        /// otherwise, so the result is never null.
        /// </summary>
        private IWin32Window ChuHopThoai
        {
            get
            {
                Form form = FindForm();
                if (form == null) return this;
                return form;
            }
        }

        /// <summary>
        /// Reports true before licRow exists, so the bar counts as shown until the layout is built.
        /// </summary>
        public bool ShowLicenceBar
        {
            get
            {
                return licRow == null || licRow.Visible;
            }
            set
            {
                if (licRow != null) licRow.Visible = value;
                // Sets shell row 1 to 36 px when shown and to 0 px when hidden, so a hidden bar
                // leaves no gap; the row-count check skips this if the shell lacks that row.
                if (shell != null && shell.RowStyles.Count > 1) shell.RowStyles[1] = new RowStyle(SizeType.Absolute, value ? 36f : 0f);
            }
        }

        /// <summary>
        /// Prefers the active session's log folder and falls back to sessionsRoot when there is no
        /// session or it has no log.
        /// </summary>
        public string OutputDirectory
        {
            get
            {
                if (session == null || session.Log == null) return sessionsRoot;
                return session.Log.DirectoryPath;
            }
        }

        /// <summary>
        /// Passes null, which makes the other constructor choose the default sessions folder.
        /// </summary>
        public FlashPanel() : this(null)
        {
        }

        public FlashPanel(string outputRoot)
        {
            // Both a null and an empty outputRoot select the default path made of three segments
            // under local application data.
            sessionsRoot = string.IsNullOrEmpty(outputRoot)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.UiText.Ed(), Resources.UiText.EE(), Resources.UiText.Ee())
                : outputRoot;
            preflightRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.UiText.EF(), Resources.UiText.Ef());
            // Both readonly roots are assigned above, before CleanupFolders runs.
            CleanupFolders();
            MinimumSize = new Size(1060, 720);
            Font = new Font(Resources.UiText.aT(), 9f);
            ForeColor = ink;
            BackColor = Color.FromArgb(237, 242, 248);
            // The constructor itself never assigns the combo boxes and licence controls used
            // below, so this call has to stay ahead of every line that touches them.
            BuildLayout();
            session = CreateSession();
            // Offers three families and selects the first, so SelectedIndex is never -1 after
            // construction.
            family.Items.AddRange(new object[] { Resources.UiText.BY(), Resources.UiText.Bz(), Resources.UiText.ba() });
            family.SelectedIndex = 0;
            List<string> warnings;
            // Discover returns the drivers and passes its warnings out separately; with no
            // drivers, the adapter box stays empty with nothing selected.
            foreach (DriverChoice driver in DriverCatalog.Discover(out warnings))
                adapter.Items.Add(driver);
            if (adapter.Items.Count > 0) adapter.SelectedIndex = 0;
            // Each discovery warning is written to the log rather than stopping construction.
            foreach (string warning in warnings)
                AppendLog(Resources.UiText.EG(), warning);
            refresh = new System.Windows.Forms.Timer { Interval = 1000 };
            refresh.Tick += OnLicenseStatusChanged;
            refresh.Start();
            // Sets the licence bar and control enablement once so they are correct before the
            // first timer tick.
            UpdateLicenceState();
            UpdateControlStates();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // WinForms can raise OnHandleCreated again after a handle is recreated; licProbed
            // stops a second probe.
            if (licProbed) return;
            licProbed = true;
            // licProbed is already set at this point, so a bar that is hidden now will not trigger
            // a probe if it is shown later.
            if (!ShowLicenceBar) return;
            // Runs the check only when CoToken is true, passing PostLicenseMessage as the callback
            // that receives the result and its message.
            if (MelviRo.Lic.MiroviaLic.CoToken)
                MelviRo.Lic.MiroviaLic.KiemNgam(new Action<MelviRo.Lic.MiroviaKq, string>(PostLicenseMessage));
        }

        /// <summary>
        /// Rebuilds the licence bar from the current MiroviaLic state. When DuocChay is true, the
        /// token box and button are hidden and the status turns blue. Otherwise they are shown and
        /// the status turns orange.
        /// </summary>
        private void UpdateLicenceState()
        {
            bool hoat = MelviRo.Lic.MiroviaLic.DuocChay;
            licBox.Visible = licBtn.Visible = !hoat;
            licState.ForeColor = hoat ? Color.FromArgb(23, 107, 145) : Color.FromArgb(165, 69, 19);
            // In the active text, an empty Xuong uses the Empty2 segment and an empty Server falls
            // back to BE; StartLicenceActivation uses the same Server fallback. When inactive, the
            // text depends on BiThuHoi, with LoiCuoi replaced by Eh when it is empty.
            licState.Text = hoat
                ? Resources.UiText.EI() + (MelviRo.Lic.MiroviaLic.Xuong.Length > 0 ? Resources.UiText.Ei() + MelviRo.Lic.MiroviaLic.Xuong : Resources.UiText.Empty2()) + Resources.UiText.EJ() + (MelviRo.Lic.MiroviaLic.Server.Length > 0 ? MelviRo.Lic.MiroviaLic.Server : Resources.UiText.BE()) + Resources.UiText.Ej()
                : MelviRo.Lic.MiroviaLic.BiThuHoi
                    ? Resources.UiText.EH() + (MelviRo.Lic.MiroviaLic.LoiCuoi.Length > 0 ? MelviRo.Lic.MiroviaLic.LoiCuoi : Resources.UiText.Eh())
                    : Resources.UiText.Eg();
        }

        /// <summary>
        /// Builds a LicenseCheckWorker tied to this panel, fills in the normalised token and the
        /// server key, and starts its RequestLicense on a new thread.
        /// </summary>
        private void StartLicenceActivation()
        {
            LicenseCheckWorker worker = new LicenseCheckWorker();
            worker.Panel = this;
            string tk = licBox.Text;
            // A token that GiongToken rejects is logged and the method returns before the button
            // is disabled or any thread starts.
            if (!MelviRo.Lic.MiroviaLic.GiongToken(tk)) { AppendLog(Resources.UiText.EK(), Resources.UiText.Ek()); return; }
            worker.Token = MelviRo.Lic.MiroviaLic.ChuanHoaToken(tk);
            // Uses the same Server-or-BE fallback that UpdateLicenceState shows, so the status
            // text names the key actually sent.
            worker.LicenseKey = MelviRo.Lic.MiroviaLic.Server.Length > 0 ? MelviRo.Lic.MiroviaLic.Server : Resources.UiText.BE();
            // Disabling the button before the thread starts prevents a second click from starting
            // a second request while this one runs.
            licBtn.Enabled = false;
            licState.Text = Resources.UiText.EL() + worker.LicenseKey + Resources.UiText.El();
            // IsBackground is true, so this thread does not keep the process alive when the
            // application exits.
            new System.Threading.Thread(worker.RequestLicense) { IsBackground = true }.Start();
        }
    }
}
