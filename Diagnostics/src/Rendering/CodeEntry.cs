/*
 * Holds one entry of display text with a nesting level; every string field starts as
 * UiText.Empty2().
 */
using Resources;

namespace Rendering
{
    internal sealed class CodeEntry
    {
        public int Level;
        public string DongMa = UiText.Empty2();
        public string NghiaFmi = UiText.Empty2();
        public string Description = UiText.Empty2();
        public string Nhan = UiText.Empty2();
        public string DongHop = UiText.Empty2();
    }
}
