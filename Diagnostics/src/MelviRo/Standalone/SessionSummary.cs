/*
 * Packs a finished session folder into a small ZIP: the stored session record, a readable text
 * summary, and, for failed sessions, the trace file if it is small enough. Write reads the record
 * through ResearchStore.ReadJson, decides whether the session is worth summarizing, and builds the
 * text with Summary and Line. Every failure, including a missing or unreadable record and ZIP
 * errors, yields null instead of an exception.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MelviRo.Standalone
{
    public static class SessionSummary
    {
        /// <summary>
        /// 8 MiB (8,388,608 bytes). A larger trace is left out of the ZIP without any error.
        /// </summary>
        public const long TraceCap = 8L * 1024 * 1024;

        /// <summary>
        /// Returned only on success. Name is the session folder name, and Vin is copied from the
        /// record.
        /// </summary>
        public sealed class Result
        {
            public string ZipPath;
            public string Vin;
            public string Name;
        }

        /// <summary>
        /// Returns null when the folder or record is missing or unreadable, when the session is not
        /// worth summarizing, or when building the ZIP fails.
        /// </summary>
        public static Result Write(string sessionDir)
        {
            if (string.IsNullOrEmpty(sessionDir)) return null;
            var sessionPath = Path.Combine(sessionDir, Resources.UiText.Cm());
            if (!File.Exists(sessionPath)) return null;
            SessionRecord record;
            try { record = ResearchStore.ReadJson<SessionRecord>(sessionPath); }
            catch { return null; }
            if (record == null) return null;
            // A session is worth summarizing when it failed, has a non-blank Model, or has an
            // Operation that begins with either of two prefixes (ordinal comparison).
            bool worth = record.Failed || !string.IsNullOrWhiteSpace(record.Model) ||
                (record.Operation != null && (record.Operation.StartsWith(Resources.UiText.dr(), StringComparison.Ordinal) ||
                record.Operation.StartsWith(Resources.UiText.dS(), StringComparison.Ordinal)));
            if (!worth) return null;

            string name = Summary(record, Path.GetFileName(sessionDir));
            string zip = Path.Combine(sessionDir, Resources.UiText.ds());
            try
            {
                // Any earlier ZIP is removed first, because CreateNew would otherwise fail on an
                // existing file.
                if (File.Exists(zip)) File.Delete(zip);
                using (var stream = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var archive = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Create))
                {
                    Add(archive, Resources.UiText.Cm(), sessionPath);
                    AddText(archive, Resources.UiText.dT(), name);
                    if (record.Failed)
                    {
                        string trace = Path.Combine(sessionDir, Resources.UiText.CK());
                        // The trace is included only when it exists and is at most TraceCap bytes.
                        if (File.Exists(trace) && new FileInfo(trace).Length <= TraceCap)
                            Add(archive, Resources.UiText.CK(), trace);
                    }
                }
            }
            catch { return null; }
            return new Result { ZipPath = zip, Vin = record.Vin, Name = Path.GetFileName(sessionDir) };
        }

        /// <summary>
        /// Builds a header, the folder name, one line per non-blank field, and a footer. The Failed
        /// and foreign-frame lines appear only when they apply.
        /// </summary>
        private static string Summary(SessionRecord record, string folderName)
        {
            var b = new StringBuilder();
            b.AppendLine(Resources.UiText.dt());
            b.AppendLine(Resources.UiText.dU() + folderName);
            Line(b, Resources.UiText.du(), record.CreatedUtc);
            Line(b, Resources.UiText.dV(), record.ClosedUtc);
            Line(b, Resources.UiText.dv(), record.Source);
            Line(b, Resources.UiText.dW(), record.Family);
            Line(b, Resources.UiText.dw(), record.Profile);
            Line(b, Resources.UiText.dX(), record.Adapter);
            Line(b, Resources.UiText.dx(), record.Model);
            Line(b, Resources.UiText.dY(), record.Serial);
            Line(b, Resources.UiText.Cx(), record.Vin);
            Line(b, Resources.UiText.dy(), record.Software);
            Line(b, Resources.UiText.dZ(), record.Operation);
            Line(b, Resources.UiText.dz(), record.FileSha256);
            Line(b, Resources.UiText.EA(), record.EngineResult);
            Line(b, Resources.UiText.Ea(), record.Failed ? Resources.UiText.EB() : null);
            Line(b, Resources.UiText.Eb(), record.TraceError);
            // When ForeignFrames is 0, this yields null, which Line skips.
            Line(b, Resources.UiText.EC(), record.ForeignFrames > 0
                ? record.ForeignFrames + Resources.UiText.Ec() + record.LastForeignFrame + Resources.UiText.w() : null);
            b.AppendLine();
            b.AppendLine(Resources.UiText.ED());
            return b.ToString();
        }

        /// <summary>
        /// Blank values produce no line at all. Labels are padded with spaces to 12 characters, so
        /// a 5-character label gets 7 spaces, and a label of 12 characters or more gets none.
        /// </summary>
        private static void Line(StringBuilder b, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            b.Append(label);
            for (int i = label.Length; i < 12; i++) b.Append(' ');
            // Two substrings in the value are replaced with another text before the line is
            // written.
            b.Append(Resources.UiText.bY()).AppendLine((value ?? "").Replace(Resources.UiText.ak(), Resources.UiText.aL()).Replace(Resources.UiText.al(), Resources.UiText.aL()));
        }

        /// <summary>
        /// Copies the file into a new entry with Optimal compression. FileShare.Read lets other
        /// readers keep the file open during the copy.
        /// </summary>
        private static void Add(ZipArchive archive, string entry, string path)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = archive.CreateEntry(entry, CompressionLevel.Optimal).Open())
                input.CopyTo(output);
        }

        private static void AddText(ZipArchive archive, string entry, string text)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(entry, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }
    }
}
