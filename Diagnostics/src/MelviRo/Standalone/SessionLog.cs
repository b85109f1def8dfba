/*
 * Records an offline diagnostic session: SessionLog creates a uniquely named directory, appends
 * one JSON object per line to offline_events.jsonl under a single lock, and rewrites session.json
 * whenever metadata changes. TraceTransport wraps an RP1210 transport and logs each connect, send,
 * read, command and disconnect together with its result or exception. Before logging a payload, it
 * blanks certain byte ranges in frames that match fixed identity patterns. A send restarts the
 * transaction timer and clears the empty-read timer, and reads enforce both deadlines. Disposing
 * TraceTransport flushes the shared log but leaves it open, so its owner must dispose the
 * SessionLog separately.
 */
using System.Diagnostics;
using System.Text;
using System.Web.Script.Serialization;
using pro_tuning.rp1210;
using MelviRo.FlashEngine;

namespace MelviRo.Standalone;

/// <summary>Offline JSONL writer (UTC + monotonic ms), with lifecycle metadata.</summary>
public sealed class SessionLog : IDisposable
{
    /// <summary>
    /// Guards writer, closed, Error, MetadataError and metadata, so that records, metadata updates,
    /// flush and dispose never interleave.
    /// </summary>
    readonly object sync = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly JavaScriptSerializer json = new();
    readonly StreamWriter writer;
    bool closed;
    readonly FileStream lease;
    readonly SessionRecord metadata;
    public string DirectoryPath { get; private set; }
    public string? Error { get; private set; }
    public string? MetadataError { get; private set; }

    public SessionLog(string root)
    {
        // The directory name is a UTC second-resolution timestamp plus the first six hex
        // characters of a GUID, so two sessions started in the same second still get different
        // directories.
        DirectoryPath = Path.Combine(Path.GetFullPath(root), $"session_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}");
        Directory.CreateDirectory(DirectoryPath);
        // CreateNew throws rather than overwriting an existing file. FileShare.Read lets other
        // processes read the trace while it grows, and UTF-8 without a BOM keeps the first line
        // valid JSON.
        writer = new(new FileStream(Path.Combine(DirectoryPath, "offline_events.jsonl"), FileMode.CreateNew, FileAccess.Write, FileShare.Read, 65_536), new UTF8Encoding(false));
        try
        {
            // This marker is held exclusively and deleted when the lease is closed in Dispose. If
            // opening it fails, the trace writer is disposed before rethrowing so its file handle
            // is not left open.
            lease = new(Path.Combine(DirectoryPath, ".active"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096, FileOptions.DeleteOnClose);
        }
        catch { writer.Dispose(); throw; }
        metadata = new() { CreatedUtc = DateTime.UtcNow.ToString("O") };
        // A no-op update writes the initial session.json containing only CreatedUtc.
        UpdateMetadata(static _ => { });
        Record("session", new { timezoneOffsetMinutes = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, format = "JSONL" });
    }

    /// <summary>
    /// Runs the caller's change and rewrites session.json inside the lock. MetadataError is copied
    /// into the record before writing, so an earlier failure shows up in the next successful write.
    /// Failures are stored in MetadataError instead of thrown, and calls after close do nothing.
    /// </summary>
    public void UpdateMetadata(Action<SessionRecord> update)
    {
        lock (sync)
        {
            if (closed)
                return;
            try { update(metadata); metadata.MetadataWarning = MetadataError; ResearchStore.WriteJson(Path.Combine(DirectoryPath, "session.json"), metadata); }
            catch (Exception ex) { MetadataError = "metadata persistence failed: " + ex.Message; }
        }
    }

    /// <summary>
    /// Only stores the message; it reaches disk with the next UpdateMetadata call.
    /// </summary>
    public void ReportMetadataError(string message)
    {
        lock (sync)
            MetadataError = message;
    }

    public void Record(string kind, object? detail)
    {
        lock (sync)
        {
            // Once Error is set, every later record is silently dropped, so one write failure or
            // the size cap ends the trace.
            if (closed || Error is not null) return;
            try
            {
                // The cap is 512 MiB (536,870,912 bytes) of stream position, checked before each
                // write, so the line that crosses it is still written.
                if (writer.BaseStream.Position >= 512L * 1024 * 1024)
                {
                    Error = "session event cap reached";
                    writer.Flush();
                    return;
                }
                // mono_ms comes from a Stopwatch started at construction, so event order and
                // spacing survive wall-clock changes; utc uses the round-trip "O" format.
                writer.WriteLine(json.Serialize(new { utc = DateTime.UtcNow.ToString("O"), mono_ms = clock.ElapsedMilliseconds, kind, detail }));
            }
            catch (Exception ex) { Error = "trace write failed: " + ex.Message; }
        }
    }

    public void Flush()
    {
        lock (sync)
        {
            if (closed) return;
            // A flush failure sets Error, which also stops all further records.
            try { writer.Flush(); }
            catch (Exception ex) { Error = ex.Message; }
        }
    }

    /// <summary>
    /// The metadata update must run before closed is set, because UpdateMetadata returns early once
    /// closed. The nested lock is allowed because Monitor locks are reentrant. Disposing the lease
    /// removes the .active marker.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (closed) return;
            try { writer.Dispose(); }
            catch (Exception ex) { Error = ex.Message; }
            finally { UpdateMetadata(c => { c.ClosedUtc = DateTime.UtcNow.ToString("O"); c.TraceError = Error; }); closed = true; lease.Dispose(); }
        }
    }
}

