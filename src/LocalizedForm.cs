/*
 * Bases of every window and of the data and structure views: when they load, their whole control
 * tree goes through UiLanguage.Apply, so the Polish texts set in the constructors appear in the
 * chosen language.
 */
namespace MySQLFront;

public class LocalizedForm : Form
{
    protected override void OnLoad(EventArgs e)
    {
        UiLanguage.Apply(this);
        base.OnLoad(e);
    }
}

public class LocalizedUserControl : UserControl
{
    protected override void OnLoad(EventArgs e)
    {
        UiLanguage.Apply(this);
        base.OnLoad(e);
    }
}
