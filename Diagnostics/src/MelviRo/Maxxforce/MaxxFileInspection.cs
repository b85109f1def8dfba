using MelviRo.Standalone.Preflight;

namespace MelviRo.Maxxforce.Renrimex;

/// <summary>
/// Inspection of a MaxxForce image (layout: EngineImage; fields MODULE and CAL): the module it is
/// for, its calibration and its checksum. A file that names no module is blocked.
/// </summary>
public sealed class MaxxFileInspection
{
    public string Module { get; private set; }
    /// <summary>The module name as profiles and recovery compare it (trimmed).</summary>
    public string StandardModule { get; private set; }
    public string Calibration { get; private set; }
    /// <summary>UiText.DK verified, UiText.Dl checksum wrong, UiText.BlockedStatus not a MaxxForce image, else "unverified".</summary>
    public string Status { get; private set; }
    public string Reason { get; private set; }
    public bool CanCorrect { get; private set; }
    /// <summary>The file identifies its module but carries no checksum to verify.</summary>
    public bool IdentificationOnly { get; private set; }

    public static byte[] ReadRaw(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > PreflightValidator.DefaultMaxInputBytes) throw new InvalidDataException("file exceeds the allowed size");
        return File.ReadAllBytes(path);
    }

    public static string Hash(byte[] data) => EngineImage.Hash(data);

    public static string HashFile(string path) => EngineImage.Hash(File.ReadAllBytes(path));

    public static MaxxFileInspection Analyze(byte[] image)
    {
        var f = EngineImage.Fields(image);
        var module = EngineImage.Get(f, "MODULE");
        var result = new MaxxFileInspection { Module = module, StandardModule = module?.Trim(), Calibration = EngineImage.Get(f, "CAL") };
        var sum = EngineImage.Check(image);
        if (module == null) { result.Status = Resources.UiText.BlockedStatus(); result.Reason = "file is not a recognised MaxxForce image"; }
        else if (sum == EngineImage.Sum.Verified) { result.Status = Resources.UiText.DK(); result.Reason = "checksum verified"; }
        else if (sum == EngineImage.Sum.Mismatch) { result.Status = Resources.UiText.Dl(); result.Reason = "checksum does not match the content"; result.CanCorrect = true; }
        else { result.Status = "unverified"; result.Reason = "image carries no checksum"; result.IdentificationOnly = true; }
        return result;
    }

    /// <summary>
    /// Null when the file may be written to the selected module. A blocked file always blocks; a
    /// wrong checksum or another module blocks unless force (recovery) is set.
    /// </summary>
    public string Blocker(string module, string liveCalibration, bool force)
    {
        if (Status == Resources.UiText.BlockedStatus()) return Reason;
        if (force) return null;
        if (Status != Resources.UiText.DK()) return Reason;
        if (!string.Equals(StandardModule, module, StringComparison.Ordinal)) return "file is for module " + Module + ", the profile is " + module;
        return null;
    }
}

public static class MaxxChecksumExport
{
    public static void SaveCopy(string input, string imagePath, string password, string destination, string payloadHash, string containerHash)
        => EngineImage.SaveCorrectedCopy(input, imagePath, password, destination, payloadHash, containerHash);
}