/// <summary>Transport wrapper that records payloads (with sensitive bytes blanked) and transport outcome for offline diagnostics.</summary>
public sealed class TraceTransport(IRp1210Transport inner, SessionLog log) : IRp1210Transport, IDisposable
{
    /// <summary>
    /// Receives the raw, unredacted send buffer before it is logged; IdentityRx does the same for
    /// non-empty reads.
    /// </summary>
    public Action<byte[], short>? IdentityTx;
    public Action<byte[]>? IdentityRx;
    /// <summary>
    /// These callbacks can stop an operation only by throwing. Inside the wrapped calls, that
    /// exception is logged as the matching error kind and then rethrown.
    /// </summary>
    public Action? IdentificationCancellationCheck;
    public Action? BackupCancellationCheck;
    void CheckCancellation() { IdentificationCancellationCheck?.Invoke(); BackupCancellationCheck?.Invoke(); }
    /// <summary>
    /// Empty-read limit: 60 s of consecutive null or empty reads. The transaction limit of 300 s is
    /// measured from the last send, or from the first read if no send restarted the timer.
    /// </summary>
    public int EmptyReadDeadlineMs { get; set; } = 60_000;
    public int TransactionDeadlineMs { get; set; } = 300_000;
    readonly Stopwatch emptyTimer = new();
    readonly Stopwatch responseTimer = new();
    public short nClientID => inner.nClientID;
    public short MaxBufferSize { get => inner.MaxBufferSize; set => inner.MaxBufferSize = value; }

    public void RP1210_ClientConnect(short id, StringBuilder protocol, int tx, int rx, short packetizing)
    {
        CheckCancellation();
        log.Record("connect_start", new { id, protocol = protocol.ToString(), tx, rx, packetizing });
        // Cancellation is checked after the inner connect succeeds, so a cancel at that point
        // still throws and is logged as connect_error even though the link is up.
        try { inner.RP1210_ClientConnect(id, protocol, tx, rx, packetizing); log.Record("connect_end", new { client = nClientID }); CheckCancellation(); }
        catch (Exception ex) { log.Record("connect_error", new { ex.Message }); throw; }
    }

    public RP1210_Returns RP1210_ClientDisconnect()
    {
        // The client id is read before the inner disconnect, and both outcome records use that
        // value.
        var client = nClientID;
        try { var r = inner.RP1210_ClientDisconnect(); log.Record("disconnect", new { client, result = (short)r }); return r; }
        catch (Exception ex) { log.Record("disconnect_error", new { client, ex.Message }); throw; }
    }

    public RP1210_Returns RP1210_SendMessage(byte[] data, short size, short notify, short blocking)
    {
        CheckCancellation();
        // Each send starts a fresh transaction window and clears any running inactivity count.
        responseTimer.Restart();
        emptyTimer.Reset();
        IdentityTx?.Invoke(data, size);
        log.Record("send_start", new { client = nClientID, size, notify, blocking, identityLike = IsPii(data, size, false), payloadBase64 = RedactedPayloadBase64(data, size, false) });
        try { var r = inner.RP1210_SendMessage(data, size, notify, blocking); log.Record("send_end", new { result = (short)r }); CheckCancellation(); return r; }
        catch (Exception ex) { log.Record("send_error", new { ex.Message }); throw; }
    }

    public byte[]? RP1210_ReadMessage(short blocking)
        => Read(() => inner.RP1210_ReadMessage(blocking));

    public byte[]? RP1210_ReadMessage_Vin(short blocking, byte[] buffer, short size)
        => Read(() => inner.RP1210_ReadMessage_Vin(blocking, buffer, size));

    byte[]? Read(Func<byte[]?> read)
    {
        try
        {
            // Covers reads with no preceding send: the transaction window then starts at the first
            // read.
            if (!responseTimer.IsRunning) responseTimer.Start();
            // The deadline is checked both before and after the inner read, so a blocking read
            // that overruns is reported as soon as it returns.
            CheckCancellation(); EnsureTransactionDeadline();
            var data = read(); CheckCancellation(); EnsureTransactionDeadline();
            // A non-empty read resets the inactivity timer. An empty or null read starts it if it
            // is not running and throws once it reaches EmptyReadDeadlineMs. That timeout is
            // logged as read_error like any other failure.
            if (data is { Length: > 0 }) { emptyTimer.Reset(); IdentityRx?.Invoke(data); log.Record("read_end", new { client = nClientID, size = data.Length, identityLike = IsPii(data, data.Length, true), payloadBase64 = RedactedPayloadBase64(data, data.Length, true) }); }
            else
            {
                if (!emptyTimer.IsRunning) emptyTimer.Start();
                if (emptyTimer.ElapsedMilliseconds >= EmptyReadDeadlineMs)
                    throw new TimeoutException("Transport returned no response for the configured inactivity deadline");
            }
            return data;
        }
        catch (Exception ex) { log.Record("read_error", new { ex.Message }); throw; }
    }

