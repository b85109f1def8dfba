/*
 * Data holders for a standalone capture session: configuration candidates, session and log state,
 * restore outcomes, and a recovery journal listing the keys it owns. Apart from
 * ConfigCandidate.ToString they hold no behaviour.
 */
using System;
using System.Collections.Generic;

namespace MelviRo.Standalone.Capture;

public sealed class ConfigCandidate
{
    public string ConfigPath { get; set; }
    public string Label { get; set; }
    public string ConfigPathEvidence { get; set; }
    public string Status { get; set; }
    public bool Supported { get; set; }
    /// <summary>
    /// The result is the label, then the separator text, then the status; a null label or status
    /// adds nothing, because string concatenation treats null as empty.
    /// </summary>
    public override string ToString() => Label + Resources.UiText.StatusSeparator() + Status;
}

public sealed class SessionInfo
{
    public string DirectoryPath { get; set; }
    public string LogPath { get; set; }
    public string JournalPath { get; set; }
    public DateTime StartedUtc { get; set; }
    public string State { get; set; }
}

public sealed class RestoreResult
{
    public bool Restored { get; set; }
    public bool Conflict { get; set; }
    public string Message { get; set; }
    /// <summary>
    /// This is nullable, so a restore result can exist with no session attached.
    /// </summary>
    public SessionInfo? Session { get; set; }
}

public sealed class LogStatus
{
    public bool Exists { get; set; }
    public long Bytes { get; set; }
    public bool AtLimit { get; set; }
    public string State { get; set; }
}

public sealed class OwnedKey
{
    /// <summary>
    /// Existed records whether the key was present before; OriginalLine and AppliedLine keep its
    /// line before and after the change.
    /// </summary>
    public string? Key { get; set; }
    public bool Existed { get; set; }
    public string OriginalLine { get; set; }
    public string AppliedLine { get; set; }
}

public sealed class RecoveryJournal
{
    public int Version { get; set; }
    public string SessionId { get; set; }
    public string ConfigPath { get; set; }
    public string AdapterLabel { get; set; }
    /// <summary>
    /// StartedUtc is a string here, unlike the DateTime in SessionInfo, so any parsing happens
    /// outside this class.
    /// </summary>
    public string StartedUtc { get; set; }
    public string OriginalSha256 { get; set; }
    public string AppliedSha256 { get; set; }
    public List<OwnedKey> Keys { get; set; }
    public string State { get; set; }
    public string? LastError { get; set; }
}
