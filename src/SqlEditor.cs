/*
 * The SQL editor: a multi-line text box without wrapping, with both scroll bars, Tab typed into
 * the text and no length limit; not auto-sized, so a new font does not shrink it to one line.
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
        AutoSize = false;
    }
}
