/*
 * Packages a finished capture session directory into a timestamped zip archive beside it. Export
 * checks the session state and free disk space, then writes the archive under a temporary name. It
 * streams a fixed list of files into the archive, hashing each as it is copied. It then uses Text
 * to add a summary entry and a hash list entry, and renames the temporary file to its final name.
 * On any failure the partial file is deleted and the exception rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace MelviRo.Standalone.Capture;

public static class PackageExporter
{
    public static string Export(SessionInfo session)
    {
        if (session == null) throw new ArgumentNullException(Resources.UiText.Kk());
        if (session.State != Resources.UiText.Du()) throw new InvalidOperationException(Resources.UiText.KL());
        var full = Path.GetFullPath(session.DirectoryPath);
        var status = RecorderCore.GetLogStatus(session);
        var drive = new DriveInfo(Path.GetPathRoot(full));
        // Needs free space of at least the byte count from GetLogStatus plus a 16 MiB margin
        // (16,777,216 bytes).
        if (drive.AvailableFreeSpace < status.Bytes + 16L * 1024 * 1024) throw new IOException(Resources.UiText.Kl());
        var final = full.TrimEnd(Path.DirectorySeparatorChar) + Resources.UiText.Be() + DateTime.UtcNow.ToString(Resources.UiText.KM(), CultureInfo.InvariantCulture) + Resources.UiText.BP();
        var temp = final + Resources.UiText.Km();
        var sha = new StringBuilder();
        var missing = new List<string>();
        var raw = false; long rawSize = 0;
        try
        {
            // CreateNew makes this throw if a file already exists at the temporary path, instead
            // of overwriting it.
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create, false))
            {
                foreach (var name in new[] { Resources.UiText.DY(), Resources.UiText.dk(), Resources.UiText.KN(), Resources.UiText.Dq(), Resources.UiText.Kn(), Resources.UiText.dL(), Resources.UiText.KO() })
                {
                    var abs = Path.Combine(full, name);
                    if (!File.Exists(abs)) continue;
                    // Reparse points such as symbolic links are not read; their names, with a
                    // suffix, go to the missing list shown in the summary.
                    if ((File.GetAttributes(abs) & FileAttributes.ReparsePoint) != 0) { missing.Add(name + Resources.UiText.Ko()); continue; }
                    // FileShare.None denies other handles while copying, so a file held open
                    // elsewhere makes this throw and aborts the whole export.
                    using (var input = new FileStream(abs, FileMode.Open, FileAccess.Read, FileShare.None))
                    using (var sha256 = SHA256.Create())
                    using (var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open())
                    {
                        var buf = new byte[128 * 1024]; int n;
                        // Each chunk goes to the archive entry and the hash in the same pass, so
                        // each file is read only once.
                        while ((n = input.Read(buf, 0, buf.Length)) > 0) { entry.Write(buf, 0, n); sha256.TransformBlock(buf, 0, n, buf, 0); }
                        sha256.TransformFinalBlock(new byte[0], 0, 0);
                        // Adds one line per copied file: its lowercase hex digest, a separator,
                        // then the entry name.
                        sha.Append(BitConverter.ToString(sha256.Hash).Replace(Resources.UiText.Be(), Resources.UiText.Empty2()).ToLowerInvariant()).Append(Resources.UiText.@as()).Append(name).AppendLine();
                        if (name == Resources.UiText.DY()) { raw = true; rawSize = input.Length; }
                    }
                }
                // The size flag is true from 536,870,912 bytes (512 MiB); for example, a 600 MiB
                // first file sets it and appends the extra text.
                var summary = Resources.UiText.KP() + raw.ToString() + Resources.UiText.Kp() + rawSize.ToString() + Resources.UiText.KQ() + (rawSize >= 512L * 1024 * 1024).ToString() + Resources.UiText.Kq() + (!raw || rawSize == 0 ? Resources.UiText.Kr() : Resources.UiText.KR()) + (rawSize >= 512L * 1024 * 1024 ? Resources.UiText.KS() : Resources.UiText.Empty2()) + Resources.UiText.Ks() + string.Join(Resources.UiText.KT(), missing.ToArray()) + Resources.UiText.Br();
                // These entries are written after the file loop, so they cover every copied file.
                Text(zip, Resources.UiText.dn(), summary); Text(zip, Resources.UiText.dN(), sha.ToString());
            }
            // The rename runs only after the archive is disposed, so the final name is given only
            // to a complete archive.
            File.Move(temp, final);
            return final;
        }
        catch { if (File.Exists(temp)) { try { File.Delete(temp); } catch { } } throw; }
    }
    /// <summary>
    /// Writes a string as one archive entry in UTF-8 without a byte order mark.
    /// </summary>
    private static void Text(ZipArchive z, string name, string text)
    {
        using (var entry = z.CreateEntry(name, CompressionLevel.Fastest).Open())
        using (var writer = new StreamWriter(entry, new UTF8Encoding(false))) writer.Write(text);
    }
}
