/*
 * Dialog that builds a CREATE SEQUENCE statement from a name and several numeric fields, showing
 * the text live in a read-only preview box. Every editable control is wired to UpdatePreview,
 * which calls BuildSql. The Create button calls BuildSql again; only when the result is non-empty
 * does it store the result in Sql and close with OK. Callers read Sql after ShowDialog returns OK,
 * and the form never runs the statement itself.
 */
using MySQLFront.Database;
using System.Drawing;

namespace MySQLFront;

/// <summary>
/// Kreator nowej sekwencji (<c>CREATE SEQUENCE</c>).
/// </summary>
public sealed class SequenceForm : LocalizedForm
{
    private readonly string _schema;
    private readonly TextBox _name = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly NumericUpDown _start = Number(1);
    private readonly NumericUpDown _increment = Number(1);
    private readonly NumericUpDown _minValue = Number(1);
    /// <summary>
    /// MAXVALUE starts at 0 while MINVALUE starts at 1. Ticking the range box with these defaults
    /// makes BuildSql return empty until MAXVALUE is raised above MINVALUE.
    /// </summary>
    private readonly NumericUpDown _maxValue = Number(0, minimum: -9223372036854775807m);
    /// <summary>
    /// CACHE cannot go below 0; the other fields use the bounds from Number's defaults.
    /// </summary>
    private readonly NumericUpDown _cache = Number(1000, minimum: 0, maximum: 9223372036854775807m);
    private readonly CheckBox _cycle = new() { Text = "Zawijaj po osiągnięciu końca (CYCLE)", AutoSize = true };
    private readonly CheckBox _useMinMax = new() { Text = "Ogranicz zakres (MINVALUE / MAXVALUE)", AutoSize = true };
    private readonly TextBox _preview = new()
    {
        Multiline = true,
        ReadOnly = true,
        BorderStyle = BorderStyle.FixedSingle,
        ScrollBars = ScrollBars.Vertical,
        Font = new Font("Consolas", 9f),
    };

    /// <summary>Gotowe SQL-e CREATE SEQUENCE.</summary>
    public string Sql { get; private set; } = "";

    public SequenceForm(string schema)
    {
        _schema = schema;
        Text = $"Nowa sekwencja — {schema}";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(460, 420);

        // y holds the top of the next row. AddRow moves it down by 34, and the checkbox steps move
        // it by 28 or 32, so each control must be placed before y moves on.
        int y = 20;
        _name.Width = 250;
        AddRow("Nazwa sekwencji:", _name, ref y);
        AddRow("Wartość początkowa:", _start, ref y);
        AddRow("Przyrost:", _increment, ref y);
        AddRow("Bufor (CACHE):", _cache, ref y);
        _useMinMax.Location = new Point(16, y);
        Controls.Add(_useMinMax);
        y += 28;
        AddRow("MINVALUE:", _minValue, ref y);
        AddRow("MAXVALUE:", _maxValue, ref y);
        _cycle.Location = new Point(16, y);
        Controls.Add(_cycle);
        y += 32;

        Controls.Add(new Label
        {
            Text = "SQL do wykonania:",
            AutoSize = true,
            Location = new Point(16, y),
        });
        _preview.Location = new Point(16, y + 22);
        _preview.Size = new Size(424, 66);
        Controls.Add(_preview);

        // Create has no DialogResult of its own. It closes the dialog only after BuildSql
        // succeeds, so an empty result keeps the dialog open.
        Button create = new() { Text = "Utwórz", Width = 100, Height = 30, Location = new Point(232, 372) };
        create.Click += (_, _) =>
        {
            string sql = BuildSql();
            // An empty string covers both a blank name and, when the range box is ticked, an
            // inconsistent range; both cases show the same message.
            if (string.IsNullOrEmpty(sql))
            {
                UiMessageBox.Show(this, "Podaj nazwę sekwencji.", "MySQLFront",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Sql = sql;
            DialogResult = DialogResult.OK;
        };
        Button cancel = new() { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(348, 372) };
        AcceptButton = create;
        CancelButton = cancel;
        Controls.Add(create);
        Controls.Add(cancel);

        // Hooks every control added so far to refresh the preview. Labels match none of the tests.
        // The read-only preview box is skipped so that writing its text does not start another
        // refresh.
        foreach (Control control in Controls)
        {
            if (control is TextBox box && !box.ReadOnly)
                box.TextChanged += (_, _) => UpdatePreview();
            if (control is NumericUpDown numeric)
                numeric.ValueChanged += (_, _) => UpdatePreview();
            if (control is CheckBox check)
                check.CheckedChanged += (_, _) => UpdatePreview();
        }
        // This second handler on _useMinMax only toggles the two bound fields; the loop above
        // already attached the preview refresh to it.
        _useMinMax.CheckedChanged += (_, _) =>
        {
            _minValue.Enabled = _useMinMax.Checked;
            _maxValue.Enabled = _useMinMax.Checked;
        };
        // Both bound fields start disabled because the box starts unticked and its handler has not
        // run yet.
        _minValue.Enabled = false;
        _maxValue.Enabled = false;
        UpdatePreview();
    }

    /// <summary>
    /// In the initializer, Value is assigned after Minimum and Maximum, so it is checked against
    /// the new range; NumericUpDown throws when the value falls outside it.
    /// </summary>
    private static NumericUpDown Number(decimal value, decimal minimum = -9223372036854775807m,
        decimal maximum = 9223372036854775806m) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        Value = value,
        Width = 250,
    };

    private void UpdatePreview()
    {
        string sql = BuildSql();
        _preview.Text = string.IsNullOrEmpty(sql) ? "(podaj nazwę sekwencji)" : sql;
    }

    private string BuildSql()
    {
        string name = _name.Text.Trim();
        if (name.Length == 0) return "";
        // With bounds enabled, MINVALUE must be below MAXVALUE and START WITH must lie between
        // them. For example, min 1, max 100 and start 0 fail because 0 < 1.
        if (_useMinMax.Checked && (_maxValue.Value <= _minValue.Value
                                   || _start.Value < _minValue.Value || _start.Value > _maxValue.Value))
            return "";

        // The decimal values are cast to long, which drops any fractional part. Each clause goes
        // on its own line, indented by two spaces.
        var sql = $"CREATE SEQUENCE {Database.Sql.Qualified(_schema, name)}\n"
                  + $"  START WITH {(long)_start.Value}\n"
                  + $"  INCREMENT BY {(long)_increment.Value}";
        if (_useMinMax.Checked)
            sql += $"\n  MINVALUE {(long)_minValue.Value}\n  MAXVALUE {(long)_maxValue.Value}";
        sql += $"\n  CACHE {(long)_cache.Value}";
        // NOCYCLE is always written out when the box is unticked, so the statement names the
        // choice in both cases.
        sql += _cycle.Checked ? "\n  CYCLE" : "\n  NOCYCLE";
        return sql;
    }

    /// <summary>
    /// Labels sit at x 16, three pixels lower than their control, and controls sit at x 190. Each
    /// row takes 34 pixels, so a row at y 20 moves the next one to 54.
    /// </summary>
    private void AddRow(string label, Control control, ref int y)
    {
        Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Location = new Point(16, y + 3),
        });
        control.Location = new Point(190, y);
        Controls.Add(control);
        y += 34;
    }
}
