using System;
using System.Globalization;
using System.IO;

namespace MelviRo.Standalone.Capture;

/// <summary>
/// Reads a native capture session folder: its recovery journal (state, start time) and the raw
/// capture log beside it.
/// </summary>
public static class RecorderCore
{
    /// <summary>
    /// Throws when the folder holds no journal or the journal cannot be read. The start time falls
    /// back to the folder's creation time when the journal's text does not parse.
    /// </summary>
    public static SessionInfo ReadSession(string directory)
    {
        var full = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        var journalPath = Path.Combine(full, Resources.UiText.DQ());
        var journal = ResearchStore.ReadJson<RecoveryJournal>(journalPath);
        if (journal == null) throw new InvalidDataException(journalPath);
        DateTime started;
        if (!DateTime.TryParse(journal.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out started))
            started = Directory.GetCreationTimeUtc(full);
        return new SessionInfo
        {
            DirectoryPath = full,
            LogPath = Path.Combine(full, Resources.UiText.DY()),
            JournalPath = journalPath,
            StartedUtc = started,
            State = journal.State
        };
    }

    public static LogStatus GetLogStatus(SessionInfo session)
    {
        var log = new FileInfo(session.LogPath);
        return new LogStatus { Exists = log.Exists, Bytes = log.Exists ? log.Length : 0, State = session.State };
    }
}
