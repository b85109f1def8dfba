/*
 * Turns the static session, license, adapter, folder, server and version state into display
 * models: CheckResult rows, a DialogModel for the start area and a ChoiceDialog for running a
 * sequence. Each builder creates a new object and fills Nhan, Value, ChiTiet and Level from checks
 * taken in a fixed order; several builders return early at the first blocking condition. The
 * helpers JoinNonEmpty, ExtractName, GetLastUpdated and ToNonBreaking shape the texts the builders
 * share, and GetAdapterStatus starts from the row that GetDeviceStatus returns. Driver and file
 * reads that throw are caught and treated as no data, so a builder still returns a row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Rendering;
using FlashTool;
using UiText = Resources.UiText;

namespace App.Session;

internal static partial class StatusBuilder
{
    /// <summary>
    /// Trims each part and drops null or whitespace-only parts before joining with UiText.nb(). For
    /// example, (" a ", null, "  ", "b") joins only "a" and "b", and all-blank input gives a
    /// zero-length string.
    /// </summary>
    public static string JoinNonEmpty(params string[] phan)
    {
        List<string> d = new List<string>();
        foreach (string g in phan)
        {
            if (!string.IsNullOrEmpty(g) && g.Trim().Length > 0)
            {
                d.Add(g.Trim());
            }
        }
        return string.Join(UiText.nb(), d.ToArray());
    }

    /// <summary>
    /// Trims the input and drops everything up to three characters past the start of the first
    /// UiText.awS() match. It then keeps only the part before the first '/'.
    /// </summary>
    public static string ExtractName(string d)
    {
        string text = (d ?? UiText.Empty2()).Trim();
        int num = text.IndexOf(UiText.awS(), StringComparison.Ordinal);
        if (num >= 0)
        {
            text = text.Substring(num + 3);
        }
        // When no marker matched, a '/' at index 0 or no '/' at all returns the whole text, so
        // "/x" stays "/x" while "host/x" becomes "host".
        int num2 = text.IndexOf('/');
        if (num2 <= 0)
        {
            return text;
        }
        return text.Substring(0, num2);
    }

    public static string GetLastUpdated()
    {
        // DateTime.MinValue is treated as unset, and then UiText.Empty2() is returned; any other
        // value is converted to local time before formatting.
        if (CanBridge.HetLuc != DateTime.MinValue)
        {
            return CanBridge.HetLuc.ToLocalTime().ToString(UiText.aws());
        }
        return UiText.Empty2();
    }

    /// <summary>
    /// Swaps each ordinary space for U+00A0, so a wrapping UI won't break the text at those spaces;
    /// null becomes UiText.Empty2().
    /// </summary>
    public static string ToNonBreaking(string d)
    {
        return (d ?? UiText.Empty2()).Replace(' ', '\u00A0');
    }

    /// <summary>
    /// Trims whitespace and every trailing '/'. It substitutes UiText.BE() when nothing is left,
    /// and prepends UiText.alz() unless the value already starts, ignoring case, with UiText.alZ()
    /// or UiText.alz().
    /// </summary>
    public static string NormalizeUrl(string d)
    {
        d = (d ?? UiText.Empty2()).Trim().TrimEnd('/');
        if (d.Length == 0)
        {
            d = UiText.BE();
        }
        if (!d.StartsWith(UiText.alZ(), StringComparison.OrdinalIgnoreCase) && !d.StartsWith(UiText.alz(), StringComparison.OrdinalIgnoreCase))
        {
            d = UiText.alz() + d;
        }
        return d;
    }

    public static CheckResult GetLicenseStatus()
    {
        // A missing token and a revoked license each return at once with a single detail;
        // otherwise a value and a list of detail parts are built.
        CheckResult b = new CheckResult { Nhan = Localization.Translate(UiText.awT(), UiText.awt()) };
        if (SessionConfig.Token.Length == 0)
        {
            b.Value   = Localization.Translate(UiText.awU(), UiText.awu());
            b.ChiTiet = Localization.Translate(UiText.awV(), UiText.awv());
            b.Level   = MessageLevel.Vang;
            return b;
        }
        if (CanBridge.BiThuHoi)
        {
            b.Value   = Localization.Translate(UiText.awW(), UiText.aww());
            b.ChiTiet = Localization.Translate(UiText.awX(), UiText.awx());
            b.Level   = MessageLevel.Do;
            return b;
        }
        // LicenseReport.CapPhep is used first, and CanBridge.Xuong only when CapPhep is null or
        // empty; CanBridge.Goi is then added through JoinNonEmpty.
        string b2 = LicenseReport.CapPhep;
        if (string.IsNullOrEmpty(b2))
        {
            b2 = CanBridge.Xuong;
        }
        b.Value = JoinNonEmpty(b2, CanBridge.Goi);
        if (b.Value.Length == 0)
        {
            b.Value = Localization.Translate(UiText.awY(), UiText.awy());
        }
        List<string> list = new List<string>();
        // An expired license sets level Do and suppresses both HanText and the DungThu part below;
        // otherwise Level keeps the default it got at construction.
        if (CanBridge.HetHan)
        {
            list.Add(Localization.Translate(UiText.awZ(), UiText.awz()));
            b.Level = MessageLevel.Do;
        }
        else if (CanBridge.HanText.Length > 0)
        {
            list.Add(Localization.Translate(UiText.aXA(), UiText.aXa()) + CanBridge.HanText);
        }
        if (!CanBridge.HetHan && CanBridge.DungThu)
        {
            // FlashCon picks between two texts. FlashHan is appended when it is present; when it
            // is absent, the FlashCon text gets UiText.aI() and the other text gets nothing.
            list.Add(CanBridge.FlashCon ? Localization.Translate(UiText.aXC(), UiText.aXc()) + ((CanBridge.FlashHan.Length > 0) ? CanBridge.FlashHan : UiText.aI())
                         : Localization.Translate(UiText.aXB(), UiText.aXb()) + ((CanBridge.FlashHan.Length > 0) ? UiText.aL() + CanBridge.FlashHan : UiText.Empty2()));
        }
        if (CanBridge.QuanTri)
        {
            list.Add(Localization.Translate(UiText.aXD(), UiText.aXd()));
        }
        // PhienTam shows the last-updated time from GetLastUpdated and takes precedence over
        // HanMa, which is shown only outside PhienTam.
        if (SessionConfig.PhienTam)
        {
            list.Add(Localization.Translate(UiText.aXE(), UiText.aXe()) + GetLastUpdated() + Localization.Translate(UiText.aXF(), UiText.aXf()));
        }
        else if (CanBridge.HanMa.Length > 0)
        {
            list.Add(Localization.Translate(UiText.aXG(), UiText.aXg()) + CanBridge.HanMa);
        }
        if (CanBridge.May.Length > 0)
        {
            list.Add(Localization.Translate(UiText.aXH(), UiText.aXh()) + CanBridge.May + UiText.aXI());
        }
        // When there are no parts, a single translated fallback is used as the detail.
        b.ChiTiet = (list.Count > 0) ? string.Join(UiText.nb(), list.ToArray()) : Localization.Translate(UiText.aXi(), UiText.aXJ());
        return b;
    }

    /// <summary>
    /// Returns null unless DungThu is set and FlashCon is not, so callers must handle null;
    /// FlashHan is included only when it is non-empty.
    /// </summary>
    public static string GetFlashMessage()
    {
        if (!CanBridge.DungThu||CanBridge.FlashCon)
        {
            return null;
        }
        return Localization.Translate(UiText.aXB() + ((CanBridge.FlashHan.Length > 0) ? UiText.aXj() + CanBridge.FlashHan : UiText.Empty2()) + UiText.aXK(),
                   UiText.aXk() + ((CanBridge.FlashHan.Length > 0) ? UiText.aXL() + CanBridge.FlashHan : UiText.Empty2()) + UiText.aXl());
    }

    public static CheckResult GetDeviceStatus()
    {
        CheckResult b = new CheckResult { Nhan = UiText.aXM() };
        List<ConnectionSettings> drivers;
        // Any exception while loading the driver configurations leaves an empty list, so the row
        // reports no drivers instead of failing.
        try
        {
            drivers = DriverLibrary.LoadDriverConfigs(out string t, out string t2);
        }
        catch
        {
            drivers = new List<ConnectionSettings>();
        }
        List<string> list = new List<string>();
        // Drivers that IsFlaggedDriver reports are left out of the count and the name list, but
        // FindDriver below still searches the full drivers list.
        foreach (ConnectionSettings item in drivers)
        {
            if (!AdapterTools.IsFlaggedDriver(item))
            {
                list.Add(item.Name);
            }
        }
        // The count text uses UiText.aXn() for exactly one driver and UiText.aXN() for any other
        // count, including zero.
        string T = list.Count.ToString() + Localization.Translate(UiText.aXm(), (list.Count == 1) ? UiText.aXn() : UiText.aXN());
        // A readable last-used adapter takes priority over the driver summary. If its manufacturer
        // matches no loaded driver, the raw manufacturer is shown with level Vang.
        if (AdapterTools.TryReadLastAdapter(out string manufacturer, out int num, out string text))
        {
            ConnectionSettings driver = AdapterTools.FindDriver(drivers, manufacturer);
            if (driver == null)
            {
                b.Value = manufacturer;
                b.ChiTiet = Localization.Translate(UiText.aXO(), UiText.aXo());
                b.Level = MessageLevel.Vang;
                return b;
            }
            string n = driver.Name;
            // Vendor drivers show the formatted channel number instead of the driver name. A
            // driver with more than one device gets the description of the first device whose Id
            // equals num, and keeps the bare name when none matches or the description is empty.
            if (AdapterTools.IsVendorDriver(driver))
            {
                n = AdapterTools.FormatChannelNumber(num);
            }
            else if (driver.Devices.Count > 1)
            {
                foreach (DeviceInfo device in driver.Devices)
                {
                    if (device.Id == num && !string.IsNullOrEmpty(device.Description))
                    {
                        n = n + UiText.nb() + device.Description;
                        break;
                    }
                }
            }
            b.Value   = n;
            b.ChiTiet = JoinNonEmpty(new[] {
                Localization.Translate(UiText.aXP(), UiText.aXp()),
                T });
            return b;
        }
        // With no remembered adapter, zero usable drivers gives a Vang row; otherwise the names
        // are listed after the count, separated by UiText.Ol().
        if (list.Count == 0)
        {
            b.Value   = Localization.Translate(UiText.aXQ(), UiText.aXq());
            b.ChiTiet = Localization.Translate(UiText.aXR(), UiText.aXr());
            b.Level   = MessageLevel.Vang;
            return b;
        }
        b.Value   = Localization.Translate(UiText.aXS(), UiText.aXs());
        b.ChiTiet = T + UiText.bY() + string.Join(UiText.Ol(), list.ToArray());
        return b;
    }

    /// <summary>
    /// Reuses the row from GetDeviceStatus and marks it ChonAdapter; when no selection is passed,
    /// DriverSelector.BuildDeviceState() supplies one.
    /// </summary>
    public static CheckResult GetAdapterStatus(AdapterSelection d = null, bool e = false)
    {
        CheckResult b = GetDeviceStatus();
        b.ChonAdapter = true;
        AdapterSelection bG = (d ?? DriverSelector.BuildDeviceState());
        // A Chon outside 0..Items.Count-1, including the default -1, means no manual choice. The
        // device details are kept, prefixed by the auto text and a hint, and the hint uses the
        // link variant if any item has Link set.
        if (bG.Chon < 0 || bG.Chon >= bG.Items.Count)
        {
            b.ChiTiet = JoinNonEmpty(UiLabels.AdapterTuDong,
                                     bG.Items.Exists((AdapterTools.DeviceRow x) => x.Link) ? UiLabels.AdapterBamChonLink : UiLabels.AdapterBamChon,
                                     b.ChiTiet);
            return b;
        }
        b.Value = bG.Items[bG.Chon].Nhan;
        // With a valid choice, ThieuDriver takes precedence over e for the detail text and alone
        // decides the level: Vang when it is set, Thuong otherwise.
        b.ChiTiet = bG.ThieuDriver ? UiLabels.AdapterTayThieu : (e ? UiLabels.AdapterTayLanSau : UiLabels.AdapterTayDong);
        b.Level = ((!bG.ThieuDriver) ? MessageLevel.Thuong : MessageLevel.Vang);
        return b;
    }

    /// <summary>
    /// Picks the newest matching subfolder of d, or of the app's base directory when d is null or
    /// empty. It summarizes that folder from its info file, the first line of its log, and where
    /// its archive sits.
    /// </summary>
    public static CheckResult GetFolderStatus(string d)
    {
        CheckResult b = new CheckResult { Nhan = Localization.Translate(UiText.aXT(), UiText.aXt()) };
        string root = d;
        if (string.IsNullOrEmpty(root))
        {
            root = AppDomain.CurrentDomain.BaseDirectory;
        }
        string[] folders;
        try
        {
            // Enumeration errors, such as a missing root, leave no folders, which leads to the
            // fallback value below.
            folders = Directory.GetDirectories(root, UiText.aXU());
        }
        catch
        {
            folders = new string[0];
        }
        string newest = null;
        string newestMarked = null;
        foreach (string folderPath in folders)
        {
            string name = Path.GetFileName(folderPath);
            // Names shorter than 22 characters are skipped because the date is later read with
            // Substring(7, 15), which needs at least 7 + 15 = 22 characters.
            if (name.Length < 22)
            {
                continue;
            }
            // Names ending in UiText.oc() are tracked apart from the others; within each group,
            // the name that sorts last in ordinal comparison wins.
            if (name.EndsWith(UiText.oc(), StringComparison.OrdinalIgnoreCase))
            {
                if (newestMarked == null || string.CompareOrdinal(name, Path.GetFileName(newestMarked)) > 0)
                {
                    newestMarked = folderPath;
                }
            }
            else if (newest == null || string.CompareOrdinal(name, Path.GetFileName(newest)) > 0)
            {
                newest = folderPath;
            }
        }
        // An unmarked folder is preferred, and a marked one is used only when no unmarked folder
        // qualifies; isMarked records which case applied.
        string folder = newest ?? newestMarked;
        // With no folder, only Value is set, and Level stays at its default.
        if (folder == null)
        {
            b.Value = Localization.Translate(UiText.aXu(), UiText.aXV());
            return b;
        }
        string folderName = Path.GetFileName(folder);
        bool isMarked = folder == newestMarked;
        string vin = null;
        string categoryText = null;
        string partText = null;
        try
        {
            string infoPath = Path.Combine(folder, UiText.yp());
            if (File.Exists(infoPath))
            {
                // Only the first line with each prefix is used, and the Substring calls skip a
                // fixed 4, 12 or 14 characters of the trimmed line. Any exception is swallowed;
                // values assigned before it are kept.
                foreach (string raw in File.ReadAllLines(infoPath))
                {
                    string line = raw.Trim();
                    if (vin == null && line.StartsWith(UiText.aXv(), StringComparison.Ordinal))
                    {
                        vin = line.Substring(4).Trim();
                    }
                    else if (partText == null && line.StartsWith(UiText.aXW(), StringComparison.Ordinal))
                    {
                        partText = line.Substring(12).Trim();
                    }
                    else if (categoryText == null && line.StartsWith(UiText.aXw(), StringComparison.Ordinal))
                    {
                        categoryText = line.Substring(14).Trim();
                    }
                }
            }
        }
        catch
        {
        }
        string partName = null;
        if (partText != null)
        {
            // The part name is the second '*'-separated piece, with matches of the UiText.ur()
            // pattern replaced by UiText.aL() and outer spaces and dots trimmed. Fewer than two
            // pieces, or an empty result, leaves it null.
            string[] pieces = partText.Split('*');
            if (pieces.Length >= 2)
            {
                partName = Regex.Replace(pieces[1], UiText.ur(), UiText.aL()).Trim(' ', '.');
                if (partName.Length == 0)
                {
                    partName = null;
                }
            }
        }
        string vinText = VehicleReport.GetVinDescription(vin);
        int year = VehicleReport.GetModelYear(vin);
        string category = VehicleReport.GetVehicleCategory(categoryText);
        // The VIN description is joined with its model year, but only when year > 0; the category
        // is joined with the part name, so a part name shows only next to a category.
        string title = JoinNonEmpty(
            (vinText != null) ? vinText + ((year > 0) ? UiText.aL() + year.ToString() : UiText.Empty2()) : null,
            (category != null) ? category + ((partName != null) ? UiText.aL() + partName : UiText.Empty2()) : null);
        // When both halves are missing, the raw VIN is shown, or a translated fallback when there
        // is no VIN.
        if (title.Length == 0)
        {
            title = vin ?? Localization.Translate(UiText.aXX(), UiText.aXx());
        }
        b.Value = title;
        List<string> list = new List<string>();
        // Characters 7 through 21 of the folder name are parsed exactly with UiText.CJ(). Dates in
        // the current year and dates in other years get different formats, each with a Bilingual
        // variant; a failed parse leaves the date out.
        if (DateTime.TryParseExact(folderName.Substring(7, 15), UiText.CJ(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime taken))
        {
            string format = (taken.Year == DateTime.Now.Year)
                ? (Localization.Bilingual ? UiText.aXz() : UiText.aXZ())
                : (Localization.Bilingual ? UiText.aXy() : UiText.aXY());
            list.Add(taken.ToString(format, CultureInfo.InvariantCulture));
        }
        try
        {
            string logPath = Path.Combine(folder, UiText.yx());
            if (File.Exists(logPath))
            {
                // Passing true lets the reader detect the encoding from a byte order mark. Only
                // the first line is matched, and group 1 is parsed as the count: 0 gets its own
                // text, and 1 or more picks the singular or plural form. Any parse or I/O error is
                // swallowed.
                using (StreamReader reader = new StreamReader(logPath, true))
                {
                    System.Text.RegularExpressions.Match match = Regex.Match(reader.ReadLine() ?? UiText.Empty2(), UiText.axA());
                    if (match.Success)
                    {
                        int count = int.Parse(match.Groups[1].Value);
                        list.Add((count == 0)
                            ? Localization.Translate(UiText.axb(), UiText.axC())
                            : count.ToString() + Localization.Translate(UiText.aVq(), (count == 1) ? UiText.axB() : UiText.axa()));
                    }
                }
            }
        }
        catch
        {
        }
        // The archive name is looked for first in ThuMucXong, then in PendingDirectory, then in
        // that directory's UiText.BO() subfolder; only the last case sets level Vang. The
        // marked-folder text is used only when no archive was found.
        string archiveName = folderName + UiText.BP();
        if (File.Exists(Path.Combine(MelviRo.Lic.MiroviaGui.ThuMucXong, archiveName)))
        {
            list.Add(Localization.Translate(UiText.axc(), UiText.axD()));
        }
        else if (File.Exists(Path.Combine(MelviRo.Lic.MiroviaGui.PendingDirectory, archiveName)))
        {
            list.Add(Localization.Translate(UiText.axd(), UiText.axE()));
        }
        else if (File.Exists(Path.Combine(Path.Combine(MelviRo.Lic.MiroviaGui.PendingDirectory, UiText.BO()), archiveName)))
        {
            list.Add(Localization.Translate(UiText.axe(), UiText.axF()));
            b.Level = MessageLevel.Vang;
        }
        else if (isMarked)
        {
            list.Add(Localization.Translate(UiText.axf(), UiText.axG()));
        }
        b.ChiTiet = string.Join(UiText.nb(), list.ToArray());
        string reportPath = Path.Combine(folder, UiText.aKd());
        // OpenPath points at the report file when it exists, and at the folder otherwise.
        b.OpenPath = File.Exists(reportPath) ? reportPath : folder;
        return b;
    }

    /// <summary>
    /// With no server configured, it returns a Vang row without IsServerCheck; otherwise the part
    /// of the address from ExtractName is shown.
    /// </summary>
    public static CheckResult GetServerStatus()
    {
        CheckResult b = new CheckResult { Nhan = Localization.Translate(UiText.axg(), UiText.axH()) };
        if (SessionConfig.Server.Length == 0)
        {
            b.Value   = Localization.Translate(UiText.axh(), UiText.axI());
            b.ChiTiet = Localization.Translate(UiText.axi(), UiText.axJ());
            b.Level   = MessageLevel.Vang;
            return b;
        }
        b.Value = ExtractName(SessionConfig.Server);
        int pending = MelviRo.Lic.MiroviaGui.SoDangCho;
        // An upload in progress (DangGui) is reported ahead of the pending count. A non-zero
        // count, for example 2 with the plural text, sets level Vang.
        if (MelviRo.Lic.MiroviaGui.DangGui)
        {
            b.ChiTiet = Localization.Translate(UiText.axj(), UiText.axK());
        }
        else if (pending == 0)
        {
            b.ChiTiet = Localization.Translate(UiText.axk(), UiText.axL());
        }
        else
        {
            b.ChiTiet = pending.ToString() + Localization.Translate(UiText.axl(), (pending == 1) ? UiText.axm() : UiText.axM());
            b.Level = MessageLevel.Vang;
        }
        // IsServerCheck is set only on the configured-server path.
        b.IsServerCheck = true;
        return b;
    }

    /// <summary>
    /// Value combines ProductName and VersionText. The build time and the engine assembly's version
    /// are added when available, then d may add a status line built around e.
    /// </summary>
    public static CheckResult GetUpdateStatus(StatusKind d, string e)
    {
        CheckResult b = new CheckResult { Nhan = Localization.Translate(UiText.axN(), UiText.axn()) };
        b.Value = Labels.ProductName + UiText.aL() + PhienBanApp.VersionText;
        List<string> list = new List<string>();
        DateTime built = PhienBanApp.LucDung;
        // DateTime.MinValue from PhienBanApp.LucDung means no build time, so that line is left
        // out.
        if (built != DateTime.MinValue)
        {
            list.Add(Localization.Translate(UiText.axO(), UiText.axo()) + built.ToString(Localization.Bilingual ? UiText.W() : UiText.aXY(), CultureInfo.InvariantCulture));
        }
        try
        {
            string enginePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UiText.axP());
            if (File.Exists(enginePath))
            {
                // AssemblyName.GetAssemblyName reads the version from the file's metadata without
                // loading it for use; any error leaves the line out.
                list.Add(UiText.axp() + PhienBanApp.FormatVersion(AssemblyName.GetAssemblyName(enginePath).Version));
            }
        }
        catch
        {
        }
        // DangTai appends its line at the end. SanSang and ChiBao insert at index 0 so their line
        // leads the details, and SanSang also sets BamCapNhat with level Diem; other kinds add
        // nothing.
        switch (d)
        {
            case StatusKind.DangTai:
                list.Add(Localization.Translate(UiText.axQ(), UiText.axq()) + e + UiText.El());
                break;
            case StatusKind.SanSang:
                list.Insert(0, Localization.Translate(UiText.axR(), UiText.axr()) + e + Localization.Translate(UiText.axS(), UiText.axs()));
                b.Level = MessageLevel.Diem;
                b.BamCapNhat = true;
                break;
            case StatusKind.ChiBao:
                list.Insert(0, Localization.Translate(UiText.axT(), UiText.axt()) + e + Localization.Translate(UiText.axU(), UiText.axu()));
                b.Level = MessageLevel.Vang;
                break;
        }
        b.ChiTiet = string.Join(UiText.nb(), list.ToArray());
        return b;
    }

    /// <summary>
    /// The branches are checked in order, so an earlier state hides every later one: no token,
    /// revoked, not DuocChay with PhienTam, not DuocChay, PhienTam, then the normal case.
    /// </summary>
    public static DialogModel GetButtonState()
    {
        DialogModel b = new DialogModel();
        if (SessionConfig.Token.Length == 0)
        {
            b.Nhan = Localization.Translate(UiText.axV(), UiText.axv());
            b.MucNhan = MessageLevel.Vang;
            // NenNhan is set only in the first two branches, to 0.16 and 0.18; in the others it
            // stays 0.
            b.NenNhan = 0.16;
            b.MucDong = MessageLevel.Thuong;
            b.Dong = Localization.Translate(UiText.axW(), UiText.axw());
            b.HienKhoi = true;
        }
        else if (CanBridge.BiThuHoi)
        {
            b.Nhan = Localization.Translate(UiText.axX(), UiText.axx());
            b.MucNhan = MessageLevel.Do;
            b.NenNhan = 0.18;
            b.MucDong = MessageLevel.Thuong;
            b.Dong = Localization.Translate(UiText.axY(), UiText.axy());
            b.HienKhoi = true;
        }
        else if (!CanBridge.DuocChay && SessionConfig.PhienTam)
        {
            b.Nhan = Localization.Translate(UiText.axZ(), UiText.axz());
            b.MucNhan = MessageLevel.Vang;
            b.MucDong = MessageLevel.Thuong;
            b.Dong = Localization.Translate(UiText.aYA(), UiText.aYa());
            b.HienKhoi = true;
        }
        else if (!CanBridge.DuocChay)
        {
            b.Nhan = UiText.aYB();
            b.MucNhan = MessageLevel.Vang;
            b.MucDong = MessageLevel.Thuong;
            b.Dong = UiText.aYb();
            b.HienKhoi = true;
        }
        else if (SessionConfig.PhienTam)
        {
            // In this branch and the last one, HienKhoi is false and Nhan is never assigned, so it
            // stays null.
            b.MucDong = MessageLevel.Diem;
            b.Dong = Localization.Translate(UiText.aYC(), UiText.aYc()) + GetLastUpdated() + ToNonBreaking(UiText.aYD()) + Localization.Translate(UiText.aYd(), UiText.aYE());
            b.HienKhoi = false;
        }
        else
        {
            b.MucDong = MessageLevel.Diem;
            // The extra clause after the non-breaking joiner appears only when CanBridge.HetHan is
            // set.
            b.Dong = Localization.Translate(UiText.aYe(), UiText.aYF())
                   + (CanBridge.HetHan ? ToNonBreaking(UiText.aYD()) + Localization.Translate(UiText.aYf(), UiText.aYG()) : UiText.Empty2());
            b.HienKhoi = false;
        }
        // CancelText depends only on PhienTam, whichever branch ran.
        b.CancelText = SessionConfig.PhienTam ? Localization.Translate(UiText.aYh(), UiText.aYI()) : Localization.Translate(UiText.aYg(), UiText.aYH());
        // CapLai can be true only in the last two branches, where HienKhoi is false, and then only
        // when QuanTri is set.
        b.CapLai = !b.HienKhoi && CanBridge.QuanTri;
        return b;
    }

    /// <summary>
    /// e swaps the layout. With e true, the step title is the first subtitle and Chon is 0; with e
    /// false, it is the second subtitle and Chon is 1.
    /// </summary>
    public static ChoiceDialog BuildChoice(Sequence d, bool e)
    {
        // CanhBao stays UiText.Empty2() when CanhBaoNap is empty; otherwise its entries follow a
        // translated lead-in, joined by UiText.aYj().
        ChoiceDialog b = new ChoiceDialog
        {
            CanhBao = (d.CanhBaoNap.Count == 0)
                ? UiText.Empty2()
                : Localization.Translate(UiText.aYi(), UiText.aYJ()) + string.Join(UiText.aYj(), d.CanhBaoNap.ToArray())
        };
        string suffix = e ? Localization.Translate(UiText.aLY(), UiText.aLy()) : Localization.Translate(UiText.aLX(), UiText.aLx());
        // The suffix chosen by e is cut from the sequence name only when the name ends with it in
        // ordinal comparison, and then the step count is appended. For 5 steps, the title ends
        // with 5 and the translated unit.
        string title = (d.Name.EndsWith(suffix, StringComparison.Ordinal) ? d.Name.Substring(0, d.Name.Length - suffix.Length) : d.Name)
                     + UiText.Ei() + d.Buoc.Count.ToString() + Localization.Translate(UiText.aYK(), UiText.aYk());
        b.Tieu0 = Localization.Translate(UiText.aYL(), UiText.aYl());
        b.Tieu1 = Localization.Translate(UiText.aYM(), UiText.aYm());
        b.SubtitleFirst = e ? title : Localization.Translate(UiText.aYN(), UiText.aYn());
        b.SubtitleSecond = e ? Localization.Translate(UiText.aYO(), UiText.aYo()) : title;
        b.Chon = e ? 0 : 1;
        return b;
    }
}
