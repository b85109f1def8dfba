using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FlashTool;
using MelviRo.Standalone;
using MelviRo.Standalone.Preflight;
using Resources;
using Xunit;

namespace Diagnostics.Tests;

/// <summary>
/// The Flash panel's session jobs on the stand-in adapter (stubs/rp1210: STUB1939 with its ISO 15765
/// ECUs, uds.c). The panel is built as the Flash tab builds it; message boxes are answered by a timer
/// that records them, and file dialogs by the same timer with the file the test chooses. Identify, back
/// up and flash start behind the licence check, from the code the panel runs right after it (the
/// licence stays refused here, which the last test shows).
/// </summary>
public class FlashSessionTests : IDisposable
{
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string cwd = Environment.CurrentDirectory, dir = Path.Combine(Path.GetTempPath(), "flashs-" + Guid.NewGuid().ToString("N"));
    readonly List<string> dialogs = new List<string>();
    readonly Form form = new Form { ClientSize = new Size(1400, 900) };
    readonly FlashPanel panel;
    readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 20 };
    string chosen;

    public FlashSessionTests()
    {
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(dir);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        panel = new FlashPanel(Path.Combine(dir, "sessions")) { Dock = DockStyle.Fill, ShowLicenceBar = false };
        panel.EnterEmbeddedMode();
        form.Controls.Add(panel);
        form.Show();
        // Every message box is recorded as "caption|text" and answered Yes (OK).
        answerer.Tick += (_, _) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                dialogs.Add(box.Text + "|" + box.GetType().GetField("msgbox_text", Any).GetValue(box));
                box.DialogResult = DialogResult.Yes;
            }
            // A file dialog (Mono's form of it) is given the chosen file, then its Open/Save button.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "DialogForm").ToList())
            {
                var dialog = box.GetType().GetField("owner", Any).GetValue(box);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(dialog)).Text = chosen;
                ((Button)typeof(FileDialog).GetField("openSaveButton", Any).GetValue(dialog)).PerformClick();
            }
        };
        answerer.Start();
        // Detroit (Bz) ECM profile, non-ACM: the partial plan writes file 0x100000-0x200000 at that address.
        panel.SelectBrand(UiText.Bz());
        var profile = Get<ComboBox>("profile");
        profile.SelectedItem = profile.Items.Cast<ProfileChoice>().Single(p => p.Module == "ECM" && !p.IsAcm);
    }

    public void Dispose()
    {
        answerer.Dispose();
        form.Dispose();
        SynchronizationContext.SetSynchronizationContext(null);
        Environment.CurrentDirectory = cwd;
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    T Get<T>(string field) => (T)typeof(FlashPanel).GetField(field, Any).GetValue(panel);
    object Call(string method, params object[] args) => typeof(FlashPanel).GetMethod(method, Any).Invoke(panel, args);
    FlashSession Session => Get<FlashSession>("session");

    void Until(Func<bool> done, int seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!done()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); Application.DoEvents(); Thread.Sleep(2); }
    }

    T Run<T>(Task<T> task) { Until(() => task.IsCompleted); return task.GetAwaiter().GetResult(); }
    void Run(string method) => Run(((Task)Call(method)).ContinueWith(t => 0));

    /// <summary>A Detroit ECM image: identity record at 0x100, a pattern, the CRC trailer right or wrong.</summary>
    static byte[] Image(int size, bool checksumRight)
    {
        var image = new byte[size];
        for (int i = 0; i < size; i++) image[i] = (byte)(i * 7 + (i >> 11));
        Encoding.ASCII.GetBytes("ECUID:TYPE=ECM;HW=MCM21T-HW01;SW=SW-2;\0").CopyTo(image, 0x100);
        Encoding.ASCII.GetBytes("CRC:\0\0\0\0").CopyTo(image, size - 8);
        return checksumRight ? EngineImage.Corrected(image) : image;
    }

    string Write(string name, byte[] data) { string path = Path.Combine(dir, name); File.WriteAllBytes(path, data); return path; }

    /// <summary>Browse, its dialog answered with this file.</summary>
    void Choose(string path)
    {
        chosen = path;
        Get<Button>("browse").PerformClick();
        Assert.Equal(path, Get<TextBox>("file").Text);
    }

    /// <summary>The Prepare button with this file chosen through Browse.</summary>
    PreparedSession Prepare(string path)
    {
        if (Get<TextBox>("file").Text != path) Choose(path);
        Call("RunPreparation");
        Until(() => !Get<bool>("working"));
        return Get<PreparedSession>("prepared");
    }

    /// <summary>The file tile's second line (size, folder), as its paint computes it.</summary>
    string Tile() { var tile = Get<MelviRo.FlashUi.FileTile>("rFileTile"); tile.UpdateText(); return tile.DetailText; }

    /// <summary>RunIdentification after its licence check: the panel's selection, the session's query.</summary>
    string Identify() => Run(Session.Query((RunSelection)Call("BuildRunSelection", true, false, true)));

    [Fact]
    public void PrepareAcceptsPlainAndPasswordZipFiles_AndRefusesWrongSizeTypeEmptyOrMissing()
    {
        var image = Image(0x200000, true);
        Choose(Write("ecm.bin", image));
        Assert.StartsWith("2", Tile());                            // the file tile: 2 MiB after Browse
        Assert.Equal(image.Length, Prepare(Path.Combine(dir, "ecm.bin")).Length);
        Assert.StartsWith(image.Length.ToString(), Tile());        // and its bytes once prepared
        Assert.StartsWith("ecm.bin", Get<Label>("summary").Text);
        Assert.Empty(dialogs);

        Assert.Null(Prepare(Write("short.bin", new byte[0x1FFFFF])));
        Assert.Null(Prepare(Write("ecm.txt", image)));
        string zip = Path.Combine(dir, "ecm.zip");
        using (var z = new Ionic.Zip.ZipFile()) { z.Password = "pw"; z.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256; z.AddEntry("ecm.bin", image); z.Save(zip); }
        Assert.Equal(2, dialogs.Count);
        Assert.All(dialogs, d => Assert.StartsWith(UiText.BIv() + "|", d));
        Assert.Contains("Tr82 detroit-calibration", dialogs[0]);   // the range that does not fit
        Assert.Contains("input must be", dialogs[1]);
        // An empty file and one gone since it was chosen are refused with the same dialog.
        Assert.Null(Prepare(Write("empty.bin", new byte[0])));
        string gone = Write("gone.bin", image);
        Choose(gone);
        File.Delete(gone);
        Assert.Null(Prepare(gone));
        Assert.Equal(4, dialogs.Count);
        Assert.All(dialogs, d => Assert.StartsWith(UiText.BIv() + "|", d));

        // The zip prompt: no password, then a wrong one, sends the user to the password box.
        Assert.Null(Prepare(zip));
        Assert.Equal((UiText.BIU(), UiText.BIV()), (Get<Label>("status").Text, Get<Label>("operation").Text));
        Get<TextBox>("password").Text = "wrong";
        Assert.Null(Prepare(zip));
        Assert.Equal((UiText.BIU(), UiText.BIu()), (Get<Label>("status").Text, Get<Label>("operation").Text));
        Assert.Equal(4, dialogs.Count);
        Get<TextBox>("password").Text = "pw";
        Assert.Equal(image.Length, Prepare(zip).Length);
    }

    [Fact]
    public void TheAdapterListHoldsTheStandInDriverFromTheCatalogue()
    {
        var driver = Assert.IsType<DriverChoice>(Assert.Single(Get<ComboBox>("adapter").Items));
        Assert.Equal(("STUB1939", (short)1), (driver.Api, driver.Device.DeviceId));
        Assert.True(driver.Supports("ISO15765"));
        Assert.Same(driver, Get<ComboBox>("adapter").SelectedItem);
    }

    [Fact]
    public void PaccarPlanIsBuiltFromTheAddressesIdentificationFills()
    {
        panel.SelectBrand(UiText.BY());
        var profile = Get<ComboBox>("profile");
        profile.SelectedItem = profile.Items.Cast<ProfileChoice>().Single(p => p.PaccarVariant == UiText.By());
        Identify();
        Call("ApplyProfileAddresses", Session.Model);   // as RunIdentification does after the query
        Assert.Equal(("240000", "300000"), (Get<TextBox>("startAddr").Text, Get<TextBox>("endAddr").Text));
        var prepared = Prepare(Write("mx.bin", new byte[0xC0000]));
        Assert.Equal("paccar:EN3:0x240000-300000", prepared.Profile.ProfileId);
        // Two backups of this ECU (each after an identify): each under a name of its own, each an
        // engine file Prepare takes.
        var saved = new List<string>();
        for (int i = 0; i < 2; i++) { Identify(); Run("BackUpAsync"); saved.Add(Path.Combine(Session.Log.DirectoryPath, Get<Label>("operation").Text)); }
        Assert.True(saved[0] != saved[1] && saved.All(f => File.Exists(f) && Path.GetFileName(f).StartsWith(UiText.eM())));
        Assert.Equal(prepared.Profile.ProfileId, Prepare(saved[1]).Profile.ProfileId);
        Assert.Empty(dialogs);
    }

    [Fact]
    public void PaccarRoutesThatNeedFullPrepareWithIt_TheLegacyOneFromTheSecondMethodEntry()
    {
        panel.SelectBrand(UiText.BY());
        var profile = Get<ComboBox>("profile");
        var method = Get<ComboBox>("rMethod");
        ProfilePlan PrepareFor(string variant, string end)
        {
            profile.SelectedItem = profile.Items.Cast<ProfileChoice>().Single(p => p.PaccarVariant == variant);
            Assert.True(Get<CheckBox>("full").Checked && !Get<CheckBox>("full").Enabled, variant);
            Get<TextBox>("startAddr").Text = "240000";
            Get<TextBox>("endAddr").Text = end;
            return Prepare(Write(variant + ".bin", new byte[Convert.ToInt32(end, 16) - 0x240000])).Profile;
        }
        var pma = PrepareFor(UiText.bN(), "300000");
        Assert.Equal(("paccar:PMA:0x240000-300000", FlashMode.Full), (pma.ProfileId, pma.Mode));
        // The second method entry (legacy) stays chosen and lists the legacy profile alone.
        Until(() => method.Items.Count == 2); // the panel's tick fills the list
        method.SelectedIndex = 1;
        Assert.Equal(new[] { UiText.BZ() }, profile.Items.Cast<ProfileChoice>().Select(p => p.PaccarVariant));
        var pm2 = PrepareFor(UiText.BZ(), "300000");
        Assert.Equal(("paccar:PM2:0x240000-300000", FlashMode.Full), (pm2.ProfileId, pm2.Mode));
        Assert.Equal(1, method.SelectedIndex);
        Assert.Empty(dialogs);
    }

    [Fact]
    public void IdentifyFlashAndBackUpOnTheStandInAdapter()
    {
        var image = Image(0x200000, true);
        Prepare(Write("ecm.bin", image));
        Identify();
        var fields = (IList<KeyValuePair<string, string>>)Call("BuildEcmItems");
        Assert.Contains(new KeyValuePair<string, string>(UiText.EcmSerial(), "MCM-0042117"), fields);
        Assert.Contains(new KeyValuePair<string, string>(UiText.EcmModel(), "MCM21T-HW01"), fields);
        Assert.Contains("MCM-0042117", Session.ConnectionIdentityText);

        Get<CheckBox>("confirmed").Checked = true;
        Run("FlashPreparedAsync");
        Assert.Equal(UiText.FlashDone(), Get<Label>("status").Text);

        // A flash uses up the identity; identify again, then read the written range back.
        Identify();
        Run("BackUpAsync");
        Assert.Equal(UiText.BackupSaved(), Get<Label>("status").Text);
        string saved = Path.Combine(Session.Log.DirectoryPath, Get<Label>("operation").Text);
        Assert.Equal(image.Skip(0x100000).ToArray(), File.ReadAllBytes(saved));
        Assert.Empty(dialogs);
    }

    [Fact]
    public void StopDuringTheFlashIsHonoured()
    {
        Get<CheckBox>("full").Checked = true;   // full ECM plan: 0x20000-0x400000, 3968 blocks
        Prepare(Write("ecm.bin", Image(0x400000, true)));
        Identify();
        Get<CheckBox>("confirmed").Checked = true;
        var flash = (Task)Call("FlashPreparedAsync");
        Until(() => Session.CanStopFlash && Get<ProgressBar>("progress").Value is > 0 and < 100 || flash.IsCompleted);
        Call("HandleStopClickAsync");
        Run(flash.ContinueWith(t => 0));
        Assert.Equal(UiText.Flash() + "|" + UiText.FlashStopConfirm(), Assert.Single(dialogs));
        Assert.Equal(UiText.FlashStopped(), Get<Label>("status").Text);
        Assert.True(Get<ProgressBar>("progress").Value < 100);
        Assert.True(Session.Gate.RecoveryRequired);
        Assert.True(Get<CheckBox>("recovery").Checked);
    }

    [Fact]
    public void WrongChecksumIsOfferedACorrectedCopyThatInspectsClean()
    {
        Prepare(Write("ecm.bin", Image(0x200000, false)));
        Until(() => !Get<bool>("working") && Get<TextBox>("file").Text != Path.Combine(dir, "ecm.bin"));
        Assert.Equal(UiText.ChecksumOfferTitle() + "|" + UiText.ChecksumOffer(), Assert.Single(dialogs));
        string copy = Get<TextBox>("file").Text;
        Assert.Equal(Path.Combine(dir, "ecm" + UiText.IC() + ".bin"), copy);
        Assert.NotNull(Prepare(copy));
        Assert.False((bool)Call("NeedsCorrection"));
        Assert.True(DetroitFileIdentity.Read(copy).Checksum.Verified);
        Assert.Single(dialogs);
        // A zip image: the copy is a zip whose engine file inspects clean.
        string zip = Path.Combine(dir, "ecm.zip");
        var other = Image(0x200000, false);
        other[0x1000] ^= 1;   // another payload: the offer comes once per payload
        using (var z = new Ionic.Zip.ZipFile()) { z.Password = "pw"; z.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256; z.AddEntry("ecm.bin", other); z.Save(zip); }
        Get<TextBox>("password").Text = "pw";
        Prepare(zip);
        Until(() => !Get<bool>("working") && Get<TextBox>("file").Text != zip);
        Assert.Equal(Path.Combine(dir, "ecm" + UiText.IC() + ".zip"), Get<TextBox>("file").Text);
        Assert.NotNull(Prepare(Get<TextBox>("file").Text));
        Assert.False((bool)Call("NeedsCorrection"));
        Assert.Equal(2, dialogs.Count);
    }

    [Fact]
    public void TheLicenceGateRefusesWithThePanelsOwnMessages()
    {
        Prepare(Write("ecm.bin", Image(0x200000, true)));
        Get<CheckBox>("confirmed").Checked = true;
        Call("HandleStopClickAsync");
        Call("StartFlashAsync");
        Call("RunIdentification");
        Until(() => dialogs.Count == 3);
        Assert.StartsWith(UiText.Flash() + "|" + UiText.FlashNeedsLicence(), dialogs[0]);
        Assert.StartsWith(UiText.hh() + "|" + UiText.BackupNeedsLicence(), dialogs[1]);
        Assert.StartsWith(UiText.z() + "|" + UiText.BIW(), dialogs[2]);
        Assert.False(Session.HasConnection);
    }

    [Fact]
    public void AnIdentifiedSessionIsALibraryRowWhoseNoteIsKeptAndWhichExports()
    {
        Identify();
        Call("DisconnectSession");
        using var library = new ResearchForm(Path.Combine(dir, "sessions"));
        T Field<T>(string name) => (T)typeof(ResearchForm).GetField(name, Any).GetValue(library);
        Field<TextBox>("notes").Text = "seen\r\nok";
        typeof(ResearchForm).GetMethod("SaveMetadata", Any).Invoke(library, null);
        var row = Assert.Single(Field<DataGridView>("grid").Rows.Cast<DataGridViewRow>());
        var entry = (ResearchEntry)row.Tag;
        Assert.Equal("seen\r\nok", entry.Annotation.Notes);
        // The stand-in engine's identity (stubs/rp1210/uds.c) and the chosen profile.
        Assert.Equal(UiText.Bz() + UiText.Space() + "MCM21T-HW01", row.Cells[2].Value);
        Assert.Equal(((ProfileChoice)Get<ComboBox>("profile").SelectedItem).Name, row.Cells[3].Value);
        Assert.Contains(UiText.LibrarySerialPrefix() + "MCM-0042117" + UiText.LibraryVinPrefix() + "1XKYD49X8NJ401736", Field<Control>("detail").Text);
        Assert.True(DateTime.TryParse(entry.Annotation.UpdatedUtc, out _) && char.IsDigit(row.Cells[5].Value.ToString()[0]));   // note's time, row's size
        chosen = Path.Combine(dir, "s" + UiText.BP());   // ExportTrace's save dialog is answered with it
        typeof(ResearchForm).GetMethod("ExportTrace", Any).Invoke(library, null);
        Until(() => File.Exists(chosen) && !Field<bool>("busy"));
        using var zip = Ionic.Zip.ZipFile.Read(chosen);
        Assert.True(zip.ContainsEntry(UiText.Cm()) && zip.ContainsEntry(UiText.CK()));
        Assert.Empty(dialogs);
    }
}
