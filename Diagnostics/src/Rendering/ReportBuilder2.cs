/*
 * Builds localized text for the report views and the support contact: a license line, a summary of
 * a ReportResult with an optional peak-power line, an error-code label, a note with upload state,
 * and a long support message. Every string comes from UiText, and many pass through
 * Localization.Translate, which always gets two variants of a text. The methods share no state;
 * each one reads its arguments or static settings such as SessionConfig.Server and
 * Localization.Bilingual. ReadTextFile is the only method that touches the file system, and it
 * turns every failure into UiText.Empty2().
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using App.Session;
using FlashTool;
using UiText = Resources.UiText;

namespace Rendering;

internal static class ReportBuilder2
{
    public static string GetLicenseText(ReportResult result)
    {
        // Only result.ChayThu decides which of the two translated texts is returned.
        return result.ChayThu ? Localization.Translate(UiText.avl(), UiText.avM()) : Localization.Translate(UiText.avL(), UiText.aqf());
    }

    public static string TieuDeTrong => Localization.Translate(UiText.avm(), UiText.avN());

    public static string TomTatTrong => Localization.Translate(UiText.avn(), UiText.avO());

    /// <summary>
    /// The optional identity fields come first and are skipped when null. The measured values, the
    /// d and e pair and the power line then follow in a fixed order.
    /// </summary>
    public static string BuildReport(
        ReportResult result, int d, int e, PowerCurve curve)
    {
        StringBuilder b = new StringBuilder();
        if (result.Vin != null) { b.Append(UiText.avo()).Append(result.Vin).Append(UiText.aad()); }
        if (result.SoMay != null) { b.Append(Localization.Translate(UiText.avP(), UiText.avp())).Append(result.SoMay).Append(UiText.aad()); }
        if (result.DauXuong != null) { b.Append(Localization.Translate(UiText.avQ(), UiText.avq())).Append(result.DauXuong); }
        // A line break always separates the identity fields from the measurements, even when all
        // three fields were null.
        b.AppendLine().Append(UiText.JG()).Append(DiagnosticTextReader.GetStatusMessage(result.CalibrationDescription));
        // GiayGhi is cast to long, which drops any fraction, so 12.9 becomes 12. SoKhung is
        // formatted with the invariant culture, so its text doesn't change with the machine's
        // locale.
        b.Append(Localization.Translate(UiText.avR(), UiText.avr())).Append(((long)result.GiayGhi).ToString()).Append(Localization.Translate(UiText.avS(), UiText.avs())).Append(result.SoKhung.ToString(UiText.HG(), CultureInfo.InvariantCulture));
        b.Append(Localization.Translate(UiText.avT(), UiText.avt())).Append(result.SoLoi).Append(Localization.Translate(UiText.avU(), UiText.avu()));
        b.Append(Localization.Translate(UiText.avV(), UiText.avv())).Append(d).Append(UiText.bG()).Append(e);
        // The power line appears only when a curve is given and FindPeak returns a bucket;
        // otherwise the report has no power line.
        if (curve != null)
        {
          RpmBucket peak = curve.FindPeak();
          if (peak != null)
            {
            // Power is computed at the peak bucket's own rpm from that bucket's MaxPc value.
            double powerKw = curve.ComputePowerKw(peak.MaxPc, (double)peak.Rpm);
            // 1.341 is the factor from kW to mechanical horsepower, so 100 kW is shown next to
            // 134.1.
            b.Append(Localization.Translate(UiText.avW(), UiText.avw())).Append(powerKw.ToString(UiText.HO()))
             .Append(UiText.aRR()).Append((powerKw * 1.341).ToString(UiText.nP()))
             .Append(UiText.aRr()).Append(peak.Rpm).Append(Localization.Translate(UiText.Ok(), UiText.uF()));
           }
        }
        // NghienCuu adds one more translated sentence at the very end.
        if (result.NghienCuu)
        {
          b.Append(Localization.Translate(UiText.avX(), UiText.avx()));
        }
        return b.ToString();
    }
    public static string FormatErrorCode(int errorCode)
    {
        // The code goes between fixed UiText pieces; a negative code prints with its minus sign.
        return Localization.Translate(UiText.avY(), UiText.avy()) + UiText.Ov() + errorCode.ToString() + UiText.w();
    }

    /// <summary>
    /// Reads a file with a fixed name from folder as UTF-8; a null folder is replaced by
    /// UiText.Empty2() before the paths are combined.
    /// </summary>
    public static string ReadTextFile(string folder)
    {
        string filePath = Path.Combine(folder ?? UiText.Empty2(), UiText.aqM());
        try
        {
            // A missing file and any exception during the read return the same UiText.Empty2()
            // value, so callers can't tell the two apart.
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            return UiText.Empty2();
        }
        catch
        {
            return UiText.Empty2();
        }
    }

    /// <summary>
    /// Starts from result.GhiChuGui, or UiText.Empty2() when result is null. It appends
    /// uploadStatus only when that is non-empty, and the pending count only when it is above zero;
    /// for example, pendingCount 3 adds a segment with 3 followed by the translated suffix.
    /// </summary>
    public static string BuildNote(ReportResult result, string uploadStatus, int pendingCount)
    {
        string text = (result != null) ? result.GhiChuGui : UiText.Empty2();
        if (!string.IsNullOrEmpty(uploadStatus))
        {
            text = text + UiText.al() + uploadStatus;
        }
        if (pendingCount > 0)
        {
            text = text + UiText.avZ() + pendingCount.ToString() + Localization.Translate(UiText.avz(), UiText.aWA());
        }
        return text;
    }

    /// <summary>
    /// Both branches build the same sequence of blocks: a header with Labels.ProductName, fixed
    /// UiText lines, the server address, the caller's e and f, LevelCatalog.SoCap, and a last line
    /// with c and d.
    /// </summary>
    public static string BuildSupportMessage(string c, int d, string e, string f)
    {
        // f is null-coalesced, so the length check and f[0] below never hit a null reference.
        f = f ?? UiText.Empty2();
        StringBuilder b = new StringBuilder();
        // Only this branch's header goes through Translate. The Bilingual branch writes that
        // header's second variant directly and uses its own UiText lines for the rest.
        if (!Localization.Bilingual)
        {
            b.AppendLine(Localization.Translate(UiText.aWa() + Labels.ProductName + UiText.aWB(),
                                                UiText.aWb() + Labels.ProductName + UiText.aWC()));
            b.AppendLine(Labels.ProductName + UiText.aWc());
            b.AppendLine(UiText.aWD());
            b.AppendLine(UiText.aWd());
            b.AppendLine(UiText.aWE());
            b.AppendLine(UiText.aWe());
            b.AppendLine();
            b.AppendLine(UiText.aWF());
            b.AppendLine(UiText.aWf());
            b.AppendLine();
            b.AppendLine(UiText.aWG());
            b.AppendLine(UiText.aWg());
            b.AppendLine(UiText.aWH());
            b.AppendLine(UiText.aWh());
            b.AppendLine(UiText.aWI());
            b.AppendLine(UiText.aWi());
            b.AppendLine(UiText.aWJ());
            b.AppendLine();
            b.AppendLine(UiText.aWj());
            b.AppendLine(UiText.aWK());
            b.AppendLine(UiText.aWk());
            b.AppendLine(UiText.aWL());
            b.AppendLine(UiText.aWl());
            b.AppendLine(UiText.aWM());
            b.AppendLine(UiText.aWm());
            b.AppendLine();
            b.AppendLine(UiText.aWN());
            b.AppendLine(UiText.aWn());
            b.AppendLine();
            b.AppendLine(UiText.aWO());
            b.AppendLine(UiText.aWo());
            b.AppendLine(UiText.aWP());
            b.AppendLine(UiText.aWp());
            b.AppendLine(UiText.aWQ());
            b.AppendLine();
            b.AppendLine(UiText.aWq());
            b.AppendLine(UiText.aWR());
            b.AppendLine(UiText.aWr());
            b.AppendLine(UiText.aWS());
            b.AppendLine(UiText.aWs());
            b.AppendLine(UiText.aWT());
            b.AppendLine();
            b.AppendLine(UiText.aWt());
            // An unset SessionConfig.Server, with length 0, is replaced by UiText.BE() on the
            // address line.
            b.AppendLine((SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE()) + UiText.aWU());
            b.AppendLine();
            b.AppendLine(UiText.aWu());
            b.AppendLine(e);
            // f's first character is upper-cased with invariant rules and the rest is kept, so
            // "pending" becomes "Pending"; an f of length 0 adds no line.
            if (f.Length > 0)
            {
                char upper = char.ToUpperInvariant(f[0]);
                b.AppendLine(upper + f.Substring(1));
            }
            // SoCap is formatted with UiText.HG() in the invariant culture, the same way
            // BuildReport formats SoKhung.
            b.AppendLine(UiText.aWV() + LevelCatalog.SoCap.ToString(UiText.HG(), CultureInfo.InvariantCulture) + UiText.aWv());
            b.AppendLine(UiText.aWW() + c + UiText.Ov() + d.ToString() + UiText.aWw());
        }
        else
        {
            b.AppendLine(UiText.aWb() + Labels.ProductName + UiText.aWC());
            b.AppendLine(Labels.ProductName + UiText.aWX());
            b.AppendLine(UiText.aWx());
            b.AppendLine(UiText.aWY());
            b.AppendLine(UiText.aWy());
            b.AppendLine(UiText.aWZ());
            b.AppendLine();
            b.AppendLine(UiText.aWz());
            b.AppendLine(UiText.awA());
            b.AppendLine(UiText.awa());
            b.AppendLine();
            b.AppendLine(UiText.awB());
            b.AppendLine(UiText.awb());
            b.AppendLine(UiText.awC());
            b.AppendLine(UiText.awc());
            b.AppendLine(UiText.awD());
            b.AppendLine(UiText.awd());
            b.AppendLine(UiText.awE());
            b.AppendLine();
            b.AppendLine(UiText.awe());
            b.AppendLine(UiText.awF());
            b.AppendLine(UiText.awf());
            b.AppendLine(UiText.awG());
            b.AppendLine(UiText.awg());
            b.AppendLine(UiText.awH());
            b.AppendLine(UiText.awh());
            b.AppendLine();
            b.AppendLine(UiText.awI());
            b.AppendLine(UiText.awi());
            b.AppendLine(UiText.awJ());
            b.AppendLine();
            b.AppendLine(UiText.awj());
            b.AppendLine(UiText.awK());
            b.AppendLine(UiText.awk());
            b.AppendLine(UiText.awL());
            b.AppendLine(UiText.awl());
            b.AppendLine();
            b.AppendLine(UiText.awM());
            b.AppendLine(UiText.awm());
            b.AppendLine(UiText.awN());
            b.AppendLine(UiText.awn());
            b.AppendLine(UiText.awO());
            b.AppendLine(UiText.awo());
            b.AppendLine();
            b.AppendLine(UiText.aWt());
            // Uses the same server fallback as the other branch, with a different trailing text.
            b.AppendLine((SessionConfig.Server.Length > 0 ? SessionConfig.Server : UiText.BE()) + UiText.awP());
            b.AppendLine();
            b.AppendLine(UiText.awp());
            b.AppendLine(e);
            if (f.Length > 0)
            {
                char upper = char.ToUpperInvariant(f[0]);
                b.AppendLine(upper + f.Substring(1));
            }
            b.AppendLine(UiText.awQ() + LevelCatalog.SoCap.ToString(UiText.HG(), CultureInfo.InvariantCulture) + UiText.awq());
            b.AppendLine(UiText.awR() + c + UiText.Ov() + d.ToString() + UiText.awr());
        }
        return b.ToString();
    }
}
