namespace MelviRo.FlashEngine;

/// <summary>
/// What the window offers a flash engine: a folder for its output and the questions and notices it
/// must put to the user. The engine calls these from its own thread; the window marshals each to
/// its UI thread and waits for the answer.
/// </summary>
public interface IFlashHost
{
    /// <summary>The folder where the current session writes its logs and backups.</summary>
    string OutputDirectory { get; }

    /// <summary>Shows a progress or state line to the user.</summary>
    void Notify(string message);

    /// <summary>Asks the user to cycle the ignition key; true when they confirm.</summary>
    bool ConfirmCycleKey(string message);

    /// <summary>Turns the window's recovery option on or off.</summary>
    void SetRecoveryMode(bool enabled);

    /// <summary>Asks for a file to save to, with a dialog filter; null when cancelled.</summary>
    string ChooseSaveFile(string filter);
}
