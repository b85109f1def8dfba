/*
 * Carries one status row: a level, the Nhan, Value and ChiTiet texts, an optional OpenPath, and
 * the IsServerCheck, BamCapNhat and ChonAdapter flags that the builders set.
 */
using UiText = Resources.UiText;

namespace Rendering;

internal sealed class CheckResult
{
    public MessageLevel Level;
    public string Nhan            = UiText.Empty2();
    public string Value           = UiText.Empty2();
    public string ChiTiet         = UiText.Empty2();
    public string? OpenPath;
    public bool IsServerCheck;
    public bool BamCapNhat;
    public bool ChonAdapter;
}
