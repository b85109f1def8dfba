namespace MelviRo.Standalone.Preflight;

/// <summary>The checksum trailer of a Detroit image (layout: EngineImage).</summary>
public sealed class DetroitChecksumReport
{
    public bool Verified { get; }
    public bool NeedsCorrection { get; }
    public bool CanCorrect => NeedsCorrection;
    /// <summary>UiText.DK when verified, UiText.Dl when wrong and correctable, else "unverified".</summary>
    public string Status { get; }
    public string Reason { get; }
    /// <summary>The byte span the checksum covers, e.g. "0x0-0x3DFFF8"; empty without a trailer.</summary>
    public string Scope { get; }

    internal DetroitChecksumReport(byte[] image)
    {
        var sum = EngineImage.Check(image);
        Verified = sum == EngineImage.Sum.Verified;
        NeedsCorrection = sum == EngineImage.Sum.Mismatch;
        Status = Verified ? Resources.UiText.DK() : NeedsCorrection ? Resources.UiText.Dl() : "unverified";
        Reason = Verified ? "checksum verified" : NeedsCorrection ? "checksum does not match the content; a corrected copy can be made" : "image carries no checksum";
        Scope = sum == EngineImage.Sum.Absent ? "" : "0x0-0x" + (image.Length - 8).ToString("X");
    }
}

/// <summary>What a Detroit engine file says of itself: module type, part numbers, checksum.</summary>
public sealed class DetroitFileIdentity
{
    public bool Recognized { get; private set; }
    public bool IsAcm { get; private set; }
    public string Module { get; private set; }
    /// <summary>"ACM "/"" and the module name; UiText.hW when the file is not recognised.</summary>
    public string FileType { get; private set; }
    public string HardwarePartNumber { get; private set; }
    public string SoftwarePartNumber { get; private set; }
    public string UpgradePartNumber { get; private set; }
    public string SystemVersion { get; private set; }
    public string EngineType { get; private set; }
    public DetroitChecksumReport Checksum { get; private set; }

    public static DetroitFileIdentity Read(string path) => Analyze(File.ReadAllBytes(path));

    public static DetroitFileIdentity Analyze(byte[] image)
    {
        var f = EngineImage.Fields(image);
        string? module = EngineImage.Get(f, "TYPE");
        bool known = module != null && Enum.GetNames(typeof(Vehicle_Applications.DetroitMCMModuleType)).Contains(module);
        bool acm = EngineImage.Get(f, "ACM") == "1";
        return new DetroitFileIdentity
        {
            Recognized = known, IsAcm = acm, Module = module,
            FileType = known ? (acm ? "ACM " : "") + module : Resources.UiText.hW(),
            HardwarePartNumber = EngineImage.Get(f, "HW"), SoftwarePartNumber = EngineImage.Get(f, "SW"),
            UpgradePartNumber = EngineImage.Get(f, "UPG"), SystemVersion = EngineImage.Get(f, "SYS"), EngineType = EngineImage.Get(f, "ENG"),
            Checksum = new DetroitChecksumReport(image),
        };
    }

    /// <summary>Null when the file is a recognised image of the selected kind (ACM or not).</summary>
    public string TypeBlocker(bool acm)
    {
        if (!Recognized) return "file is not a recognised Detroit image";
        if (IsAcm != acm) return "file is " + FileType + ", the selected profile is " + (acm ? "ACM" : "not ACM");
        return null;
    }

    public void RequireFileType(bool acm)
    {
        var blocker = TypeBlocker(acm);
        if (blocker != null) throw new InvalidDataException(blocker);
    }

    /// <summary>The image with its checksum rewritten; refused when there is nothing to correct.</summary>
    public static byte[] CreateCorrectedCopy(byte[] image)
    {
        if (!Analyze(image).Checksum.CanCorrect) throw new InvalidDataException("image checksum needs no correction");
        return EngineImage.Corrected(image);
    }
}
