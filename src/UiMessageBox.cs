/*
 * Message box whose text and caption go through UiLanguage.T, so messages written in Polish show
 * in the chosen language.
 */
namespace MySQLFront;

internal static class UiMessageBox
{
    public static DialogResult Show(IWin32Window? owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => MessageBox.Show(owner, UiLanguage.T(text), UiLanguage.T(caption), buttons, icon);

    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => MessageBox.Show(UiLanguage.T(text), UiLanguage.T(caption), buttons, icon);
}
