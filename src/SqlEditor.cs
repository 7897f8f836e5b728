/*
 * The SQL editor: a multi-line text box without wrapping, with both scroll bars, Tab typed into
 * the text and no length limit.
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
}
