/*
 * Shows a small fixed dialog that asks for a new database name and a character set. The caller
 * reads DatabaseName and Charset after ShowDialog returns OK.
 */
namespace MySQLFront;

/// <summary>Dialog tworzenia bazy danych z wyborem zestawu znaków.</summary>
public sealed class CreateDatabaseForm : LocalizedForm
{
    /// <summary>
    /// Both values are read from the controls and trimmed on each access, so they reflect whatever
    /// is typed at the moment the caller asks.
    /// </summary>
    public string DatabaseName => _name.Text.Trim();
    public string Charset => _charset.Text.Trim();

    private readonly TextBox _name = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly ComboBox _charset = new() { DropDownStyle = ComboBoxStyle.DropDown, FlatStyle = FlatStyle.Flat };

    public CreateDatabaseForm()
    {
        Text = "Nowa baza danych";
        Font = new Font("Segoe UI", 9);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(360, 150);

        Controls.Add(new Label { Text = "Nazwa bazy:", AutoSize = true, Location = new Point(16, 20) });
        _name.Location = new Point(140, 17);
        _name.Width = 204;
        Controls.Add(_name);

        Controls.Add(new Label { Text = "Zestaw znaków:", AutoSize = true, Location = new Point(16, 56) });
        // utf8mb4 is preselected, and the editable drop-down also accepts a name typed outside the
        // list.
        _charset.Items.AddRange(new object[] { "utf8mb4", "utf8", "latin1", "latin2", "cp1250" });
        _charset.SelectedIndex = 0;
        _charset.Location = new Point(140, 53);
        _charset.Width = 204;
        Controls.Add(_charset);

        // Both buttons carry DialogResult values, so either click closes the dialog without a
        // handler. OK closes it whatever the fields contain.
        var ok = new Button { Text = "Utwórz", DialogResult = DialogResult.OK, Width = 100, Height = 30, Location = new Point(148, 100) };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(254, 100) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);
    }
}
