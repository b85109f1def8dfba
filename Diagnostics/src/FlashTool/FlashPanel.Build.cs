/*
 * Builds the panel's whole Windows Forms control tree and keeps the profile, legacy-switch,
 * session and prepared-image state in step with it. BuildLayout creates every field and wires its
 * events, and many other methods here null-check those fields because they can run before it.
 * Profile choices flow from profiles through MatchesProfile into the profile drop-down, and
 * Selected derives the effective choice, with its legacy flag, each time it is read.
 * OnProfileChanged and OnLegacyModeChanged both end in ResetState, which drops the prepared image
 * and its session folder. Any code that sets legacyMode.Checked must wrap it in changingLegacy so
 * that OnLegacyModeChanged ignores the change.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelviRo.FlashEngine;
using MelviRo.FlashUi;

namespace FlashTool;

internal sealed partial class FlashPanel : UserControl, IFlashHost
{
/// <summary>
/// Creates every control field and attaches its handler, so it must run before any method that
/// reads those fields without a null check. Most handlers are attached after the initial Text or
/// SelectedIndex is set, so the default values do not raise those handlers while the layout is
/// built.
/// </summary>
private void BuildLayout()
{
        // Five stacked rows: header (87 px), licence row (36), workbench (349), a lower area that
        // takes all the remaining height, and a footer (27).
        shell = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty
        };
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 87F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 349F));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
        Controls.Add(shell);
        headerPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = ink,
            Margin = Padding.Empty
        };
        headerTitle = new Label
        {
            Text = Resources.UiText.Brand(),
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font(Resources.UiText.Face(), 21F),
            AutoSize = false,
            AutoEllipsis = true,
            Location = new System.Drawing.Point(23, 8),
            Height = 45
        };
        headerSubtitle = new Label
        {
            Text = Resources.UiText.BrandSub(),
            ForeColor = System.Drawing.Color.FromArgb(194, 214, 237),
            AutoSize = false,
            AutoEllipsis = true,
            Location = new System.Drawing.Point(26, 57),
            Height = 26
        };
        headerPanel.Controls.Add(headerTitle);
        headerPanel.Controls.Add(headerSubtitle);
        // The header labels are not docked, so OnHeaderResize is the only place that can fit their
        // widths to the panel.
        headerPanel.Resize += OnHeaderResize;
        shell.Controls.Add(headerPanel, 0, 0);
        licRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            BackColor = System.Drawing.Color.White,
            Padding = new Padding(16, 3, 16, 3),
            Margin = Padding.Empty
        };
        // The state label takes whatever width is left after the 252 px key box and the 110 px
        // button.
        licRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        licRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 252F));
        licRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        licState = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Font = new System.Drawing.Font(Resources.UiText.Face(), 9F),
            Margin = new Padding(3, 0, 3, 0)
        };
        licRow.Controls.Add(licState, 0, 0);
        licBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new System.Drawing.Font(Resources.UiText.Mono(), 10F),
            CharacterCasing = CharacterCasing.Upper
        };
        licRow.Controls.Add(licBox, 1, 0);
        licBtn = CreateButton(Resources.UiText.Check(), StartLicenceActivation);
        licRow.Controls.Add(licBtn, 2, 0);
        shell.Controls.Add(licRow, 0, 1);
        TableLayoutPanel workbench = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16, 12, 16, 2),
            Margin = Padding.Empty
        };
        // Splits the workbench 53/47 between the setup grid on the left and the control column on
        // the right.
        workbench.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 53F));
        workbench.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47F));
        shell.Controls.Add(workbench, 0, 2);

        setup = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 9,
            BackColor = System.Drawing.Color.White,
            Padding = new Padding(13),
            Margin = new Padding(0, 0, 10, 0)
        };
        // Columns are label (89 px), field (fills), and a 45 px slot that AddLabeledRow fills by
        // spanning, except on the file row, where the Browse button sits.
        setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 89F));
        setup.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        setup.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 45F));
        // Rows 0 to 7 are fixed at 33 px. The ninth style (row 8, Percent 100) gives the Prepare
        // button whatever height is left.
        for (int i = 0; i < 8; i++)
        {
            setup.RowStyles.Add(new RowStyle(SizeType.Absolute, 33F));
        }
        setup.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        workbench.Controls.Add(setup, 0, 0);

        // Each drop-down from CreateDropDown already has OnSessionRefresh on DropDownClosed.
        // Because of subscription order, it runs before the profile's OnProfileDropDownClosed.
        family = CreateDropDown();
        AddLabeledRow(setup, Resources.UiText.Family(), family, 0, true);
        family.SelectedIndexChanged += RefreshProfiles;
        profile = CreateDropDown();
        AddLabeledRow(setup, Resources.UiText.Profile(), profile, 1, true);
        profile.SelectedIndexChanged += OnProfileDropDown;
        profile.DropDownClosed += OnProfileDropDownClosed;
        adapter = CreateDropDown();
        AddLabeledRow(setup, Resources.UiText.Adapter(), adapter, 2, true);
        adapter.SelectedIndexChanged += OnClearClicked;
        TableLayoutPanel rateRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Margin = Padding.Empty
        };
        rateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 143F));
        rateRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rate = CreateDropDown();
        // Index order matters: OnProfileChanged selects index 2 (the third item) for the DirectC4
        // family and moves back to 0 from 2 otherwise.
        rate.Items.AddRange(new object[]
        {
            Resources.UiText.KeepCurrentRate(),
            Resources.UiText.High(),
            Resources.UiText.Low()
        });
        // Set before OnAddressReset is attached, so this initial selection raises no handler.
        rate.SelectedIndex = 0;
        rate.SelectedIndexChanged += OnAddressReset;
        protocol = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            ForeColor = muted
        };
        rateRow.Controls.Add(rate, 0, 0);
        rateRow.Controls.Add(protocol, 1, 0);
        AddLabeledRow(setup, Resources.UiText.Rate(), rateRow, 3, true);
        full = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.Full()
        };
        // AddLabeledRow below first places this box in setup at row 4. Adding it to methodRow
        // afterwards moves it, because a WinForms control has only one parent. Only the label from
        // AddLabeledRow stays in setup.
        full.CheckedChanged += OnFileChanged;
        AddLabeledRow(setup, Resources.UiText.Method(), full, 4, true);
        legacyMode = new ToggleSwitch
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.DetroitLegacy(),
            Margin = Padding.Empty
        };
        legacyMode.CheckedChanged += OnLegacyModeChanged;
        TableLayoutPanel methodRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        methodRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        methodRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        methodRow.Controls.Add(full, 0, 0);
        methodRow.Controls.Add(legacyMode, 1, 0);
        methodRow.SetColumnSpan(full, 1);
        // methodRow takes over the field cell of row 4 and spans the field and button columns,
        // holding the checkbox (120 px) and the legacy switch.
        setup.Controls.Add(methodRow, 1, 4);
        setup.SetColumnSpan(methodRow, 2);

        TableLayoutPanel range = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            Margin = Padding.Empty
        };
        // Columns: "From" label (38 px), start box, "To" label (66 px), end box. The two text
        // boxes share the free width 50/50.
        range.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38F));
        range.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        range.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 66F));
        range.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        startAddr = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.PacDefaultStart(),
            Font = new System.Drawing.Font(Resources.UiText.Mono(), 9F)
        };
        endAddr = new TextBox
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.PacDefaultEnd(),
            Font = new System.Drawing.Font(Resources.UiText.Mono(), 9F)
        };
        range.Controls.Add(new Label { Text = Resources.UiText.From(), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
        range.Controls.Add(startAddr, 1, 0);
        range.Controls.Add(new Label { Text = Resources.UiText.To(), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter }, 2, 0);
        range.Controls.Add(endAddr, 3, 0);
        AddLabeledRow(setup, Resources.UiText.Range(), range, 5, true);
        // Attached after the default texts are in place, so neither handler fires for the
        // defaults.
        startAddr.TextChanged += OnBackupRefresh;
        endAddr.TextChanged += OnEndAddressChanged;
        file = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
        AddLabeledRow(setup, Resources.UiText.File(), file, 6, false);
        browse = CreateButton(Resources.UiText.Browse(), BrowseForEngineFile);
        setup.Controls.Add(browse, 2, 6);
        // UseSystemPasswordChar masks the characters on screen only. The Text property still
        // returns the plain text.
        password = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        AddLabeledRow(setup, Resources.UiText.Password(), password, 7, true);
        password.TextChanged += OnVariantChanged;
        password.KeyDown += OnEnterKeyDown;
        prepare = CreateButton(Resources.UiText.Prepare(), RunPreparation);
        // Prepare sits in column 0 of the flexible last row and spans all three columns.
        setup.Controls.Add(prepare, 0, 8);
        setup.SetColumnSpan(prepare, 3);

        control = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
            Padding = new Padding(14),
            BackColor = System.Drawing.Color.White,
            Margin = Padding.Empty
        };
        // Six fixed row heights for status, identity, buttons, summary, confirm row and Flash. The
        // seventh row (operation label) takes the rest.
        foreach (int height in new[] { 26, 74, 44, 51, 52, 44 })
        {
            control.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }
        control.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        workbench.Controls.Add(control, 1, 0);
        status = new Label
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.Ready(),
            Font = new System.Drawing.Font(Resources.UiText.Face(), 11F),
            ForeColor = blue
        };
        identity = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = System.Drawing.Color.FromArgb(247, 249, 252),
            ScrollBars = ScrollBars.Vertical,
            Text = Resources.UiText.EcuWaiting()
        };
        TableLayoutPanel buttons = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            Margin = Padding.Empty
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        permanentReset = CreateButton(Resources.UiText.PermanentReset(), RunPermanentReset);
        // Created hidden, and not placed in the buttons table built below.
        permanentReset.Visible = false;
        query = CreateButton(Resources.UiText.Query(), RunIdentification);
        backup = CreateButton(Resources.UiText.Backup(), StartFlashAsync);
        disconnect = CreateButton(Resources.UiText.Disconnect(), DisconnectSession);
        buttons.Controls.Add(query, 0, 0);
        buttons.Controls.Add(backup, 1, 0);
        buttons.Controls.Add(disconnect, 2, 0);
        summary = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = muted,
            Text = Resources.UiText.Availability()
        };
        confirmed = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = Resources.UiText.ConfirmWrite()
        };
        confirmed.CheckedChanged += OnRefreshRequested;
        recovery = new CheckBox
        {
            Dock = DockStyle.Fill,
            Visible = false,
            ForeColor = System.Drawing.Color.FromArgb(0xa5, 0x45, 0x13),
            Text = Resources.UiText.RecoveryConfirm()
        };
        recovery.CheckedChanged += OnRecoveryCheckedChanged;
        confirmRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        confirmRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The second row has zero height, so the recovery checkbox takes no space even if made
        // visible. The confirm checkbox fills the whole row.
        confirmRow.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
        confirmRow.Controls.Add(confirmed, 0, 0);
        confirmRow.Controls.Add(recovery, 0, 1);
        flash = CreateButton(Resources.UiText.Flash(), HandleStopClickAsync);
        flash.Font = new System.Drawing.Font(Resources.UiText.Face(), 11F);
        operation = new Label
        {
            Dock = DockStyle.Fill,
            ForeColor = muted,
            Text = Resources.UiText.ReadId()
        };
        control.Controls.Add(status, 0, 0);
        control.Controls.Add(identity, 0, 1);
        control.Controls.Add(buttons, 0, 2);
        control.Controls.Add(summary, 0, 3);
        control.Controls.Add(confirmRow, 0, 4);
        control.Controls.Add(flash, 0, 5);
        control.Controls.Add(operation, 0, 6);

        lower = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(16, 8, 16, 0),
            Margin = Padding.Empty
        };
        // A 13 px strip for the progress bar, with the tab control filling the rest of the lower
        // area.
        lower.RowStyles.Add(new RowStyle(SizeType.Absolute, 13F));
        lower.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        shell.Controls.Add(lower, 0, 3);
        progress = new ProgressBar
        {
            Dock = DockStyle.Fill,
            Style = ProgressBarStyle.Continuous,
            Margin = new Padding(0, 0, 0, 5)
        };
        lower.Controls.Add(progress, 0, 0);
        TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        lower.Controls.Add(tabs, 0, 1);
        TabPage logTab = new TabPage(Resources.UiText.Activity());
        log = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = new System.Drawing.Font(Resources.UiText.Mono(), 9F),
            BackColor = System.Drawing.Color.White
        };
        logTab.Controls.Add(log);
        tabs.TabPages.Add(logTab);
        TabPage planTab = new TabPage(Resources.UiText.Plan());
        planView = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Font = new System.Drawing.Font(Resources.UiText.Mono(), 9F),
            BackColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.None
        };
        planTab.Controls.Add(planView);
        tabs.TabPages.Add(planTab);
        TabPage helpTab = new TabPage(Resources.UiText.Help());
        helpTab.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BackColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.None,
            ScrollBars = ScrollBars.Vertical,
            Text = Resources.UiText.HelpText()
        });
        tabs.TabPages.Add(helpTab);
        footer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            Margin = Padding.Empty
        };
        // The info label gets what is left after the three footer buttons (155, 155 and 165 px).
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (int width in new[] { 155, 155, 165 })
        {
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, width));
        }
        footerInfo = new Label
        {
            Text = Resources.UiText.CloseConfirm(),
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            ForeColor = muted,
            Font = new System.Drawing.Font(Resources.UiText.SmallFace(), 8F)
        };
        footer.Controls.Add(footerInfo, 0, 0);
        library = CreateButton(Resources.UiText.Library(), OpenSessionHistory);
        capture = CreateButton(Resources.UiText.Capture(), OpenSessionArchive);
        openFolder = CreateButton(Resources.UiText.SessionFolder(), OpenLastFolder);
        footer.Controls.Add(library, 1, 0);
        footer.Controls.Add(capture, 2, 0);
        footer.Controls.Add(openFolder, 3, 0);
        shell.Controls.Add(footer, 0, 4);
    }

    /// <summary>
    /// Each call builds a new session bound to this panel as its host and wires two callbacks:
    /// Progress goes to ShowNotice, and OnSessionClosed goes to ApplyLicenseFile. A replaced
    /// session keeps its own subscriptions. OnLegacyModeChanged disconnects and disposes the old
    /// one before calling this.
    /// </summary>
    private MelviRo.Standalone.FlashSession CreateSession()
    {
        MelviRo.Standalone.FlashSession created = new MelviRo.Standalone.FlashSession(this, null);
        created.Progress += ShowNotice;
        created.OnSessionClosed = ApplyLicenseFile;
        return created;
    }

    private ComboBox CreateDropDown()
    {
        // DropDownList makes the box selection-only: items come from code and cannot be typed.
        ComboBox box = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        box.DropDownClosed += OnSessionRefresh;
        return box;
    }

    /// <summary>
    /// True while any of the listed drop-downs shows its list. The null checks make it safe to call
    /// before BuildLayout has created them.
    /// </summary>
    private bool AnyDropDownOpen()
    {
        return (family != null && family.DroppedDown)
            || (profile != null && profile.DroppedDown)
            || (adapter != null && adapter.DroppedDown)
            || (rate != null && rate.DroppedDown)
            || (rMethod != null && rMethod.DroppedDown);
    }

    private void OnSessionRefresh(object? sender, EventArgs e)
    {
        // BeginInvoke needs a window handle and throws without one, so the handle and disposal
        // checks must stay ahead of it. The rChoXepSauDanhSach flag decides whether closing a list
        // has any effect.
        if (!rChoXepSauDanhSach || !IsHandleCreated || IsDisposed)
        {
            return;
        }
        // Queued rather than called directly, so ProcessPendingStart runs only after the
        // DropDownClosed dispatch, including the profile box's later handler, has finished.
        BeginInvoke(new Action(ProcessPendingStart));
    }

    private Button CreateButton(string text, Action action)
    {
        // The nested FlatAppearance initializer sets BorderColor on the button's existing
        // appearance object rather than assigning a new one.
        Button result = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(235, 242, 251),
            ForeColor = ink,
            Margin = new Padding(3, 2, 3, 3),
            FlatAppearance = { BorderColor = System.Drawing.Color.FromArgb(197, 212, 232) }
        };
        // The click's sender and arguments are dropped. Every button built here just calls its
        // action with no parameters.
        result.Click += delegate { action(); };
        return result;
    }

    /// <summary>
    /// Puts a left-aligned caption in column 0 and the field in column 1. The field's margin is
    /// overwritten with 3 px above, below and on the right, and none on the left. With spanTwo the
    /// field also covers column 2. Pass false only when column 2 of that row gets its own control,
    /// as the file row does with Browse.
    /// </summary>
    private void AddLabeledRow(TableLayoutPanel grid, string text, Control field, int row, bool spanTwo)
    {
        grid.Controls.Add(new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        }, 0, row);
        field.Margin = new Padding(0, 3, 3, 3);
        grid.Controls.Add(field, 1, row);
        if (spanTwo)
        {
            grid.SetColumnSpan(field, 2);
        }
    }

    /// <summary>
    /// Evaluated on every access, so each use within one method calls WithLegacy again. DetroitSp
    /// choices come back untouched whatever legacyMode shows. Other families get the legacy flag
    /// only when the switch is on (for PACCAR also when the method list's legacy entry is chosen),
    /// the choice allows it, and the family is not DirectC4. The null
    /// check lets this run before the switch exists.
    /// </summary>
    private MelviRo.Standalone.ProfileChoice? Selected
    {
        get
        {
            MelviRo.Standalone.ProfileChoice? choice = profile.SelectedItem as MelviRo.Standalone.ProfileChoice;
            // && binds tighter than ||, so the flag is (switch on) OR (mxLegacy AND family BY),
            // and both the CanUseLegacy and DirectC4 tests then apply to either case. Example:
            // switch off, mxLegacy true, family BY, CanUseLegacy true → WithLegacy(true).
            return choice == null || choice.Family == Resources.UiText.DetroitSp()
                ? choice
                : choice.WithLegacy((legacyMode != null && legacyMode.Checked || mxLegacy && choice.Family == Resources.UiText.BY())
                    && choice.CanUseLegacy
                    && choice.Family != Resources.UiText.DirectC4());
        }
    }

    /// <summary>
    /// Rebuilds the profile list from profiles filtered by MatchesProfile, keeping their order, and
    /// selects the first match. Selecting it raises the profile box's SelectedIndexChanged. With no
    /// match the box is left empty and nothing is selected.
    /// </summary>
    private void RefreshProfiles(object? sender, EventArgs e)
    {
        profile.Items.Clear();
        foreach (var choice in profiles.Where(MatchesProfile))
        {
            profile.Items.Add(choice);
        }
        if (profile.Items.Count > 0)
        {
            profile.SelectedIndex = 0;
        }
    }

    private void OnProfileChanged(object? sender, EventArgs e)
    {
        if (recovery != null)
        {
            recovery.Checked = false;
        }
        MelviRo.Standalone.ProfileChoice? chosen = profile.SelectedItem as MelviRo.Standalone.ProfileChoice;
        // The flag makes OnLegacyModeChanged return at once, so syncing the switch to the profile
        // does not tear down the session. The finally clears the flag even if a handler throws.
        changingLegacy = true;
        try
        {
            legacyMode.Checked = chosen != null && chosen.UsesDetroitMtLegacy;
        }
        finally { changingLegacy = false; }
        ResetState();
        // Selected is read again on every following line, and each read builds a fresh choice
        // through WithLegacy. It runs after ResetState, so the switch state set above is already
        // in effect.
        if (Selected == null)
        {
            return;
        }
        // Setting Checked raises OnFileChanged whenever the value actually changes. The three
        // PaccarVariant values, like ForceFull, make the full method mandatory.
        full.Checked = Selected.ForceFull || Selected.PaccarVariant == Resources.UiText.bN()
            || Selected.PaccarVariant == Resources.UiText.BZ()
            || Selected.PaccarVariant == Resources.UiText.TrucksSra();
        // Both assignments raise OnAddressReset. A user's High choice (index 1) is kept for other
        // families, but Low (index 2) is put back to index 0.
        if (Selected.Family == Resources.UiText.DirectC4())
        {
            rate.SelectedIndex = 2;
        }
        else if (rate.SelectedIndex == 2)
        {
            rate.SelectedIndex = 0;
        }
        protocol.Text = Selected.Protocol;
        if (Selected.Family == Resources.UiText.DetroitSp())
        {
            ClearAddressFields();
        }
        UpdateControlStates();
        operation.Text = Selected.FlashAdvisory;
    }

    private void OnLegacyModeChanged(object? sender, EventArgs e)
    {
        // Before any session exists, the new switch value is kept and nothing else runs.
        if (changingLegacy || session == null)
        {
            return;
        }
        MelviRo.Standalone.ProfileChoice? chosen = profile.SelectedItem as MelviRo.Standalone.ProfileChoice;
        // The handler runs after the change, so the value before the user's click is the opposite
        // of the current one.
        bool restored = !legacyMode.Checked;
        // Any blocking condition puts the switch back under the changingLegacy guard so the revert
        // does not re-enter this method. This path returns before the try, so UpdateControlStates
        // is not called for it.
        if (chosen == null || !chosen.CanUseLegacy || working || session.Gate.Busy
            || session.Gate.RecoveryRequired || session.BootMode || hostLeaveFailed)
        {
            changingLegacy = true;
            try { legacyMode.Checked = restored; }
            finally { changingLegacy = false; }
            return;
        }
        try
        {
            // A connected session is disconnected and disposed, in that order, and replaced by a
            // fresh one from CreateSession. An unconnected session is kept as is.
            if (session.HasConnection)
            {
                session.Disconnect();
                session.Dispose();
                session = CreateSession();
            }
            ResetState();
            identity.Clear();
            ClearAddressFields();
            status.Text = Resources.UiText.Ready();
            // For the DetroitSp family, turning the switch on forces the full method, even though
            // Selected leaves DetroitSp choices without the legacy flag.
            if (chosen.Family == Resources.UiText.DetroitSp()
                && legacyMode.Checked)
            {
                full.Checked = true;
            }
            operation.Text = legacyMode.Checked
                ? Resources.UiText.DetroitDisplayLegacy()
                : Resources.UiText.ReadIdStandard();
            AppendLog(Resources.UiText.DetroitDisplayChanged(),
                legacyMode.Checked ? Resources.UiText.DetroitLegacy() : Resources.UiText.SevenBit());
        }
        catch (Exception exception)
        {
            // The flag stays set, and the guard above then reverts every later toggle while it
            // holds.
            hostLeaveFailed = true;
            ResetState();
            changingLegacy = true;
            try { legacyMode.Checked = restored; }
            finally { changingLegacy = false; }
            ShowError(Resources.UiText.DetroitDisplayFailed(), exception);
        }
        finally
        {
            // Runs after both success and failure, but not after the early revert above.
            UpdateControlStates();
        }
    }

    /// <summary>
    /// Clears everything tied to the current preparation: the inspection, the prepared image and
    /// its folder, the write confirmation, the summary and the plan view. Each field is
    /// null-checked so this can run before BuildLayout. Recovery is unchecked only when
    /// RecoverySupported is false, so a supported recovery choice survives a reset.
    /// </summary>
    private void ResetState()
    {
        maxxInspection = null;
        DisposePrepared();
        if (confirmed != null)
        {
            confirmed.Checked = false;
        }
        if (recovery != null && !RecoverySupported)
        {
            recovery.Checked = false;
        }
        if (summary != null)
        {
            summary.Text = Resources.UiText.PrepareImage();
        }
        if (planView != null)
        {
            planView.Clear();
        }
        UpdateControlStates();
    }

    /// <summary>
    /// Does nothing when no image is prepared, so it can be called repeatedly. The folder path is
    /// read before the object is disposed and the field is cleared, and the folder is then removed
    /// with preflightRoot given as its root.
    /// </summary>
    private void DisposePrepared()
    {
        if (prepared == null)
        {
            return;
        }
        string directory = prepared.SessionDirectory;
        prepared.Dispose();
        prepared = null;
        TryDeleteSessionFolder(directory, preflightRoot);
    }

    /// <summary>
    /// Sweeps the sub-folders of both roots. The ordinal case-insensitive comparison skips the
    /// second sweep when both roots are the same string, e.g. "C:\Work" and "c:\work". Differently
    /// written paths to the same folder are still swept twice.
    /// </summary>
    private void CleanupFolders()
    {
        DeleteDirectoryTree(preflightRoot);
        if (!string.Equals(preflightRoot, sessionsRoot, StringComparison.OrdinalIgnoreCase))
        {
            DeleteDirectoryTree(sessionsRoot);
        }
    }

    /// <summary>
    /// Hands each direct sub-folder to TryDeleteSessionFolder with this root. Files that sit
    /// directly in the root, and the root itself, are left in place. An IO or access error from the
    /// existence check, the listing or a deletion ends the sweep without reporting anything. Other
    /// exception types propagate.
    /// </summary>
    private static void DeleteDirectoryTree(string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }
            foreach (string directory in Directory.GetDirectories(root))
            {
                TryDeleteSessionFolder(directory, root);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