    void EnsureTransactionDeadline()
    {
        if (responseTimer.ElapsedMilliseconds >= TransactionDeadlineMs)
            throw new TimeoutException("Transaction exceeded the configured wall-clock deadline");
    }

    public void RP1210_SendCommand(RP1210_Commands command, byte[] data, short size)
    {
        CheckCancellation();
        // Command payloads are logged in full, without redaction.
        log.Record("client_command_start", new { client = nClientID, command = (short)command, size, payloadBase64 = ToB64(data, size) });
        try { inner.RP1210_SendCommand(command, data, size); log.Record("client_command_end", new { ok = true }); CheckCancellation(); }
        catch (Exception ex) { log.Record("client_command_error", new { ex.Message }); throw; }
    }

    /// <summary>
    /// Received frames carry four leading bytes, so the check starts at offset 4 instead of 0. A
    /// frame matches when the byte at that offset is one of four listed values and is followed by
    /// 0xFF then 0x00; for example, a send starting DD FF 00 matches.
    /// </summary>
    static bool LooksLikeIdentity(byte[]? data, int size, bool hasResponseMask)
    {
        int logicalLength = Math.Max(0, Math.Min(size, data?.Length ?? 0));
        int commandOffset = hasResponseMask ? 4 : 0;
        if (logicalLength < commandOffset + 3) return false;
        if (data![commandOffset + 1] != 0xFF || data[commandOffset + 2] != 0) return false;
        var command = data[commandOffset];
        return command is 0xDD or 0xDE or 0xE6 or 0xE7;
    }

    /// <summary>
    /// For identity-like frames, the byte at 10 (receive) or 6 (send) decides the result: 0x7E with
    /// at least 37 bytes for receives, or 0x79–0x7B with at least 22 bytes for sends. Other frames
    /// match when byte 11 (receive) or 6 (send) is 0x27 or 0x67 and at least two bytes are present
    /// from that offset.
    /// </summary>
    static bool IsPii(byte[]? data, int size, bool hasResponseMask)
    {
        if (data is null) return false;
        int logicalLength = Math.Max(0, Math.Min(size, data.Length));
        int offset = hasResponseMask ? 11 : 6;
        if (LooksLikeIdentity(data, logicalLength, hasResponseMask))
        {
            offset = hasResponseMask ? 10 : 6;
            if (logicalLength <= offset) return false;
            var command = data[offset];
            if (hasResponseMask && command == 0x7E) return logicalLength >= offset + 27;
            if (!hasResponseMask && command is 0x79 or 0x7A or 0x7B) return logicalLength >= offset + 16;
            return false;
        }
        return logicalLength >= offset + 2 && data[offset] is 0x27 or 0x67;
    }
    /// <summary>
    /// Identity frames have 12 bytes zeroed from index 25 (receive) or 8 bytes from index 14
    /// (send), which fits inside each minimum length. Other matches keep two bytes after the
    /// command and zero the rest; for example, a 20-byte send with 0x27 at index 6 keeps bytes 0–7
    /// and zeroes bytes 8–19.
    /// </summary>
    static string? RedactedPayloadBase64(byte[]? data, int size, bool hasResponseMask)
    {
        if (data is null) return null;
        int logicalLength = Math.Max(0, Math.Min(size, data.Length));
        if (!IsPii(data, size, hasResponseMask))
            return Convert.ToBase64String(data, 0, logicalLength);
        // Redaction works on a copy, so the caller's buffer and the data returned to the caller
        // are unchanged.
        var copy = new byte[logicalLength]; Array.Copy(data, copy, logicalLength);
        if (LooksLikeIdentity(data, logicalLength, hasResponseMask))
        {
            int recordOffset = hasResponseMask ? 10 : 6;
            Array.Clear(copy, recordOffset + (hasResponseMask ? 15 : 8), hasResponseMask ? 12 : 8);
        }
        else
        {
            int commandOffset = hasResponseMask ? 11 : 6;
            Array.Clear(copy, commandOffset + 2, logicalLength - commandOffset - 2);
        }
        return Convert.ToBase64String(copy);
    }
    static string? ToB64(byte[]? data, int size) => data is null ? null : Convert.ToBase64String(data, 0, Math.Max(0, Math.Min(size, data.Length)));

    /// <summary>
    /// The log record and flush run even if the inner Dispose throws. A second call returns
    /// immediately.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { inner.Dispose(); }
        finally { log.Record("transport_disposed", new { closed = false }); log.Flush(); }
    }
    bool disposed;
}
