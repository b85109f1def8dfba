/*
 * Writes a CSV trace of CAN traffic and operator notes. Each row gets a wall-clock time, monotonic
 * milliseconds and a sequence number. WriteFrame decodes a frame header and asks CaptureRedaction
 * whether the payload belongs to a security-access exchange. CaptureRedaction keeps per-channel
 * state across calls so that multi-frame transfers stay hidden. Rows are buffered and flushed
 * after 200 rows or 250 ms, or at once for operator notes. The first write or flush error stops
 * all logging and is reported once through the failure callback; DataProtector wraps strings with
 * per-user Windows DPAPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rendering
{
    internal sealed class TraceWriter : IDisposable
    {
        private readonly TextWriter writer;
        private readonly Action<string> failure;
        /// <summary>
        /// Supplies the monotonic_ms column and the clock that flush timing is measured on, so
        /// flushedAt uses the same units.
        /// </summary>
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// Key is direction plus destination and source hex; value is the number of bytes still
        /// expected in a multi-frame transfer, positive when that transfer is redacted and negative
        /// when it is not.
        /// </summary>
        private readonly Dictionary<string, int> securityTransfers = new Dictionary<string, int>();
        /// <summary>
        /// sequence is pre-incremented, so the first row after the header is numbered 1.
        /// </summary>
        private long sequence, flushedAt;
        private int pending;
        private bool closed, failed;
        public bool Failed => failed;
        /// <summary>
        /// CreateNew makes construction throw if the file already exists, so an earlier trace is
        /// never overwritten; FileShare.Read lets other readers open it while it is written.
        /// </summary>
        public TraceWriter(string path, Action<string> onFailure)
            : this(new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false), 65536), onFailure) { }
        internal TraceWriter(TextWriter textWriter, Action<string> onFailure)
        {
            writer = textWriter; failure = onFailure ?? (_ => { });
            // The header is flushed at once so a bad path or disk fails here; on failure the
            // writer is disposed because the caller never receives this object.
            try { writer.WriteLine("unix_utc,monotonic_ms,sequence,record_type,direction,message_id,source,destination,pgn,data,notes"); writer.Flush(); }
            catch { writer.Dispose(); throw; }
        }
        /// <summary>
        /// For count == 0 the offset is never passed to BitConverter, so an empty payload at the end of
        /// the buffer is allowed.
        /// </summary>
        private static string Hex(byte[] bytes, int offset, int count) => count == 0 ? "" : BitConverter.ToString(bytes, offset, count).Replace("-", " ");
        /// <summary>
        /// CSV quoting with embedded quotes doubled and null treated as empty, e.g. a"b becomes
        /// "a""b".
        /// </summary>
        private static string Field(string text) => "\"" + (text ?? "").Replace("\"", "\"\"") + "\"";
        private void Disable(Exception exception)
        {
            if (failed) return;
            failed = true;
            failure("logging disabled: " + exception.Message);
        }
        /// <summary>
        /// data is appended unquoted, so callers must already have quoted any field that can hold
        /// commas; any exception disables logging instead of reaching the caller.
        /// </summary>
        private void Write(string direction, string data, string notes)
        {
            if (failed || closed) return;
            try
            {
                writer.WriteLine(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "," +
                    elapsed.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture) + "," +
                    (++sequence).ToString(CultureInfo.InvariantCulture) + "," +
                    direction + "," + data + "," + Field(notes));
                pending++;
                FlushIfDue(false);
            }
            catch (Exception exception) { Disable(exception); }
        }
        /// <summary>
        /// Operator text goes into the quoted notes column and is flushed at once, so operator
        /// events reach the disk even between batch flushes.
        /// </summary>
        public void Write(string direction, string data) { Write(direction, "", data); FlushIfDue(true); }
        // Security-access messages (0x27, 0x67 and negative responses to 0x27), including multi-frame transfers,
        // are redacted as a whole; all other traffic is recorded as is.
        public void WriteFrame(bool sent, byte[] frame, int length)
        {
            if (failed || closed) return;
            // Sent frames start with the 3-byte little-endian PGN, then three header bytes (6 in
            // all); received frames carry four extra leading bytes, printed as a big-endian
            // unsigned value, so their PGN starts at offset 4.
            int headerLength = sent ? 6 : 10, pgnOffset = sent ? 0 : 4;
            // The bytes that do exist are still logged, clamped to the array: length 20 with an
            // 8-byte array dumps 8 bytes, and a negative length dumps none.
            if (frame == null || length < headerLength || length > frame.Length) { Write(sent ? "OUT" : "IN", "invalid-frame=" + Field(frame == null ? "" : Hex(frame, 0, Math.Max(0, Math.Min(length, frame.Length)))), "redaction-failure=length"); return; }
            int pgn = frame[pgnOffset] | (frame[pgnOffset + 1] << 8) | (frame[pgnOffset + 2] << 16); int payload = length - headerLength;
            // Runs for every well-formed frame so multi-frame tracking stays in step even for
            // frames that are not redacted.
            bool security = CaptureRedaction(sent, pgn, frame[pgnOffset + 4], frame[pgnOffset + 5], frame, headerLength, payload);
            Write(sent ? "OUT" : "IN", (sent ? "" : ((uint)(frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3])).ToString(CultureInfo.InvariantCulture)) + "," + pgn.ToString(CultureInfo.InvariantCulture) + "," + (frame[pgnOffset + 3] & 7) + "," + frame[pgnOffset + 3].ToString("X2") + "," + frame[pgnOffset + 4].ToString("X2") + "," + frame[pgnOffset + 5].ToString("X2") + "," + payload + "," + Field(security ? "<redacted>" : Hex(frame, headerLength, payload)) + "," + Field(security ? Hex(frame, 0, headerLength) + " <redacted>" : Hex(frame, 0, length)), security ? "security-access-redacted" : "");
        }
        /// <summary>
        /// Treats PGN 0xDA00 payloads as ISO-TP: the high nibble of the first byte is 0 single, 1
        /// first, 2 consecutive, 3 flow control. Returns whether to redact.
        /// </summary>
        private bool CaptureRedaction(bool sent, int pgn, byte destination, byte source, byte[] data, int offset, int length)
        {
            if (pgn != 0xDA00 || length == 0) return false;
            string key = (sent ? "o" : "i") + destination.ToString("X2") + source.ToString("X2");
            int frameType = data[offset] >> 4;
            if (frameType == 0x2)
            {
                // A consecutive frame with no tracked transfer is redacted, since its service is
                // unknown.
                if (!securityTransfers.TryGetValue(key, out int remaining)) return true;
                bool active = remaining > 0;
                // Each consecutive frame carries length-1 data bytes: remaining 10 with an 8-byte
                // payload leaves 3, and the next 8-byte frame ends the transfer.
                int after = Math.Abs(remaining) - (length - 1);
                if (after <= 0) securityTransfers.Remove(key); else securityTransfers[key] = active ? after : -after;
                return active;
            }
            if (frameType == 0x3) return false;
            // The service byte follows one PCI byte in a single frame and two in a first frame;
            // any new single or first frame ends an earlier transfer on the same key.
            int commandOffset = frameType == 0x1 ? 2 : frameType == 0x0 ? 1 : 0;
            securityTransfers.Remove(key);
            if (length <= commandOffset) return false;
            byte serviceId = data[offset + commandOffset];
            // A 0x7F negative response is redacted only when the rejected service is 0x27.
            bool isSecurity = serviceId == 0x27 || serviceId == 0x67 || (serviceId == 0x7F && length > commandOffset + 1 && data[offset + commandOffset + 1] == 0x27);
            if (frameType == 0x1 && length >= 3)
            {
                // Total length is 12 bits from the low nibble and second byte, minus the length-2
                // bytes in this frame: 10 14 with an 8-byte payload gives 20 - 6 = 14 remaining.
                int remaining = (((data[offset] & 15) << 8) | data[offset + 1]) - (length - 2);
                if (remaining > 0) securityTransfers[key] = isSecurity ? remaining : -remaining;
            }
            return isSecurity;
        }
        public void FlushIfDue(bool force)
        {
            // An unforced call flushes only once 200 rows are pending or 250 ms have passed since
            // the last flush.
            if (failed || closed || pending == 0 || (!force && pending < 200 && elapsed.ElapsedMilliseconds - flushedAt < 250)) return;
            try { writer.Flush(); pending = 0; flushedAt = elapsed.ElapsedMilliseconds; }
            catch (Exception exception) { Disable(exception); }
        }
        /// <summary>
        /// Repeat calls do nothing. The CLOSE row is written and flushed before closed is set,
        /// because Write and FlushIfDue ignore calls once it is.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            Write("OPERATOR", "CLOSE");
            FlushIfDue(true);
            closed = true;
            try { writer.Dispose(); }
            catch (Exception exception) { Disable(exception); }
            securityTransfers.Clear();
        }
    }
}

namespace Diagnostics
{
    /// <summary>
    /// Protect encrypts UTF-8 text for the current user with Purpose as extra entropy and prefixes
    /// the Base64 result. Unprotect returns unprefixed values unchanged and returns "" when Base64
    /// or decryption fails.
    /// </summary>
    internal static class DataProtector
    {
        internal static string Protect(string plainText) => string.IsNullOrEmpty(plainText) ? "" : Prefix + Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        internal static string Unprotect(string storedValue) { if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal)) return storedValue; try { return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(storedValue.Substring(Prefix.Length)), Purpose, System.Security.Cryptography.DataProtectionScope.CurrentUser)); } catch (System.Security.Cryptography.CryptographicException) { return ""; } catch (FormatException) { return ""; } }
        private const string Prefix = "dpapi-v1:";
        private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("Mirovia-Flash:user-credential:v1");
    }
}
