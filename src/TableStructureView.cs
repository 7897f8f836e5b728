/*
 * Shows one table's columns, indexes and foreign keys in three read-only grids, and runs structure
 * changes against that table. Every action opens its own connection from the connection-string
 * delegate and gets a provider from DatabaseProvider.DetectAsync. After a toolbar operation or the
 * designer dialog changes the structure, all three grids are reloaded through LoadAsync, and only
 * then is StructureChanged raised. Schema and table are read-only fields set in the constructor,
 * so one instance always serves the same table.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>
/// Struktura tabeli: kolumny, indeksy i klucze obce oraz operacje DDL na indeksach i kluczach obcych.
/// </summary>
public sealed class TableStructureView : LocalizedUserControl
{
    /// <summary>
    /// The delegate is called each time a connection is opened, so every action uses the connection
    /// string current at that moment rather than one captured at construction.
    /// </summary>
    private readonly Func<string> _connectionString;
    private readonly string _schema;
    private readonly string _table;
    private readonly DataGridView _colsGrid = new();
    private readonly DataGridView _idxGrid = new();
    private readonly DataGridView _fkGrid = new();

    /// <summary>
    /// Raised only after the grids have been reloaded following a change, so a handler sees the
    /// view already up to date.
    /// </summary>
    public event EventHandler? StructureChanged;

    public TableStructureView(Func<string> connectionString, string schema, string table)
    {
        _connectionString = connectionString;
        _schema = schema;
        _table = table;
        Dock = DockStyle.Fill;

        var toolStrip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        var btnRefresh = new ToolStripButton("Odśwież") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        // As in AddOp, a failed connection or query ends in a message box, not in the handler.
        btnRefresh.Click += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { UiMessageBox.Show(this, ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        var btnDesigner = new ToolStripButton("Projektuj tabelę...") { DisplayStyle = ToolStripItemDisplayStyle.Text };
        btnDesigner.Click += async (_, _) =>
        {
            try { await OpenDesignerAsync(); }
            catch (Exception ex) { UiMessageBox.Show(this, ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        };
        // Buttons are added in this order, so the designer button appears left of refresh even
        // though refresh is created first.
        toolStrip.Items.Add(btnDesigner);
        toolStrip.Items.Add(btnRefresh);
        toolStrip.Items.Add(new ToolStripSeparator());

        // Each lambda receives the provider that AddOp creates on its own open connection, so the
        // operation runs while that connection is still open.
        AddOp(toolStrip, "Nowy indeks...", p => SchemaOps.AddIndexAsync(this, p, _schema, _table));
        AddOp(toolStrip, "Usuń indeks...", p => SchemaOps.DropIndexAsync(this, p, _schema, _table));
        AddOp(toolStrip, "Nowy klucz obcy...", p => SchemaOps.AddForeignKeyAsync(this, p, _schema, _table));
        AddOp(toolStrip, "Usuń klucz obcy...", p => SchemaOps.DropForeignKeyAsync(this, p, _schema, _table));

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 260
        };

        _colsGrid.Dock = DockStyle.Fill;
        _colsGrid.ReadOnly = true;
        _colsGrid.AllowUserToAddRows = false;
        _colsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _colsGrid.BackgroundColor = SystemColors.Window;

        _idxGrid.Dock = DockStyle.Fill;
        _idxGrid.ReadOnly = true;
        _idxGrid.AllowUserToAddRows = false;
        _idxGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _idxGrid.BackgroundColor = SystemColors.Window;

        _fkGrid.Dock = DockStyle.Fill;
        _fkGrid.ReadOnly = true;
        _fkGrid.AllowUserToAddRows = false;
        _fkGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _fkGrid.BackgroundColor = SystemColors.Window;

        var colsPane = new GroupBox { Text = "Kolumny", Dock = DockStyle.Fill };
        colsPane.Controls.Add(_colsGrid);

        var idxPane = new GroupBox { Text = "Indeksy", Dock = DockStyle.Fill };
        idxPane.Controls.Add(_idxGrid);

        var fkPane = new GroupBox { Text = "Klucze obce", Dock = DockStyle.Fill };
        fkPane.Controls.Add(_fkGrid);

        var lowerSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal
        };
        lowerSplit.Panel1.Controls.Add(idxPane);
        lowerSplit.Panel2.Controls.Add(fkPane);

        split.Panel1.Controls.Add(colsPane);
        split.Panel2.Controls.Add(lowerSplit);
        Controls.Add(split);
        // The tool strip is added after the split container, and WinForms docks the last-added
        // control first. As a result, the strip takes the top edge and the filled split container
        // gets the remaining space.
        Controls.Add(toolStrip);
    }

    /// <summary>
    /// Wraps one schema operation in a toolbar button whose click handler owns the connection, the
    /// reload, the event and the error report. The operation's bool result decides whether anything
    /// after it runs.
    /// </summary>
    private void AddOp(ToolStrip strip, string text, Func<DatabaseProvider, Task<bool>> operation)
    {
        var button = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text };
        button.Click += async (_, _) =>
        {
            try
            {
                using var conn = new MySqlConnector.MySqlConnection(_connectionString());
                await conn.OpenAsync();
                var provider = await DatabaseProvider.DetectAsync(conn);
                var changed = await operation(provider);
                // A false result skips both the reload and the StructureChanged event.
                if (!changed)
                {
                    return;
                }
                // LoadAsync opens a second connection while this one is still in scope. If the
                // reload throws, the message box below shows the error and StructureChanged is not
                // raised.
                await LoadAsync();
                StructureChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Any exception from opening, detection, the operation or the reload ends here,
                // with its message shown to the user.
                UiMessageBox.Show(this, ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
        strip.Items.Add(button);
    }

    /// <summary>
    /// Rebuilds all three grids from fresh queries, replacing each grid's DataSource with a new
    /// DataTable. Columns and indexes are read before any grid changes, but the foreign keys are
    /// queried only after the first two grids have already been reassigned.
    /// </summary>
    public async Task LoadAsync()
    {
        using var conn = new MySqlConnector.MySqlConnection(_connectionString());
        await conn.OpenAsync();
        var provider = await DatabaseProvider.DetectAsync(conn);

        var columns = await provider.GetColumnsAsync(_schema, _table);
        var indexes = await provider.GetIndexesAsync(_schema, _table);

        var colTable = new DataTable();
        colTable.Columns.Add("Kolumna");
        colTable.Columns.Add("Typ");
        colTable.Columns.Add("NULL");
        colTable.Columns.Add("Klucz");
        colTable.Columns.Add("Domyślnie");
        colTable.Columns.Add("Dodatkowo");
        colTable.Columns.Add("Komentarz");
        foreach (var c in columns)
        {
            // Nullable is shown as the Polish words for yes and no, and a null Default becomes an
            // empty cell.
            colTable.Rows.Add(c.Name, c.ColumnType, c.Nullable ? "TAK" : "NIE",
                c.Key, c.Default ?? "", c.Extra, c.Comment);
        }
        _colsGrid.DataSource = colTable;

        var idxTable = new DataTable();
        idxTable.Columns.Add("Indeks");
        idxTable.Columns.Add("Typ");
        idxTable.Columns.Add("Kolumny");
        foreach (var i in indexes)
        {
            // Index columns are flattened into one comma-separated cell, for example the columns a
            // and b become "a, b".
            idxTable.Rows.Add(i.Name, i.TypeText, string.Join(", ", i.Columns));
        }
        _idxGrid.DataSource = idxTable;

        var fkTable = new DataTable();
        fkTable.Columns.Add("Nazwa");
        fkTable.Columns.Add("Kolumny");
        fkTable.Columns.Add("Wskazuje na");
        fkTable.Columns.Add("ON UPDATE");
        fkTable.Columns.Add("ON DELETE");
        foreach (var f in await provider.GetForeignKeysAsync(_schema, _table))
        {
            fkTable.Rows.Add(f.Name, f.ColumnsText, f.ReferenceText, f.OnUpdate, f.OnDelete);
        }
        _fkGrid.DataSource = fkTable;
    }

    /// <summary>Otwiera projektant tabeli (TableDesignForm).</summary>
    private async Task OpenDesignerAsync()
    {
        using var conn = new MySqlConnector.MySqlConnection(_connectionString());
        await conn.OpenAsync();
        var provider = await DatabaseProvider.DetectAsync(conn);
        // The dialog gets the provider built on this connection, which stays open until the dialog
        // closes and the reload finishes.
        using var dlg = new TableDesignForm(provider, _schema, _table);
        // Only an OK result triggers the reload and the event. Any other dialog result leaves the
        // grids as they are.
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            await LoadAsync();
            StructureChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
