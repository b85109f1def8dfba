/*
 * Holds the texts, levels and flags that GetButtonState picks; Nhan has no initializer, so it
 * stays null unless a branch assigns it.
 */
using UiText = Resources.UiText;

namespace Rendering;

internal sealed class DialogModel
{
    public bool HienKhoi;
    public string Nhan;
    public MessageLevel MucNhan;
    public double NenNhan;
    public string Dong = UiText.Empty2();
    public MessageLevel MucDong;
    public string CancelText = UiText.Empty2();
    public bool CapLai;
}
