namespace MelviRo.Standalone.Preflight;

/// <summary>A refused preparation step; Code is the PRE-* code the panel branches on.</summary>
public sealed class PreflightException : Exception
{
    public string Code { get; }

    public PreflightException(string code, string message, Exception? inner = null) : base(message, inner)
    {
        Code = code;
    }
}

public enum FlashMode { Full, Partial, Calibration }

/// <summary>A named byte range of the engine file: Offset up to, not including, EndExclusive.</summary>
public sealed class FileRange
{
    public string Name { get; }
    public long Offset { get; }
    public long Length { get; }
    public long EndExclusive => Offset + Length;

    public FileRange(string name, long offset, long length)
    {
        Name = name; Offset = offset; Length = length;
    }
}

/// <summary>A file the profile needs, pinned by its SHA-256 (64 hex characters).</summary>
public sealed class ResourceRequirement
{
    public string Path { get; }
    public string ExpectedSha256 { get; }

    public ResourceRequirement(string path, string expectedSha256)
    {
        Path = path; ExpectedSha256 = expectedSha256;
    }
}

/// <summary>What a profile writes: its ranges, whether a ZIP may carry the image, and the proof of the mapping.</summary>
public sealed class ProfilePlan
{
    public string ProfileId { get; }
    public FlashMode Mode { get; }
    public IReadOnlyList<FileRange> Ranges { get; }
    public string MappingEvidence { get; }
    public bool AllowZip { get; }
    public IReadOnlyList<ResourceRequirement> RequiredResources { get; }
    public string FormatDescription { get; }

    public ProfilePlan(string profileId, FlashMode mode, IEnumerable<FileRange> ranges, string mappingEvidence,
        bool allowZip, IEnumerable<ResourceRequirement>? requiredResources, string formatDescription)
    {
        ProfileId = profileId; Mode = mode; Ranges = (ranges ?? Enumerable.Empty<FileRange>()).ToArray();
        MappingEvidence = mappingEvidence; AllowZip = allowZip;
        RequiredResources = (requiredResources ?? Enumerable.Empty<ResourceRequirement>()).ToArray();
        FormatDescription = formatDescription;
    }

    /// <summary>The form KnownPlans uses: the format description comes fourth and the evidence is named.</summary>
    public ProfilePlan(string profileId, FlashMode mode, IEnumerable<FileRange> ranges, string formatDescription,
        bool allowZip, string mappingEvidence, IEnumerable<ResourceRequirement>? requiredResources = null)
        : this(profileId, mode, ranges, mappingEvidence, allowZip, requiredResources, formatDescription) { }
}

/// <summary>The single image of a ZIP package; FileHash is the SHA-256 of the archive file.</summary>
public sealed class ZipImageData
{
    public byte[] Bytes { get; }
    public string EntryName { get; }
    public string FileHash { get; }

    public ZipImageData(byte[] bytes, string entryName, string fileHash)
    {
        Bytes = bytes; EntryName = entryName; FileHash = fileHash;
    }
}

/// <summary>
/// A prepared engine file: a read-only snapshot in its own session folder, held open (FileShare.Read)
/// so it cannot change while the session lives.
/// </summary>
public sealed class PreparedSession : IDisposable
{
    readonly FileStream handle;
    public string SessionDirectory { get; }
    public string EngineFilePath { get; }
    public string Sha256 { get; }
    public int Length { get; }
    public ProfilePlan Profile { get; }
    public string Evidence { get; }
    public string LogSummary => Profile.ProfileId + " | " + Profile.Mode + " | " + Profile.FormatDescription + " | " + Length + " bytes";

    public PreparedSession(string sessionDirectory, string engineFilePath, string sha256, int length,
        ProfilePlan profile, FileStream handle, string evidence)
    {
        SessionDirectory = sessionDirectory; EngineFilePath = engineFilePath; Sha256 = sha256; Length = length;
        Profile = profile; this.handle = handle; Evidence = evidence;
    }

    /// <summary>Hashes the held snapshot again; a changed length or hash (or a closed session) is refused.</summary>
    public void ValidateSnapshot()
    {
        lock (handle)
        {
            if (!handle.CanRead)
                throw new PreflightException("PRE-SNAPSHOT-CLOSED", "prepared snapshot is closed");
            handle.Position = 0;
            if (handle.Length != Length || !string.Equals(PreflightValidator.ComputeSha256Hex(handle), Sha256, StringComparison.OrdinalIgnoreCase))
                throw new PreflightException("PRE-SNAPSHOT-CHANGED", "prepared snapshot no longer matches its hash");
        }
    }

    public void Dispose() => handle.Dispose();
}
