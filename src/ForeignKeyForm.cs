/*
 * Collects the parts of a foreign-key constraint in a modal dialog and turns them into one ALTER
 * TABLE statement for the caller to run. Every control's change event leads to UpdatePreview,
 * which calls BuildSql and shows either the statement or a hint, so the preview and the final
 * result come from the same code. Choosing a referenced table starts an asynchronous column load
 * through the provider, which then refreshes the preview. The OK button runs BuildSql once more
 * and only stores the result in Sql and closes the dialog when the selection is complete.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MySQLFront.Database;
using SqlText = MySQLFront.Database.Sql;

namespace MySQLFront;

/// <summary>
/// Dialog tworzenia klucza obcego (ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY).
/// Podgląd SQL aktualizuje się na żywo.
/// </summary>
public sealed class ForeignKeyForm : LocalizedForm
{
    /// <summary>
    /// Used only to load the referenced table's columns. The single schema below is used for both
    /// the edited and the referenced table, so the constraint always points within one schema.
    /// </summary>
    private readonly DatabaseProvider _provider;
    private readonly string _schema;
    private readonly string _table;
    private readonly TextBox _name = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly CheckedListBox _columns = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
    private readonly ComboBox _refTable = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    private readonly CheckedListBox _refColumns = new() { BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true };
    private readonly ComboBox _onUpdate = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    private readonly ComboBox _onDelete = new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    private readonly TextBox _preview = new() { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Vertical };

    /// <summary>
    /// Stays empty unless OK passes validation, so callers should read it only after the dialog
    /// returns DialogResult.OK.
    /// </summary>
    public string Sql { get; private set; } = "";

    /// <summary>The column load of the latest referenced-table choice.</summary>
    private Task _refLoad = Task.CompletedTask;

    public ForeignKeyForm(DatabaseProvider provider, string schema, string table,
        IEnumerable<ColumnMeta> columns, IEnumerable<string> tables)
    {
        _provider = provider;
        _schema = schema;
        _table = table;

        Text = $"Nowy klucz obcy — {schema}.{table}";
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 520);

        Controls.Add(new Label { Text = "Nazwa ograniczenia:", AutoSize = true, Location = new Point(16, 20) });
        _name.Location = new Point(160, 17);
        _name.Width = 384;
        // The default name is fk_ followed by the table, so table orders gives fk_orders.
        _name.Text = $"fk_{table}";
        _name.TextChanged += (_, _) => UpdatePreview();
        Controls.Add(_name);

        Controls.Add(new Label { Text = "Kolumny tej tabeli:", AutoSize = true, Location = new Point(16, 56) });
        _columns.Location = new Point(16, 78);
        _columns.Size = new Size(256, 140);
        foreach (var c in columns)
            _columns.Items.Add(c.Name);
        // ItemCheck fires before the item's checked state changes, so the preview update is
        // deferred with BeginInvoke. Calling UpdatePreview directly would read CheckedItems
        // without the click just made.
        _columns.ItemCheck += (_, _) => BeginInvoke(UpdatePreview);
        Controls.Add(_columns);

        Controls.Add(new Label { Text = "Tabela nadrzędna:", AutoSize = true, Location = new Point(288, 56) });
        _refTable.Location = new Point(288, 78);
        _refTable.Width = 256;
        // The edited table is left out of the parent list, compared case-insensitively, so Orders
        // is skipped when editing orders.
        foreach (var t in tables.Where(t => !string.Equals(t, table, StringComparison.OrdinalIgnoreCase)))
            _refTable.Items.Add(t);
        _refTable.SelectedIndexChanged += async (_, _) => await (_refLoad = LoadRefColumnsAsync(_refLoad));
        Controls.Add(_refTable);

        Controls.Add(new Label { Text = "Kolumny nadrzędne:", AutoSize = true, Location = new Point(288, 110) });
        _refColumns.Location = new Point(288, 132);
        _refColumns.Size = new Size(256, 86);
        _refColumns.ItemCheck += (_, _) => BeginInvoke(UpdatePreview);
        Controls.Add(_refColumns);

        Controls.Add(new Label { Text = "ON UPDATE:", AutoSize = true, Location = new Point(16, 234) });
        Controls.Add(new Label { Text = "ON DELETE:", AutoSize = true, Location = new Point(288, 234) });
        foreach (var combo in new[] { _onUpdate, _onDelete })
        {
            combo.Items.AddRange(["RESTRICT", "CASCADE", "SET NULL", "NO ACTION"]);
            // Both actions default to RESTRICT, the first item.
            combo.SelectedIndex = 0;
            combo.Width = 160;
            combo.SelectedIndexChanged += (_, _) => UpdatePreview();
        }
        _onUpdate.Location = new Point(112, 231);
        _onDelete.Location = new Point(384, 231);
        Controls.Add(_onUpdate);
        Controls.Add(_onDelete);

        Controls.Add(new Label { Text = "SQL do wykonania:", AutoSize = true, Location = new Point(16, 268) });
        _preview.Location = new Point(16, 290);
        _preview.Size = new Size(528, 160);
        _preview.Font = new Font("Consolas", 9f);
        Controls.Add(_preview);

        // The OK button has no DialogResult of its own, so the dialog stays open until the click
        // handler sets one after validation.
        var ok = new Button { Text = "Utwórz", Width = 100, Height = 30, Location = new Point(332, 470) };
        ok.Click += (_, _) =>
        {
            var sql = BuildSql();
            if (sql.Length == 0)
            {
                UiMessageBox.Show(this, "Zaznacz kolumny tej tabeli, tabelę nadrzędną i tyle samo kolumn nadrzędnych.",
                    "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Sql = sql;
            DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(448, 470) };
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(ok);
        Controls.Add(cancel);

        // Runs once after all controls exist, and with nothing checked yet it shows the hint text.
        UpdatePreview();
    }

    /// <summary>Wczytuje kolumny wybranej tabeli nadrzędnej.</summary>
    private async Task LoadRefColumnsAsync(Task previous)
    {
        // A load for an earlier choice shares the connection, so it ends first. Clearing after it
        // means that neither its columns nor a failed load or an empty selection leave anything,
        // or any checks, from a previously chosen table.
        await previous;
        _refColumns.Items.Clear();
        if (_refTable.SelectedItem is not string refTable)
        {
            return;
        }

        try
        {
            foreach (var c in await _provider.GetColumnsAsync(_schema, refTable))
                _refColumns.Items.Add(c.Name);
        }
        catch (Exception ex)
        {
            UiMessageBox.Show(this, ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // Runs even after an error, so the preview drops any statement built from the old parent
        // columns.
        UpdatePreview();
    }

    /// <summary>Podgląd instrukcji SQL w czasie rzeczywistym.</summary>
    private void UpdatePreview()
    {
        _preview.Text = BuildSql() is { Length: > 0 } sql
            ? sql
            : "(zaznacz kolumny tej tabeli, tabelę nadrzędną i tyle samo kolumn nadrzędnych)";
    }

    /// <summary>
    /// Składa instrukcję <c>ALTER TABLE ... ADD CONSTRAINT ... FOREIGN KEY</c>.
    /// Zwraca pusty ciąg, gdy wybór jest niekompletny.
    /// </summary>
    private string BuildSql()
    {
        var name = _name.Text.Trim();
        var columns = _columns.CheckedItems.Cast<string>().ToList();
        var refColumns = _refColumns.CheckedItems.Cast<string>().ToList();
        // All four conditions must hold. For example, checking two local columns and one parent
        // column fails the count test and yields the empty string.
        if (name.Length == 0 || columns.Count == 0 || refColumns.Count != columns.Count ||
            _refTable.SelectedItem is not string refTable)
        {
            return "";
        }

        // Columns pair by position in CheckedItems order, which follows list order rather than
        // click order. Checking a and b locally and x and y in the parent gives FOREIGN KEY (a, b)
        // REFERENCES (x, y). Names go through EscapeId, while the ON UPDATE and ON DELETE words
        // are inserted as they are from the fixed combo lists.
        return $"ALTER TABLE {SqlText.Qualified(_schema, _table)}\n" +
               $"  ADD CONSTRAINT {SqlText.EscapeId(name)}\n" +
               $"  FOREIGN KEY ({string.Join(", ", columns.Select(SqlText.EscapeId))})\n" +
               $"  REFERENCES {SqlText.Qualified(_schema, refTable)} ({string.Join(", ", refColumns.Select(SqlText.EscapeId))})\n" +
               $"  ON UPDATE {_onUpdate.SelectedItem} ON DELETE {_onDelete.SelectedItem}";
    }
}
