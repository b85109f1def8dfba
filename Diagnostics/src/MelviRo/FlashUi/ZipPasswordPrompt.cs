/*
 * Asks for an archive password through the Override delegate when set, otherwise through a modal
 * dialog. It returns the typed text, or null when the dialog is not confirmed or the box is empty.
 */
using System;
using System.Windows.Forms;

namespace MelviRo.FlashUi;

public static class ZipPasswordPrompt
{
    public static Func<string, bool, string> Override;

    public static string Ask(IWin32Window owner, string fileName, bool wrongBefore)
    {
        if (Override != null)
        {
            return Override(fileName, wrongBefore);
        }

        using (Form form = FlashTool.PasswordDialogFactory.CreatePasswordForm(owner, fileName, wrongBefore))
        {
            // Finds the text box by name anywhere in the dialog. The form must contain it, because
            // indexing an empty result throws.
            TextBox textBox = (TextBox)form.Controls.Find(Resources.UiText.PasswordBoxName(), searchAllChildren: true)[0];
            return (form.ShowDialog(owner) == DialogResult.OK && textBox.TextLength > 0) ? textBox.Text : null;
        }
    }
}
