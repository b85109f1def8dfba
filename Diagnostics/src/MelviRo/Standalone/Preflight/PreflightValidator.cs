/*
 * Checks a flash input file and its profile plan, then stores the accepted bytes as a snapshot in
 * a new per-session directory. Prepare runs the main path: it checks the plan and resource hashes,
 * limits the input type and size, and reads raw bytes or the single ZIP entry. It then fits the
 * ranges to the payload, hashes it, writes and reopens the snapshot, and writes an evidence file.
 * ReadSingleZipImage reuses the ZIP path on its own. BoundedMemoryStream caps every in-memory
 * buffer. Failures surface as PreflightException with a PRE-* code.
 */
using Ionic.Zip;

namespace MelviRo.Standalone.Preflight;

public static class PreflightValidator
{
    /// <summary>
    /// 64 MiB. Anything above int.MaxValue is rejected because the payload lives in one byte array.
    /// </summary>
    public const long DefaultMaxInputBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The maximum bounds both the outer file and the extracted entry. Unlike Prepare, the hash
    /// returned here is of the outer ZIP file, not of the inner bytes, and imageOnly also admits a
    /// .pcm entry.
    /// </summary>
    public static ZipImageData ReadSingleZipImage(
        string inputPath, string? password, long maximum = 32L * 1024 * 1024)
    {
        if (maximum is < 1 or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum));
        }
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            throw new PreflightException("PRE-INPUT-MISSING", "input path is missing");
        }
        if (!string.Equals(Path.GetExtension(inputPath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new PreflightException("PRE-INPUT-TYPE", "input must use the .zip extension");
        }

        using var input = new FileStream(
            inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (input.Length == 0 || input.Length > maximum)
        {
            throw new PreflightException("PRE-INPUT-SIZE", "input size is outside limits");
        }

        var fileHash = ComputeSha256Hex(input);
        // Hashing reads to the end, so the stream is rewound before the ZIP reader uses it.
        input.Position = 0;
        var inner = ReadZipEvidence(input, password, maximum, out string innerName, imageOnly: true);
        return new ZipImageData(inner, innerName, fileHash);
    }

    public static PreparedSession Prepare(
        string inputPath, string? zipPassword, ProfilePlan plan, string sessionsRoot,
        long maxInputBytes = DefaultMaxInputBytes)
    {
        // The plan and resources are checked before the input, so their errors are reported even
        // when the input is missing.
        ValidatePlan(plan);
        if (maxInputBytes is < 1 or > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(maxInputBytes));
        }
        ValidateResources(plan.RequiredResources);
        if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
        {
            throw new PreflightException("PRE-INPUT-MISSING", "input path is missing");
        }

        string extension = Path.GetExtension(inputPath);
        bool isZip = string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase);
        if (!isZip && !string.Equals(extension, ".bin", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".ecm", StringComparison.OrdinalIgnoreCase))
        {
            throw new PreflightException("PRE-INPUT-TYPE", "input must be encrypted .zip, .bin or .ecm");
        }
        if (isZip && !plan.AllowZip)
        {
            throw new PreflightException("PRE-ZIP-FORBIDDEN", "selected profile requires raw bytes");
        }

        byte[] payload;
        string? innerName = null;
        using (var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (input.Length == 0)
            {
                throw new PreflightException("PRE-INPUT-EMPTY", "input file is empty");
            }
            if (input.Length > maxInputBytes)
            {
                throw new PreflightException("PRE-INPUT-SIZE", "input file exceeds the allowed size");
            }
            // For a ZIP, maxInputBytes limits both the archive length and the extracted entry.
            payload = isZip
                ? ReadZipEvidence(input, zipPassword, maxInputBytes, out innerName)
                : ReadAll(input, maxInputBytes);
        }

        // The ranges are checked against the decoded payload, not against the outer file.
        ValidateLength(payload.Length, plan);
        string sha256;
        using (var stream = new MemoryStream(payload, writable: false))
        {
            sha256 = ComputeSha256Hex(stream);
        }

        string secureRoot = Path.GetFullPath(sessionsRoot);
        Directory.CreateDirectory(secureRoot);
        // A UTC time with 100-nanosecond precision plus a dash-free GUID gives each call its own
        // directory. CreateNew below then fails rather than overwrite an existing file.
        string directory = Path.Combine(
            secureRoot,
            DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ") + "-" +
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string outputPath = Path.Combine(directory, "flash-read-only.snapshot");

        // The finally block disposes this handle unless it is set to null after the evidence
        // write, which happens only when every step succeeded and the session owns the handle. On
        // failure the handle closes, but the directory and snapshot stay on disk.
        FileStream? handle = null;
        try
        {
            // The payload is flushed to disk and closed before the read-only reopen.
            // FileShare.Read on that reopen stops anyone else from opening the snapshot for
            // writing while it is held.
            using (var temporary = new FileStream(
                outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                temporary.Write(payload, 0, payload.Length);
                temporary.Flush(flushToDisk: true);
            }

            handle = new FileStream(
                outputPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            string evidence = BuildEvidence(inputPath, innerName, plan, payload.Length, sha256);
            var session = new PreparedSession(
                directory, outputPath, sha256, payload.Length, plan, handle, evidence);
            // This runs before prepare.evidence is written, so the evidence file appears only
            // beside a snapshot that passed validation.
            session.ValidateSnapshot();

            File.WriteAllText(Path.Combine(directory, "prepare.evidence"), evidence, new System.Text.UTF8Encoding(false));
            handle = null;
            return session;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    /// <summary>
    /// Offset must not exceed long.MaxValue - length, so that offset plus length fits in a long.
    /// For example, offset long.MaxValue - 5 with length 10 is rejected.
    /// </summary>
    public static void ValidatePlan(ProfilePlan? plan)
    {
        if (plan is null || string.IsNullOrWhiteSpace(plan.ProfileId) ||
            string.IsNullOrWhiteSpace(plan.MappingEvidence) || plan.Ranges.Count == 0 ||
            !Enum.IsDefined(typeof(FlashMode), plan.Mode))
        {
            throw new PreflightException("PRE-PLAN-INVALID", "profile plan is incomplete");
        }

        foreach (var range in plan.Ranges)
        {
            if (range is null || string.IsNullOrWhiteSpace(range.Name) ||
                range.Offset < 0 || range.Length <= 0 ||
                range.Offset > long.MaxValue - range.Length)
            {
                throw new PreflightException("PRE-PLAN-RANGE",
                    "profile plan contains an invalid range");
            }
        }
    }

    /// <summary>
    /// It revalidates the plan so it can be called on its own. A range at 0x20000 of length
    /// 0x160000 ends at 0x180000, so a file of 0x17FFFF bytes fails, while a longer file passes.
    /// </summary>
    public static void ValidateLength(long fileLength, ProfilePlan plan)
    {
        ValidatePlan(plan);
        if (fileLength <= 0)
        {
            throw new PreflightException("PRE-INPUT-EMPTY", "input file is empty");
        }
        foreach (var range in plan.Ranges)
        {
            if (range.EndExclusive > fileLength)
            {
                throw new PreflightException(
                    "PRE-INPUT-LENGTH",
                    string.Format(Localization.Tr(82), range.Name, range.Offset, range.EndExclusive, fileLength));
            }
        }
    }

    /// <summary>
    /// A null sequence counts as empty. Each hash must be 64 hex characters and is compared
    /// ignoring case, because ComputeSha256Hex returns uppercase. Error messages show only the file
    /// name.
    /// </summary>
    public static void ValidateResources(IEnumerable<ResourceRequirement> requirements)
    {
        foreach (var resource in requirements ?? Enumerable.Empty<ResourceRequirement>())
        {
            if (resource is null || string.IsNullOrWhiteSpace(resource.Path) ||
                resource.ExpectedSha256 is null || resource.ExpectedSha256.Length != 64 ||
                resource.ExpectedSha256.Any(c => !Uri.IsHexDigit(c)))
            {
                throw new PreflightException("PRE-RESOURCE-INVALID",
                    "resource requirement is malformed");
            }
            if (!File.Exists(resource.Path))
            {
                throw new PreflightException("PRE-RESOURCE-MISSING",
                    "required resource is missing: " + Path.GetFileName(resource.Path));
            }
            using var stream = new FileStream(
                resource.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!string.Equals(ComputeSha256Hex(stream), resource.ExpectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new PreflightException("PRE-RESOURCE-HASH",
                    "required resource hash mismatch: " + Path.GetFileName(resource.Path));
            }
        }
    }

    /// <summary>
    /// selectedName is assigned first so the out parameter is set on every throw path. Directory
    /// entries are skipped, though their paths are still checked. The header size is checked before
    /// extraction and the real length after it, and BoundedMemoryStream throws on any write past
    /// maximum.
    /// </summary>
    private static byte[] ReadZipEvidence(
        Stream input, string? password, long maximum, out string selectedName,
        bool imageOnly = false)
    {
        selectedName = null!;
        try
        {
            ValidateZipDirectory(input);
            using var zip = ZipFile.Read(input);
            ZipEntry? selected = null;
            foreach (var entry in zip)
            {
                ValidateArchivePath(entry.FileName);
                if (entry.IsDirectory)
                {
                    continue;
                }
                if (selected is not null)
                {
                    throw new PreflightException("PRE-ZIP-CONTENT",
                        "ZIP must contain exactly one regular file");
                }
                selected = entry;
            }
            if (selected is null)
            {
                throw new PreflightException("PRE-ZIP-EMPTY", "ZIP does not contain a regular file");
            }
            // A .bin entry is always accepted; a .pcm entry only when imageOnly is true.
            string innerExtension = Path.GetExtension(selected.FileName);
            if (!string.Equals(innerExtension, ".bin", StringComparison.OrdinalIgnoreCase) &&
                (!imageOnly || !string.Equals(innerExtension, ".pcm", StringComparison.OrdinalIgnoreCase)))
            {
                throw new PreflightException("PRE-ZIP-CONTENT",
                    imageOnly
                        ? Localization.Tr(2366)
                        : Localization.Tr(2364));
            }
            if (selected.UncompressedSize <= 0)
            {
                throw new PreflightException("PRE-INPUT-EMPTY", "ZIP inner file is empty");
            }
            if (selected.UncompressedSize > maximum)
            {
                throw new PreflightException("PRE-INPUT-SIZE", "ZIP inner file exceeds the allowed size");
            }
            if (selected.UsesEncryption && string.IsNullOrEmpty(password))
            {
                throw new PreflightException("PRE-ZIP-PASSWORD",
                    "password is required for the encrypted ZIP package");
            }

            using var extracted = new BoundedMemoryStream(maximum);
            if (selected.UsesEncryption)
            {
                selected.ExtractWithPassword(extracted, password);
            }
            else
            {
                selected.Extract(extracted);
            }
            if (extracted.Length != selected.UncompressedSize)
            {
                throw new PreflightException("PRE-ZIP-SIZE", "ZIP inner file size mismatch");
            }
            selectedName = selected.FileName;
            return extracted.ToArray();
        }
        catch (PreflightException)
        {
            // PreflightExceptions, including size errors from BoundedMemoryStream, pass through
            // unchanged so their codes survive.
            throw;
        }
        catch (Exception ex) when (ex is ZipException or IOException or InvalidOperationException or InvalidDataException)
        {
            // Only these exception types are wrapped as PRE-ZIP-INVALID; any other exception
            // propagates as it is.
            throw new PreflightException("PRE-ZIP-INVALID", "ZIP package is invalid or cannot be authenticated", ex);
        }
    }

    /// <summary>
    /// Reads at most the last 22 + 65535 bytes, which is the fixed end-of-central-directory record
    /// plus the largest possible comment. It then scans backwards for a record whose comment ends
    /// exactly at the file end. Example: a 100-byte archive with no comment matches at index 78,
    /// because 78 + 22 + 0 = 100.
    /// </summary>
    private static void ValidateZipDirectory(Stream input)
    {
        long original = input.Position;
        int tailLength = (int)Math.Min(input.Length, 22L + ushort.MaxValue);
        var tail = new byte[tailLength];
        input.Position = input.Length - tailLength;
        int total = 0;
        while (total < tailLength)
        {
            int read = input.Read(tail, total, tailLength - total);
            if (read == 0)
            {
                break;
            }
            total += read;
        }
        input.Position = original;

        // If fewer than 22 bytes were read, the loop never runs and the archive is rejected.
        for (int i = total - 22; i >= 0; i--)
        {
            if (tail[i] == 0x50 && tail[i + 1] == 0x4B && tail[i + 2] == 0x05 && tail[i + 3] == 0x06)
            {
                int commentLength = tail[i + 20] | (tail[i + 21] << 8);
                if (i + 22 + commentLength == total)
                {
                    // Bytes 4-7 hold the two disk-number fields, and any nonzero value rejects the
                    // archive.
                    if (tail[i + 4] != 0 || tail[i + 5] != 0 || tail[i + 6] != 0 || tail[i + 7] != 0)
                    {
                        throw new PreflightException("PRE-ZIP-CONTENT",
                            "ZIP must be single-disk");
                    }
                    return;
                }
            }
        }
        throw new PreflightException("PRE-ZIP-INVALID",
            "ZIP package is invalid or cannot be authenticated");
    }

    /// <summary>
    /// Rejects rooted paths, any colon, any "." or ".." component after backslashes are normalized,
    /// and characters below 32. "dir/" passes because its trailing empty component is allowed.
    /// </summary>
    private static void ValidateArchivePath(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith("/") || path.StartsWith("\\") ||
            path.Contains(':'))
        {
            throw new PreflightException("PRE-ZIP-PATH", "ZIP path escapes the extraction directory");
        }

        var components = path.Replace('\\', '/').Split('/');
        if (components.Any(c => c == ".." || c == ".") ||
            path.Any(c => c < 32))
        {
            throw new PreflightException("PRE-ZIP-PATH", "ZIP path is unsafe");
        }
    }

    private static byte[] ReadAll(Stream input, long maximum)
    {
        using var output = new BoundedMemoryStream(maximum);
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// Hashes from the current position to the end and returns 64 uppercase hex characters with no
    /// dashes.
    /// </summary>
    internal static string ComputeSha256Hex(Stream input)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
    }

    /// <summary>
    /// Replaces CR and LF so each value stays on one evidence line; null becomes empty.
    /// </summary>
    private static string SafeName(string value)
    {
        return (value ?? "").Replace('\r', '_').Replace('\n', '_');
    }

    /// <summary>
    /// Produces line-oriented text ending in END that holds file names only. Ranges print as
    /// name|offset|end in decimal. The timestamp comes from a separate clock read, so it can differ
    /// from the directory name.
    /// </summary>
    private static string BuildEvidence(
        string inputPath, string? innerName, ProfilePlan plan, long length, string sha256)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Mirovia Flash preparation evidence v2");
        builder.AppendLine("Prepared-at: " + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ"));
        builder.AppendLine("Input: " + SafeName(Path.GetFileName(inputPath)));
        if (innerName is not null)
        {
            builder.AppendLine("ZIP inner: " + SafeName(Path.GetFileName(innerName)));
        }
        builder.AppendLine("Profile: " + SafeName(plan.ProfileId));
        builder.AppendLine("Mode: " + plan.Mode.ToString());
        builder.AppendLine("Snapshot-length: " + length);
        builder.AppendLine("Snapshot-sha256: " + sha256);
        builder.AppendLine("Format: " + SafeName(plan.FormatDescription));
        foreach (var range in plan.Ranges)
        {
            builder.AppendLine(string.Format("Range: {0}|{1}|{2}",
                SafeName(range.Name), range.Offset, range.EndExclusive));
        }
        builder.AppendLine("Layout-proof: ACM-manifest+opt-provider-status");
        builder.AppendLine("END");
        return builder.ToString();
    }

    private sealed class BoundedMemoryStream : MemoryStream
    {
        private readonly long maximum;

        public BoundedMemoryStream(long maximum)
        {
            this.maximum = maximum;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The test is written as Position > maximum - count so it cannot overflow. Example:
            // with maximum 100, position 90 and count 20, the write fails because 90 > 80.
            if (count < 0 || Position > maximum - count)
            {
                throw new PreflightException("PRE-INPUT-SIZE", Localization.Tr(3266));
            }
            base.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            if (Position >= maximum)
            {
                throw new PreflightException("PRE-INPUT-SIZE", Localization.Tr(3267));
            }
            base.WriteByte(value);
        }
    }
}
