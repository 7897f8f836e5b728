/*
 * Builds one ALTER TABLE ... ADD statement from an index name, an index kind, the checked columns
 * and, for VECTOR only, the M and distance options. Every input control's change event calls
 * UpdatePreview, which rebuilds the text through BuildSql and shows it read-only. The create
 * button calls BuildSql again and, only when the result is non-empty, stores it in Sql and closes
 * the dialog with OK. The schema and table are fixed at construction and appear qualified in the
 * statement.
 */
using System.Drawing;
using System.Windows.Forms;
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>Nowy indeks dla tabeli — w tym VECTOR (opcja na serwerach z obsługą).</summary>
public sealed class IndexForm : LocalizedForm
{
    private readonly TextBox _name = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    private readonly CheckedListBox _columns = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
    /// <summary>
    /// M is kept within 3 to 200, with a default of 6, and is written into the statement only for
    /// the VECTOR kind.
    /// </summary>
    private readonly NumericUpDown _vectorM = new() { Minimum = 3, Maximum = 200, Value = 6, Width = 70 };
    private readonly ComboBox _distance = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly Label _vectorLabel = new() { Text = "VECTOR: M / odległość:", AutoSize = true };
    private readonly TextBox _preview = new() { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Vertical };
    private readonly string _schema;
    private readonly string _table;

    /// <summary>Wygenerowana instrukcja SQL dla nowego indeksu.</summary>
    public string Sql { get; private set; } = "";

    /// <summary>
    /// Unless supportsVectors is true, VECTOR never enters the kind list, so UpdatePreview keeps
    /// the vector controls disabled.
    /// </summary>
    public IndexForm(string schema, string table, IEnumerable<ColumnMeta> columns, bool supportsVectors = false)
    {
        _schema = schema;
        _table = table;
        Text = "Nowy indeks — " + schema + "." + table;
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 470);

        Controls.Add(new Label { Text = "Nazwa indeksu:", AutoSize = true, Location = new Point(16, 20) });
        _name.Location = new Point(140, 17);
        _name.Width = 300;
        _name.TextChanged += (_, _) => UpdatePreview();
        Controls.Add(_name);

        Controls.Add(new Label { Text = "Rodzaj:", AutoSize = true, Location = new Point(16, 56) });
        _kind.Items.AddRange(new object[] { "INDEX", "UNIQUE", "FULLTEXT", "SPATIAL" });
        if (supportsVectors)
            _kind.Items.Add("VECTOR");
        // The default is set before the handler is attached, so it does not trigger a preview; the
        // call at the end of the constructor covers that.
        _kind.SelectedIndex = 0;
        _kind.Location = new Point(140, 53);
        _kind.Width = 300;
        _kind.SelectedIndexChanged += (_, _) => UpdatePreview();
        Controls.Add(_kind);

        Controls.Add(new Label { Text = "Kolumny (kolejność zaznaczania):", AutoSize = true, Location = new Point(16, 90) });
        _columns.Location = new Point(16, 112);
        _columns.Size = new Size(424, 150);
        foreach (var column in columns)
            _columns.Items.Add(column.Name);
        // ItemCheck uruchamiany jest PRZED zmianą stanu zaznaczenia — podgląd odświeżamy dopiero po zmianie.
        _columns.ItemCheck += (_, _) => BeginInvoke(UpdatePreview);
        Controls.Add(_columns);

        _vectorLabel.Location = new Point(16, 274);
        Controls.Add(_vectorLabel);
        _vectorM.Location = new Point(190, 270);
        _vectorM.ValueChanged += (_, _) => UpdatePreview();
        Controls.Add(_vectorM);
        _distance.Items.AddRange(new object[] { "euclidean", "cosine" });
        _distance.SelectedIndex = 0;
        _distance.Location = new Point(270, 270);
        _distance.SelectedIndexChanged += (_, _) => UpdatePreview();
        Controls.Add(_distance);

        Controls.Add(new Label { Text = "SQL do wykonania:", AutoSize = true, Location = new Point(16, 310) });
        _preview.Location = new Point(16, 332);
        _preview.Size = new Size(424, 74);
        _preview.Font = new Font("Consolas", 9F);
        Controls.Add(_preview);

        var create = new Button { Text = "Utwórz", Width = 100, Height = 30, Location = new Point(232, 422) };
        create.Click += (_, _) =>
        {
            var sql = BuildSql();
            // An empty result means the trimmed name is blank or no column is checked, and the
            // dialog stays open.
            if (string.IsNullOrEmpty(sql))
            {
                UiMessageBox.Show(this, "Podaj nazwę indeksu i zaznacz przynajmniej jedną kolumnę.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Sql is assigned only here, so a cancelled dialog leaves it as an empty string.
            Sql = sql;
            DialogResult = DialogResult.OK;
        };
        // Its DialogResult closes the form without any handler, and CancelButton also maps Escape
        // to it.
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(348, 422) };
        AcceptButton = create;
        CancelButton = cancel;
        Controls.Add(create);
        Controls.Add(cancel);
        // This syncs the preview and the enabled state of the vector controls with the default
        // values.
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The match ignores case, while BuildSql compares exactly; both agree because the list
        // items are uppercase.
        var vector = string.Equals(_kind.SelectedItem as string, "VECTOR", StringComparison.OrdinalIgnoreCase);
        _vectorM.Enabled = _distance.Enabled = _vectorLabel.Enabled = vector;
        var sql = BuildSql();
        _preview.Text = sql is { Length: > 0 } ? sql : "(uzupełnij nazwę i kolumny)";
    }

    private string BuildSql()
    {
        var name = _name.Text.Trim();
        // The cast holds because only column name strings were put into the list.
        var columns = _columns.CheckedItems.Cast<string>().ToList();
        if (name.Length == 0 || columns.Count == 0)
            return "";
        var kind = _kind.SelectedItem as string ?? "INDEX";
        // For example, "INDEX" stays "INDEX" but "UNIQUE" becomes "UNIQUE INDEX".
        var kindSql = kind == "INDEX" ? "INDEX" : $"{kind} INDEX";
        // With M 6 and cosine selected, this appends " M=6 DISTANCE=cosine" after the column list.
        var vectorOptions = kind == "VECTOR"
            ? $" M={(int)_vectorM.Value} DISTANCE={_distance.SelectedItem as string ?? "euclidean"}"
            : "";
        // The full Database.Sql prefix is needed because this form's own Sql property hides that
        // name; for example, UNIQUE on columns a and b gives ADD UNIQUE INDEX followed by the
        // escaped name and the escaped column list "(a, b)".
        return $"ALTER TABLE {Database.Sql.Qualified(_schema, _table)} " +
               $"ADD {kindSql} {Database.Sql.EscapeId(name)} ({string.Join(", ", columns.Select(Database.Sql.EscapeId))}){vectorOptions}";
    }
}
