/*
 * The SQL editor: a multi-line text box without wrapping, with both scroll bars, Tab typed into
 * the text and no length limit. A new font lays its parent out again: Mono shrinks the box to
 * one line of that font otherwise.
 */
namespace MySQLFront;

public sealed class SqlEditor : TextBox
{
    public SqlEditor()
    {
        Multiline = true;
        WordWrap = false;
        AcceptsTab = true;
        ScrollBars = ScrollBars.Both;
        HideSelection = false;
        MaxLength = int.MaxValue;
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        Parent?.PerformLayout();
    }
}
