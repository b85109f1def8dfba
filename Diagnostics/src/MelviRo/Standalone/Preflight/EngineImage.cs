using System.Text;

namespace MelviRo.Standalone.Preflight;

/// <summary>
/// The layout the file inspections read from an engine image: an identity record, the ASCII tag
/// "ECUID:" followed by "KEY=value;" pairs up to a NUL byte (first occurrence in the image), and a
/// checksum trailer in the last 8 bytes, "CRC:" then the CRC-32 (little-endian) of every byte before it.
/// </summary>
internal static class EngineImage
{
    internal const string Tag = "ECUID:";
    internal enum Sum { Absent, Verified, Mismatch }

    internal static Dictionary<string, string>? Fields(byte[] image)
    {
        var text = Encoding.ASCII.GetString(image);
        int at = text.IndexOf(Tag, StringComparison.Ordinal);
        if (at < 0) return null;
        int end = text.IndexOf('\0', at);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in text.Substring(at + Tag.Length, (end < 0 ? text.Length : end) - at - Tag.Length).Split(';'))
        {
            int eq = pair.IndexOf('=');
            if (eq > 0) fields[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
        }
        return fields;
    }

    internal static string? Get(Dictionary<string, string>? fields, string key)
        => fields != null && fields.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    internal static Sum Check(byte[] image)
    {
        int n = image.Length - 8;
        if (n < 0 || image[n] != (byte)'C' || image[n + 1] != (byte)'R' || image[n + 2] != (byte)'C' || image[n + 3] != (byte)':') return Sum.Absent;
        return BitConverter.ToUInt32(image, n + 4) == Crc32(image, n) ? Sum.Verified : Sum.Mismatch;
    }

    /// <summary>A copy whose trailer holds the checksum of its content.</summary>
    internal static byte[] Corrected(byte[] image)
    {
        if (Check(image) == Sum.Absent) throw new InvalidDataException("image has no checksum trailer to correct");
        var copy = (byte[])image.Clone();
        BitConverter.GetBytes(Crc32(copy, copy.Length - 8)).CopyTo(copy, copy.Length - 4);
        return copy;
    }

    internal static uint Crc32(byte[] data, int count)
    {
        uint crc = 0xFFFFFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= data[i];
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
        }
        return ~crc;
    }

    internal static string Hash(byte[] data) => PreflightValidator.ComputeSha256Hex(new MemoryStream(data)).ToLowerInvariant();

    /// <summary>
    /// Writes a checksum-corrected copy of an inspected file to destination (never over an existing
    /// file). The input must still hash to containerHash and the extracted image to payloadHash; a
    /// ZIP input gives a ZIP with the same entry name and encryption. The copy is read back and must
    /// inspect clean.
    /// </summary>
    internal static void SaveCorrectedCopy(string input, string imagePath, string? password, string destination, string payloadHash, string containerHash)
    {
        if (File.Exists(destination)) throw new IOException("destination already exists: " + Path.GetFileName(destination));
        if (Hash(File.ReadAllBytes(input)) != containerHash) throw new InvalidDataException("input file changed since it was inspected");
        var image = File.ReadAllBytes(imagePath);
        if (Hash(image) != payloadHash) throw new InvalidDataException("image changed since it was inspected");
        var fixedImage = Corrected(image);
        bool zip = input.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        if (zip)
        {
            var inner = PreflightValidator.ReadSingleZipImage(input, password);
            using var source = Ionic.Zip.ZipFile.Read(input);
            var encryption = source[inner.EntryName].Encryption;
            using var output = new Ionic.Zip.ZipFile();
            if (encryption != Ionic.Zip.EncryptionAlgorithm.None) { output.Password = password; output.Encryption = encryption; }
            output.AddEntry(inner.EntryName, fixedImage);
            output.Save(destination);
        }
        else
        {
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            output.Write(fixedImage, 0, fixedImage.Length);
            output.Flush(true);
        }
        var back = zip ? PreflightValidator.ReadSingleZipImage(destination, password).Bytes : File.ReadAllBytes(destination);
        if (Check(back) != Sum.Verified) { File.Delete(destination); throw new InvalidDataException("corrected copy does not verify"); }
    }
}
