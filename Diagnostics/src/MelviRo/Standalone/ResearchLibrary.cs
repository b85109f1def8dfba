/*
 * Keeps a folder of per-session subfolders and turns each one into a ResearchEntry: a
 * SessionRecord taken from one of three kinds of folder content, an optional operator
 * ResearchAnnotation, and a total trace size. ResearchStore is the only entry point; every folder
 * it touches first passes EntryDirectory, which checks that the folder is a direct, non-reparse
 * child of Root. JSON goes through ReadJson and WriteJson. Both use a 2 MiB limit, and WriteJson
 * writes through a temporary file. SaveAnnotation, Import and Export change the store, and
 * SaveAnnotation and Export refuse folders whose session still looks active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace MelviRo.Standalone
{
    /// <summary>
    /// Metadata for one session. All times are held as strings, so ordering by them (as Load does
    /// with CreatedUtc) follows the text, not the parsed time.
    /// </summary>
    public sealed class SessionRecord
    {
        public string CreatedUtc { get; set; }
        public string ClosedUtc { get; set; }
        /// <summary>
        /// Initial value used when a stored JSON record has no Source field.
        /// </summary>
        public string Source { get; set; } = Resources.UiText.DN();
        public string Family { get; set; }
        public string Profile { get; set; }
        public string Adapter { get; set; }
        public string Model { get; set; }
        public string Serial { get; set; }
        public string Vin { get; set; }
        public string Software { get; set; }
        public string Operation { get; set; }
        public string EngineResult { get; set; } = Resources.UiText.Dn();
        public string FileSha256 { get; set; }
        public string TraceError { get; set; }
        public string MetadataWarning { get; set; }
        /// <summary>
        /// Set by whatever produced the record. SessionSummary uses it both to decide whether a
        /// summary is worth writing and to include the trace file.
        /// </summary>
        public bool Failed { get; set; }
        /// <summary>
        /// LastForeignFrame is only shown by SessionSummary when this count is above zero.
        /// </summary>
        public int ForeignFrames { get; set; }
        public string LastForeignFrame { get; set; }
    }

    /// <summary>
    /// Operator-edited notes stored beside a session. Load builds a fresh one from the record's
    /// Family, Model and Software when no annotation file exists.
    /// </summary>
    public sealed class ResearchAnnotation
    {
        public string Family { get; set; }
        public string Model { get; set; }
        public string Software { get; set; }
        /// <summary>
        /// The default equals the first element of ResearchStore.Outcomes, so an untouched
        /// annotation still passes the check in SaveAnnotation.
        /// </summary>
        public string OperatorResult { get; set; } = Resources.UiText.DO();
        public string Notes { get; set; } = Resources.UiText.Empty2();
        public string UpdatedUtc { get; set; }
    }

    /// <summary>
    /// One loaded session folder with its record, annotation and derived state, as returned by Load
    /// and Import.
    /// </summary>
    public sealed class ResearchEntry
    {
        public string DirectoryPath { get; set; }
        public SessionRecord Record { get; set; }
        public ResearchAnnotation Annotation { get; set; }
        /// <summary>
        /// True while a capture is still running or the internal activity file is held open.
        /// SaveAnnotation and Export refuse entries that are active.
        /// </summary>
        public bool Active { get; set; }
        public bool NativeCapture { get; set; }
        /// <summary>
        /// Sum of the sizes of whichever known trace files exist. For imports it is the imported
        /// file's length.
        /// </summary>
        public long TraceBytes { get; set; }
        /// <summary>
        /// The last path segment, which is the session folder name.
        /// </summary>
        public string Id => Path.GetFileName(DirectoryPath);
    }

    /// <summary>
    /// Reads and updates session folders under Root. It holds no state other than Root, so every
    /// call reads the disk again.
    /// </summary>
    public sealed class ResearchStore
    {
        public string Root { get; private set; }
        public ResearchStore(string root)
        {
            // The trailing separator is trimmed so that Root matches the parent path that
            // Path.GetDirectoryName returns in EntryDirectory. Without this, "C:\data\" would
            // never equal "C:\data".
            Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The only OperatorResult values SaveAnnotation accepts.
        /// </summary>
        public static readonly string[] Outcomes =
        {
            Resources.UiText.DO(),
            Resources.UiText.dQ(),
            Resources.UiText.dq(),
            Resources.UiText.dR()
        };

        /// <summary>
        /// A new serializer is made on each call. MaxJsonLength is raised to 2 MiB (2,097,152
        /// characters) to match the file-size check in ReadJson.
        /// </summary>
        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 2 * 1024 * 1024 };
        }

        public static T ReadJson<T>(string path)
        {
            var info = new FileInfo(path);
            // The 2 MiB byte limit is checked before the file is read, so an oversized file is
            // rejected without loading it into memory.
            if (info.Length > 2L * 1024 * 1024) throw new InvalidDataException(Resources.UiText.Do());
            return Serializer().Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Writes through a uniquely named sibling file. Readers therefore see either the old
        /// content or the complete new content, never a partly written file.
        /// </summary>
        public static void WriteJson(string path, object value)
        {
            var temporary = path + Resources.UiText.DP() + Guid.NewGuid().ToString(Resources.UiText.Cj());
            try
            {
                // CreateNew makes a name collision fail instead of overwriting another writer's
                // temporary file.
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    writer.Write(Serializer().Serialize(value));
                    writer.Flush();
                    // Flush(true) forces the bytes to disk before the swap, so the file that
                    // replaces the target is complete.
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, so the first write falls back to a plain
                // move. After either call succeeds the temporary file is gone, and the finally
                // block only cleans up after a failure.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Returns the normalized full path, or throws if the folder is not an immediate child of
        /// Root (compared case-insensitively), does not exist, or is a reparse point. This keeps
        /// links and paths outside the store from being read or written.
        /// </summary>
        private string EntryDirectory(string directory)
        {
            directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(directory), Root, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException(Resources.UiText.Dp());
            return directory;
        }

        /// <summary>
        /// A session counts as active when its activity file exists and cannot be opened
        /// exclusively, which means another handle holds it. If the file is missing, or opens
        /// without error, the result is false.
        /// </summary>
        public static bool IsInternalActive(string directory)
        {
            var path = Path.Combine(directory, Resources.UiText.Ck());
            if (!File.Exists(path)) return false;
            try
            {
                // The stream is disposed at once. The open serves only as a probe, and any
                // IOException is read as "held by someone else".
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return false;
            }
            catch (IOException) { return true; }
        }

        /// <summary>
        /// Returns entries newest first. A folder that fails validation or parsing adds "name +
        /// separator + message" to errors and is skipped, so one bad folder never stops the rest
        /// from loading.
        /// </summary>
        public List<ResearchEntry> Load(out List<string> errors)
        {
            errors = new List<string>();
            var entries = new List<ResearchEntry>();
            if (!Directory.Exists(Root)) return entries;
            // At most 2000 folders are taken, in descending name order, before any filtering.
            // Skipped or failing folders still use up that limit.
            foreach (var directory in Directory.EnumerateDirectories(Root).OrderByDescending(x => x).Take(2000))
            {
                try
                {
                    // Called only for its check. If it throws, this folder goes to the catch block
                    // below.
                    EntryDirectory(directory);
                    var sessionPath = Path.Combine(directory, Resources.UiText.Cm());
                    // A native capture needs both marker files. With only one of them present, the
                    // folder is handled by the later branches.
                    bool nativeCapture = File.Exists(Path.Combine(directory, Resources.UiText.DQ())) &&
                        File.Exists(Path.Combine(directory, Resources.UiText.Dq()));
                    SessionRecord record;
                    bool active = false;
                    if (nativeCapture)
                    {
                        // Native capture: times and state come from the recorder session, and
                        // descriptive fields come from the JSON metadata file.
                        var info = Capture.RecorderCore.ReadSession(directory);
                        var metaText = ReadJson<Dictionary<string, object>>(Path.Combine(directory, Resources.UiText.Dq()));
                        // If the nested value is missing or is not a JSON object, meta is null and
                        // Text returns the empty value for Family, Model and Software.
                        var meta = metaText.ContainsKey(Resources.UiText.DR()) ? metaText[Resources.UiText.DR()] as Dictionary<string, object> : null;
                        record = new SessionRecord
                        {
                            CreatedUtc = info.StartedUtc.ToString(Resources.UiText.CL()),
                            Source = Resources.UiText.Dr(),
                            Family = Text(meta, Resources.UiText.DS()),
                            Model = Text(meta, Resources.UiText.Ds()),
                            Software = Text(meta, Resources.UiText.DT()),
                            Adapter = Text(metaText, Resources.UiText.Dt()),
                            Operation = Resources.UiText.DU(),
                            EngineResult = info.State == Resources.UiText.Du() ? Resources.UiText.Dv() : Resources.UiText.DV()
                        };
                        // Any state other than the finished one counts as still running. ClosedUtc
                        // is only filled in once the capture is finished.
                        active = info.State != Resources.UiText.Du();
                        if (!active) record.ClosedUtc = Text(metaText, Resources.UiText.DW());
                    }
                    else if (File.Exists(sessionPath))
                    {
                        record = ReadJson<SessionRecord>(sessionPath);
                        active = IsInternalActive(directory);
                    }
                    else if (File.Exists(Path.Combine(directory, Resources.UiText.CK())))
                    {
                        // Trace file with no record: a minimal record is built, dated by the
                        // folder's creation time. Such entries are never active. A folder that
                        // matches none of the three branches is skipped without an error.
                        record = new SessionRecord
                        {
                            CreatedUtc = Directory.GetCreationTimeUtc(directory).ToString(Resources.UiText.CL()),
                            Source = Resources.UiText.Dw(),
                            EngineResult = Resources.UiText.DX()
                        };
                    }
                    else continue;

                    var annotationPath = Path.Combine(directory, Resources.UiText.Dx());
                    // An existing annotation file takes precedence. Otherwise the defaults copy
                    // Family, Model and Software from the record so that the editor starts from
                    // them.
                    var annotation = File.Exists(annotationPath)
                        ? ReadJson<ResearchAnnotation>(annotationPath)
                        : new ResearchAnnotation { Family = record.Family, Model = record.Model, Software = record.Software };
                    // Adds the sizes of six fixed file names, ignoring any that are missing. For
                    // example, 3,000 + 500 bytes gives TraceBytes 3,500.
                    long bytes = 0;
                    foreach (var name in new[] { Resources.UiText.CK(), Resources.UiText.DY(), Resources.UiText.Dy(), Resources.UiText.DZ(), Resources.UiText.Dz(), Resources.UiText.dA() })
                    {
                        var path = Path.Combine(directory, name);
                        if (File.Exists(path)) bytes += new FileInfo(path).Length;
                    }
                    entries.Add(new ResearchEntry
                    {
                        DirectoryPath = directory,
                        Record = record,
                        Annotation = annotation,
                        Active = active,
                        NativeCapture = nativeCapture,
                        TraceBytes = bytes
                    });
                }
                catch (Exception exception) { errors.Add(Path.GetFileName(directory) + Resources.UiText.bY() + exception.Message); }
            }
            // Sorted by the CreatedUtc text, so the order matches time order only when that format
            // sorts lexically.
            return entries.OrderByDescending(e => e.Record.CreatedUtc).ToList();
        }

        /// <summary>
        /// Returns the empty value when the dictionary is null or the key is absent, and otherwise
        /// returns the value's string form.
        /// </summary>
        private static string Text(Dictionary<string, object> values, string key)
        {
            object value;
            return values == null || !values.TryGetValue(key, out value) ? Resources.UiText.Empty2() : Convert.ToString(value);
        }

        /// <summary>
        /// Throws at the first folder matching the pattern whose recorder session has not reached
        /// the finished state. The folder check also throws for links or folders outside Root. When
        /// Root does not exist, nothing is checked.
        /// </summary>
        public void EnsureNoPendingCapture()
        {
            if (!Directory.Exists(Root)) return;
            foreach (var directory in Directory.EnumerateDirectories(Root, Resources.UiText.da()))
            {
                EntryDirectory(directory);
                if (Capture.RecorderCore.ReadSession(directory).State != Resources.UiText.Du())
                    throw new InvalidOperationException(Resources.UiText.dB() + directory);
            }
        }

        /// <summary>
        /// Validates and writes the annotation. It changes the passed object by stamping UpdatedUtc
        /// before saving it.
        /// </summary>
        public void SaveAnnotation(ResearchEntry entry, ResearchAnnotation annotation)
        {
            string directory = EntryDirectory(entry.DirectoryPath);
            // Checks both the cached Active flag and the live lock, because the entry may have
            // been loaded before a capture started.
            if (entry.Active || IsInternalActive(directory)) throw new InvalidOperationException(Resources.UiText.db());
            if (!Outcomes.Contains(annotation.OperatorResult)) throw new InvalidOperationException(Resources.UiText.dC());
            // A null Notes value is substituted only for this length check and is still stored as
            // null. The limit is 16,000 characters.
            if ((annotation.Notes ?? Resources.UiText.Empty2()).Length > 16000) throw new InvalidOperationException(Resources.UiText.dc());
            annotation.UpdatedUtc = DateTime.UtcNow.ToString(Resources.UiText.CL());
            WriteJson(Path.Combine(directory, Resources.UiText.Dx()), annotation);
        }

        /// <summary>
        /// Copies a file with an allowed extension into a new folder under Root and records its
        /// SHA-256 in a new session record. Returns an entry that is not active and has an empty
        /// annotation.
        /// </summary>
        public ResearchEntry Import(string input)
        {
            string extension = Path.GetExtension(input).ToLowerInvariant();
            // The extension is lower-cased first, so for example ".BIN" and ".bin" are treated the
            // same.
            if (!new[] { Resources.UiText.dD(), Resources.UiText.dd(), Resources.UiText.dE(), Resources.UiText.BP() }.Contains(extension))
                throw new InvalidOperationException(Resources.UiText.de());
            Directory.CreateDirectory(Root);
            // The folder name is a prefix, a UTC timestamp and the first six characters of a new
            // GUID string. Two imports in the same second therefore still get different folders.
            string directory = Path.Combine(Root, Resources.UiText.dF() + DateTime.UtcNow.ToString(Resources.UiText.CJ()) +
                Resources.UiText.Be() + Guid.NewGuid().ToString(Resources.UiText.Cj()).Substring(0, 6));
            Directory.CreateDirectory(directory);
            try
            {
                long length;
                string hash;
                using (var source = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    length = source.Length;
                    // Accepts sizes from 1 byte up to 1 GiB (1,073,741,824 bytes). An empty file
                    // or a larger one fails before anything is copied.
                    if (length == 0 || length > 1024L * 1024 * 1024) throw new InvalidDataException(Resources.UiText.df());
                    using (var target = new FileStream(Path.Combine(directory, Resources.UiText.dG() + extension), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        source.CopyTo(target);
                    // Compares the length again after copying to catch a source that grew while it
                    // was being copied.
                    if (source.Length != length) throw new IOException(Resources.UiText.dg());
                    // The source is rewound and hashed itself, so the stored hash describes the
                    // bytes that were read rather than the copy.
                    source.Position = 0;
                    using (var sha = SHA256.Create())
                        hash = BitConverter.ToString(sha.ComputeHash(source)).Replace(Resources.UiText.Be(), Resources.UiText.Empty2());
                }
                var record = new SessionRecord
                {
                    CreatedUtc = DateTime.UtcNow.ToString(Resources.UiText.CL()),
                    ClosedUtc = DateTime.UtcNow.ToString(Resources.UiText.CL()),
                    Source = Resources.UiText.dH(),
                    Operation = Path.GetFileName(input),
                    EngineResult = Resources.UiText.dh(),
                    FileSha256 = hash
                };
                WriteJson(Path.Combine(directory, Resources.UiText.Cm()), record);
                return new ResearchEntry
                {
                    DirectoryPath = directory,
                    Record = record,
                    Annotation = new ResearchAnnotation(),
                    TraceBytes = length
                };
            }
            catch
            {
                // On any failure, an error marker file is left in the new folder and the exception
                // is rethrown. The folder and any partial copy stay in place.
                WriteJson(Path.Combine(directory, Resources.UiText.dI()), new { error = Resources.UiText.di() });
                throw;
            }
        }

        /// <summary>
        /// Builds a ZIP of the session's known files plus a hash manifest and a short summary. The
        /// archive is written to a temporary file and moved to destination only when it is
        /// complete.
        /// </summary>
        public void Export(ResearchEntry entry, string destination)
        {
            string directory = EntryDirectory(entry.DirectoryPath);
            if (entry.Active || IsInternalActive(directory)) throw new InvalidOperationException(Resources.UiText.dJ());
            // A native capture must also have reached the finished recorder state, which is
            // checked separately from the activity lock.
            if (entry.NativeCapture && Capture.RecorderCore.ReadSession(directory).State != Resources.UiText.Du())
                throw new InvalidOperationException(Resources.UiText.dj());
            // The temporary file sits beside destination, so the final File.Move stays on the same
            // volume.
            string temporary = destination + Resources.UiText.dK() + Guid.NewGuid().ToString(Resources.UiText.Cj());
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Create))
                {
                    var manifest = new StringBuilder();
                    long total = 0;
                    foreach (var name in new[] { Resources.UiText.Cm(), Resources.UiText.Dx(), Resources.UiText.CK(), Resources.UiText.DY(), Resources.UiText.dk(), Resources.UiText.Dq(), Resources.UiText.dL(), Resources.UiText.dl(), Resources.UiText.Dy(), Resources.UiText.Dz(), Resources.UiText.dA(), Resources.UiText.DZ() })
                    {
                        string path = Path.Combine(directory, name);
                        if (!File.Exists(path)) continue;
                        // Reparse points are rejected so that a link inside the folder cannot pull
                        // outside files into the archive.
                        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException(Resources.UiText.dM() + name);
                        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                        using (var sha = SHA256.Create())
                        {
                            total += file.Length;
                            // The running total is checked before each file is copied. The limit
                            // is 1100 MiB (1,153,433,600 bytes); for example, two 600 MiB files
                            // fail on the second.
                            if (total > 1100L * 1024 * 1024) throw new IOException(Resources.UiText.dm());
                            var item = zip.CreateEntry(name, System.IO.Compression.CompressionLevel.Fastest);
                            using (var output = item.Open())
                            {
                                byte[] buffer = new byte[64 * 1024];
                                int read;
                                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    output.Write(buffer, 0, read);
                                    // The data is hashed while it streams into the archive, so
                                    // each file is read only once.
                                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                                }
                                // The empty final block completes the hash, which sha.Hash needs
                                // before it can be read.
                                sha.TransformFinalBlock(new byte[0], 0, 0);
                            }
                            // One manifest line per included file: the hex digest, a separator,
                            // then the file name.
                            manifest.Append(BitConverter.ToString(sha.Hash).Replace(Resources.UiText.Be(), Resources.UiText.Empty2())).Append(Resources.UiText.@as()).AppendLine(name);
                        }
                    }
                    // The manifest and summary are added after all files, because the manifest is
                    // only complete at that point.
                    WriteZipText(zip, Resources.UiText.dN(), manifest.ToString());
                    WriteZipText(zip, Resources.UiText.dn(), Resources.UiText.dO() + entry.TraceBytes.ToString() + Resources.UiText.@do() + entry.Record.EngineResult + Resources.UiText.dP() + entry.Annotation.OperatorResult + Resources.UiText.dp());
                }
                // The archive is disposed before this line, which writes the ZIP's final
                // directory. File.Move throws if destination already exists, and the finally block
                // then removes the temporary file.
                File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Adds a text entry encoded as UTF-8 without a byte-order mark.
        /// </summary>
        private static void WriteZipText(System.IO.Compression.ZipArchive zip, string path, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }
    }
}
