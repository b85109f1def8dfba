/*
 * Holds a menu item's label, a callback that decides whether it is enabled, and the action run
 * when it is chosen.
 */
using System;

namespace MelviRo.FlashUi;

public sealed class MenuEntry
{
    public string Text;
    public Func<bool> Enabled;
    public Action Run;

    public MenuEntry(string text, Func<bool> enabled, Action run)
    {
        Text = text;
        Enabled = enabled;
        Run = run;
    }
}
