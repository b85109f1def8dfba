using MelviRo.Standalone.Preflight;

namespace MelviRo.Standalone;

/// <summary>
/// Inspection of a PACCAR MX image (layout: EngineImage; fields MODEL, CAL, BASE and LEN in hex):
/// the ECU model it is for, its device address range and its checksum.
/// </summary>
public sealed class MxInspection
{
    public string Model { get; private set; }
    public string Calibration { get; private set; }
    /// <summary>Device start address of the image; -1 when the file names none.</summary>
    public long Base { get; private set; } = -1;
    public long Length { get; private set; }
    /// <summary>UiText.DK when verified, UiText.Dl when the checksum is wrong, else "unrecognized"/"unverified".</summary>
    public string Status { get; private set; }
    public string Reason { get; private set; }
    public bool CanCorrect { get; private set; }

    public static MxInspection Read(string path) => Analyze(File.ReadAllBytes(path));

    public static MxInspection Analyze(byte[] image)
    {
        var f = EngineImage.Fields(image);
        var result = new MxInspection { Model = EngineImage.Get(f, "MODEL"), Calibration = EngineImage.Get(f, "CAL") };
        if (long.TryParse(EngineImage.Get(f, "BASE"), System.Globalization.NumberStyles.HexNumber, null, out var b) &&
            long.TryParse(EngineImage.Get(f, "LEN"), System.Globalization.NumberStyles.HexNumber, null, out var n) && n > 0)
        { result.Base = b; result.Length = n; }
        var sum = EngineImage.Check(image);
        if (result.Model == null) { result.Status = "unrecognized"; result.Reason = "file is not a recognised MX image"; }
        else if (sum == EngineImage.Sum.Verified) { result.Status = Resources.UiText.DK(); result.Reason = "checksum verified"; }
        else if (sum == EngineImage.Sum.Mismatch) { result.Status = Resources.UiText.Dl(); result.Reason = "checksum does not match the content"; result.CanCorrect = true; }
        else { result.Status = "unverified"; result.Reason = "image carries no checksum"; }
        return result;
    }

    /// <summary>
    /// Null when the file fits the target: the identified ECU model (when known) and the address
    /// range entered (when given, both non-zero) must be the file's own.
    /// </summary>
    public string TargetBlocker(string model, string? variant, uint start, uint end, bool boot)
    {
        if (Base < 0) return "file names no address range";
        string ecu = (model ?? "").Trim().TrimStart('\u0001');
        if (!boot && ecu.Length > 0 && !ecu.StartsWith(Model, StringComparison.Ordinal)) return "file is for " + Model + ", the ECU is " + ecu;
        if (start != 0 && end != 0 && (start != Base || end != Base + Length))
            return "file range 0x" + Base.ToString("X") + "-0x" + (Base + Length).ToString("X") + " differs from the target 0x" + start.ToString("X") + "-0x" + end.ToString("X");
        return null;
    }

    public string CompatibilityMessage(string model)
    {
        string ecu = (model ?? "").Trim().TrimStart('\u0001');
        return ecu.Length == 0 ? "no ECU identified" : "file " + Model + " fits ECU " + ecu;
    }

    public string Report(string model, string? variant, uint start, uint end, bool boot, bool verbose)
    {
        var blocker = TargetBlocker(model, variant, start, end, boot);
        return "Model: " + (Model ?? "-") + Environment.NewLine + "Calibration: " + (Calibration ?? "-") + Environment.NewLine +
            "Range: " + (Base < 0 ? "-" : "0x" + Base.ToString("X") + "-0x" + (Base + Length).ToString("X")) + Environment.NewLine +
            "Status: " + Status + " (" + Reason + ")" + Environment.NewLine + (blocker ?? CompatibilityMessage(model));
    }

    /// <summary>Refuses a file whose checksum is not verified or that does not fit the target, unless recovering.</summary>
    public void RequireForFlash(string model, string? variant, uint start, uint end, bool recovery, bool boot)
    {
        if (recovery) return;
        if (Status != Resources.UiText.DK()) throw new InvalidDataException(Reason);
        var blocker = TargetBlocker(model, variant, start, end, boot);
        if (blocker != null) throw new InvalidDataException(blocker);
    }
}

public static class MxChecksumExport
{
    public static string Hash(byte[] data) => EngineImage.Hash(data);

    public static void SaveCopy(string input, string imagePath, string password, string destination, string payloadHash, string containerHash)
        => EngineImage.SaveCorrectedCopy(input, imagePath, password, destination, payloadHash, containerHash);
}
