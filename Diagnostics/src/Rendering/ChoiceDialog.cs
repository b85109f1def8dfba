/*
 * Holds the texts BuildChoice fills in for a two-title dialog: CanhBao, Tieu0, Tieu1, the two
 * subtitles, and Chon, which is 0 or 1.
 */
using UiText = Resources.UiText;

namespace Rendering;

internal sealed class ChoiceDialog
{
    public int Chon;
    public string CanhBao = UiText.Empty2();
    public string Tieu0 = UiText.Empty2();
    public string Tieu1 = UiText.Empty2();
    public string SubtitleFirst = UiText.Empty2();
    public string SubtitleSecond = UiText.Empty2();
}
