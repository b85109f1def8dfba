/*
 * Lets code in the same assembly call the panel's protected scrollbar recalculation.
 */
using System.Windows.Forms;

namespace Rendering
{
    internal sealed class ScrollablePanel : Panel
    {
        internal void UpdateScrollbars()
        {
            // Passing true asks the control to display scrollbars.
            AdjustFormScrollbars(true);
        }
    }
}
