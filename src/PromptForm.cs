/*
 * Asks for one line of text, e.g. a new table name. The caller reads Value after OK.
 */
namespace MySQLFront;

public sealed class PromptForm : LocalizedForm
{
    private readonly TextBox _value = new() { BorderStyle = BorderStyle.FixedSingle };

    /// <summary>
    /// The text exactly as typed, not trimmed and possibly empty; checking it is left to the caller
    /// after OK.
    /// </summary>
    public string Value => _value.Text;

    public PromptForm(string title, string label, string value)
    {
        Text = title;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(400, 120);

        Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(16, 16) });
        // Starts filled with the given value, so the user edits it rather than typing from
        // scratch.
        _value.Text = value;
        _value.Location = new Point(16, 40);
        _value.Width = 368;
        Controls.Add(_value);

        // OK and Anuluj close the dialog through DialogResult alone; AcceptButton and CancelButton
        // map Enter and Esc to them.
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 100, Height = 30, Location = new Point(184, 76) };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(294, 76) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }
}
