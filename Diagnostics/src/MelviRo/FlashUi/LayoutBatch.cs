/*
 * Suspends layout across a control tree and resumes it later, so a batch of changes triggers
 * layout once per container instead of once per change.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public static class LayoutBatch
{
    /// <summary>
    /// Walks the tree breadth-first from root, suspending and returning only controls that have
    /// children, in visit order. Controls that gain children after this call are not in the list.
    /// </summary>
    public static List<Control> Suspend(Control root)
    {
        List<Control> list = new List<Control>();
        Queue<Control> queue = new Queue<Control>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            Control control = queue.Dequeue();
            if (control.Controls.Count != 0)
            {
                list.Add(control);
                control.SuspendLayout();
                foreach (Control control2 in control.Controls)
                {
                    queue.Enqueue(control2);
                }
            }
        }

        return list;
    }

    public static void Resume(List<Control> list)
    {
        if (list == null)
        {
            return;
        }

        // Resumes layout in the same parent-before-child order, passing true so pending layouts
        // run. Controls disposed in the meantime are skipped.
        for (int index = 0; index < list.Count; index++)
        {
            if (!list[index].IsDisposed)
            {
                list[index].ResumeLayout(true);
            }
        }
    }
}
