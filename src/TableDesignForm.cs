/*
 * Table designer: edits a new or an existing table's columns, foreign keys and CHECK constraints
 * as ColRow / FkRow / CheckRow rows in three grids, plus engine, comment and (MariaDB) system
 * versioning and a partition clause. For a new table BuildSql gives CREATE TABLE; for an existing
 * one it compares the rows with what was loaded (OrigName, Snapshot, Signature) and gives the one
 * ALTER TABLE the differences call for. OK runs it; the dialog closes with OK only when it ran.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>Projektant tabeli (CREATE TABLE / ALTER TABLE).</summary>
public sealed class TableDesignForm : LocalizedForm
{
    /// <summary>Domyślne wpisywane bez cudzysłowu: NULL, CURRENT_TIMESTAMP, liczby, literały i wywołania funkcji.</summary>
    private static readonly Regex RawDefault = new(@"^(NULL|CURRENT_TIMESTAMP(\(\d*\))?|-?\d+(\.\d+)?|[bx]?'.*'|.*\))$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);
    /// <summary>
    /// Offered in the ON UPDATE and ON DELETE combo columns; FkSql puts the chosen text into the
    /// statement unquoted.
    /// </summary>
    private static readonly string[] Actions = ["RESTRICT", "CASCADE", "SET NULL", "NO ACTION", "SET DEFAULT"];

    private readonly DatabaseProvider _provider;
    private readonly string _schema;
    /// <summary>
    /// Null means a new table: LoadAsync stops after the parent-table list, and BuildSql gives
    /// CREATE TABLE instead of ALTER TABLE.
    /// </summary>
    private readonly string? _table;
    internal readonly TextBox NameBox = new() { BorderStyle = BorderStyle.FixedSingle, Width = 250 };
    /// <summary>
    /// Default DropDown style, so an engine not in the list can be typed. An empty box adds no
    /// ENGINE clause, and for an existing table it causes no change.
    /// </summary>
    private readonly ComboBox _engine = new() { Width = 120 };
    private readonly TextBox _comment = new() { BorderStyle = BorderStyle.FixedSingle, Width = 430 };
    /// <summary>
    /// Only placed on the form for MariaDB. On other servers it keeps the loaded value, so BuildSql
    /// sees no versioning change.
    /// </summary>
    private readonly CheckBox _versioning = new() { Text = "WITH SYSTEM VERSIONING (MariaDB)", AutoSize = true };
    /// <summary>
    /// Never filled by LoadAsync. Any text here is appended after a space to CREATE TABLE, or to
    /// ALTER TABLE even when nothing else changed.
    /// </summary>
    private readonly TextBox _partition = new() { BorderStyle = BorderStyle.FixedSingle, Width = 236 };
    private readonly TextBox _preview = new() { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f) };
    /// <summary>
    /// Kept as a field so LoadAsync can add the schema's tables and referenced tables to its items
    /// after the constructor has built the grid.
    /// </summary>
    private readonly DataGridViewComboBoxColumn _refTables = new() { HeaderText = "Tabela nadrzędna", DataPropertyName = nameof(FkRow.RefTable), Width = 140, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// BuildSql and the preview call EndEdit on each grid first, so a cell still being edited is
    /// committed to its row.
    /// </summary>
    private readonly DataGridView[] _grids;

    /// <summary>
    /// Bound lists behind the three grids. The add and remove buttons change these lists and the
    /// grids follow them.
    /// </summary>
    internal readonly BindingList<ColRow> Cols = new();
    internal readonly BindingList<FkRow> Fks = new();
    internal readonly BindingList<CheckRow> Checks = new();
    // Stan wczytany z serwera: z nim porównuje się wiersze przy budowie ALTER TABLE.
    private readonly List<ColRow> _origCols = new();
    /// <summary>
    /// Keyed by the constraint name as loaded, with the row's Signature as the value. A row whose
    /// Signature differs from its entry is dropped and added again.
    /// </summary>
    private readonly Dictionary<string, string> _origFks = new(), _origChecks = new();
    /// <summary>
    /// Primary key column names in key order as loaded; it stays empty for a new table.
    /// </summary>
    private List<string> _pk = new();
    private string _origEngine = "", _origComment = "";
    private bool _origVersioned;

    public TableDesignForm(DatabaseProvider provider, string schema, string? table)
    {
        _provider = provider;
        _schema = schema;
        _table = table;
        Text = table == null ? "Nowa tabela" : "Projektant tabeli — " + schema + "." + table;
        Font = new Font("Segoe UI", 9f);
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1000, 620);

        NameBox.Text = table ?? "";
        // Zmiana nazwy nie należy do projektanta: istniejąca tabela zachowuje swoją.
        NameBox.ReadOnly = table != null;
        _engine.Items.AddRange(["InnoDB", "MyISAM", "Aria", "MEMORY"]);
        var top = new Panel { Dock = DockStyle.Top, Height = 80 };
        top.Controls.Add(new Label { Text = "Nazwa tabeli:", AutoSize = true, Location = new Point(12, 15) });
        NameBox.Location = new Point(140, 12);
        top.Controls.Add(NameBox);
        top.Controls.Add(new Label { Text = "Silnik:", AutoSize = true, Location = new Point(400, 15) });
        _engine.Location = new Point(450, 12);
        top.Controls.Add(_engine);
        top.Controls.Add(new Label { Text = "Komentarz tabeli:", AutoSize = true, Location = new Point(12, 48) });
        _comment.Location = new Point(140, 45);
        top.Controls.Add(_comment);
        // The MariaDB group is only created for MariaDB, so _versioning and _partition are not on
        // the form otherwise.
        if (provider.Version.Kind == ServerKind.MariaDb)
        {
            var group = new GroupBox { Text = "Opcje MariaDB", Location = new Point(578, 2), Size = new Size(414, 74) };
            group.Controls.Add(new Label { Text = "Tabela temporalna:", AutoSize = true, Location = new Point(10, 21) });
            _versioning.Location = new Point(160, 19);
            group.Controls.Add(_versioning);
            group.Controls.Add(new Label { Text = "Klauzula partycjonowania:", AutoSize = true, Location = new Point(10, 47) });
            _partition.Location = new Point(168, 44);
            group.Controls.Add(_partition);
            top.Controls.Add(group);
        }

        var colGrid = Grid(Cols, Column("Nazwa", nameof(ColRow.Name), 120), Column("Typ", nameof(ColRow.Type), 90),
            Column("Rozmiar/wartości", nameof(ColRow.Size), 90), Column("Atrybuty typu", nameof(ColRow.TypeAttributes), 80),
            Check("NULL", nameof(ColRow.Nullable), 45), Check("Klucz (PK)", nameof(ColRow.PrimaryKey), 70),
            Check("AUTO_INCREMENT", nameof(ColRow.AutoIncrement), 110), Column("Domyślnie", nameof(ColRow.Default), 100),
            Column("Wyrażenie GENERATED", nameof(ColRow.GenerationExpression), 120),
            Combo("VIRTUAL / STORED", nameof(ColRow.GenerationStorage), "", "VIRTUAL", "STORED"),
            Column("Zestaw znaków", nameof(ColRow.CharacterSet), 80), Column("Kolacja", nameof(ColRow.Collation), 110),
            Column("Komentarz", nameof(ColRow.Comment), 120), Column("Dodatkowa klauzula", nameof(ColRow.ExtraClause), 140));
        // The empty item comes first; the schema's tables are appended by LoadAsync.
        _refTables.Items.Add("");
        var fkGrid = Grid(Fks, Column("Nazwa", nameof(FkRow.Name), 140), Column("Kolumny", nameof(FkRow.Columns), 160), _refTables,
            Column("Kolumny nadrzędne", nameof(FkRow.RefColumns), 160), Combo("ON UPDATE", nameof(FkRow.OnUpdate), Actions),
            Combo("ON DELETE", nameof(FkRow.OnDelete), Actions));
        var checkGrid = Grid(Checks, Column("Nazwa", nameof(CheckRow.Name), 160), Column("Warunek SQL", nameof(CheckRow.Expression), 600));
        // Kept for the EndEdit calls in SaveAsync and UpdatePreview.
        _grids = [colGrid, fkGrid, checkGrid];

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(Page("Kolumny", colGrid, Btn("Dodaj kolumnę", () => Cols.Add(new ColRow())),
            Btn("Usuń kolumnę", () => Remove(colGrid, Cols))));
        tabs.TabPages.Add(Page("Klucze obce", fkGrid, Btn("Dodaj klucz obcy", () => Fks.Add(new FkRow())),
            Btn("Usuń klucz obcy", () => Remove(fkGrid, Fks))));
        tabs.TabPages.Add(Page("Ograniczenia CHECK", checkGrid, Btn("Dodaj CHECK", () => Checks.Add(new CheckRow())),
            Btn("Usuń CHECK", () => Remove(checkGrid, Checks))));
        var previewPage = Page("Podgląd SQL", _preview, Btn("Odśwież podgląd SQL", UpdatePreview));
        tabs.TabPages.Add(previewPage);
        // The preview is rebuilt each time its tab is selected, so it reflects the grids as they
        // are then.
        tabs.SelectedIndexChanged += (_, _) => { if (tabs.SelectedTab == previewPage) UpdatePreview(); };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "OK", Width = 100, Height = 30 };
        ok.Click += async (_, _) =>
        {
            // A null result keeps the dialog open. Cancel, returned when there is nothing to run,
            // closes it as if cancelled.
            if (await SaveAsync() is { } result) DialogResult = result;
        };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 100, Height = 30 };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(ok);
        // No AcceptButton is set, so Enter in a grid does not trigger OK.
        CancelButton = cancel;
        // Kolejność dokowania: najpierw wypełnienie, potem pasy u góry i u dołu.
        Controls.Add(tabs);
        Controls.Add(top);
        Controls.Add(bottom);
    }

    /// <summary>
    /// async void: an exception from LoadAsync is caught here and shown. The form stays open with
    /// whatever rows were loaded before the failure.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try { await LoadAsync(); }
        catch (Exception ex) { UiMessageBox.Show(this, "Błąd: " + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Wczytuje tabele nadrzędne oraz (dla istniejącej tabeli) kolumny, klucze obce, CHECK i opcje.</summary>
    internal async Task LoadAsync()
    {
        // Every table of the schema is listed, the edited table included, so a key can refer to
        // its own table.
        foreach (var t in await _provider.GetTablesAsync(_schema)) _refTables.Items.Add(t);
        if (_table == null) return;
        _pk = await _provider.GetPrimaryKeyAsync(_schema, _table);
        bool mariaDb = _provider.Version.Kind == ServerKind.MariaDb;
        foreach (var m in await _provider.GetColumnsAsync(_schema, _table))
        {
            // COLUMN_TYPE np. "int(10) unsigned", "enum('a','b')", "int unsigned" (MySQL 8).
            string t = m.ColumnType, def = m.Default;
            // "int(10) unsigned" gives open 3, close 6, end 3, so Type INT, Size 10,
            // TypeAttributes unsigned. "int unsigned" has no bracket: end is the space at 3, Size
            // is empty, attributes are "unsigned". "datetime" makes end the full length.
            int open = t.IndexOf('('), close = t.LastIndexOf(')'), end = open >= 0 ? open : t.IndexOf(' ') is var sp and >= 0 ? sp : t.Length;
            // MariaDB podaje napis w apostrofach ('O''x'), a wyrażenie i liczbę bez; MySQL podaje sam napis.
            bool quoted = mariaDb ? def is { Length: >= 2 } && def[0] == '\'' && def[^1] == '\''
                : def != null && !m.Extra.Contains("DEFAULT_GENERATED", StringComparison.OrdinalIgnoreCase) && !RawDefault.IsMatch(def);
            // Strips the outer quotes and unescapes: 'O''x' becomes O'x.
            if (quoted && mariaDb) def = def[1..^1].Replace("''", "'").Replace(@"\\", @"\");
            // OriginalDefault and DefaultWasQuoted let DefaultSql return an unchanged default in
            // the form the server gave it.
            var row = new ColRow
            {
                OrigName = m.Name, Name = m.Name, Type = t[..end].ToUpperInvariant(),
                Size = open >= 0 ? t[(open + 1)..close] : "", TypeAttributes = t[(open >= 0 ? close + 1 : end)..].Trim(),
                Nullable = m.Nullable, PrimaryKey = _pk.Contains(m.Name), AutoIncrement = m.IsAutoIncrement,
                Default = def ?? "", OriginalDefault = def ?? "", DefaultWasQuoted = quoted, Comment = m.Comment,
                GenerationExpression = m.GenerationExpression ?? "",
                GenerationStorage = !m.IsGenerated ? "" : m.Extra.IndexOf("STORED", StringComparison.OrdinalIgnoreCase) >= 0 ? "STORED" : "VIRTUAL",
                // EXTRA bez tego, co opisują inne pola; zostaje np. "on update current_timestamp()" czy INVISIBLE.
                ExtraClause = Regex.Replace(m.Extra, @"auto_increment|\w+ GENERATED|DEFAULT_GENERATED", "", RegexOptions.IgnoreCase).Trim(),
                CharacterSet = m.CharacterSet, Collation = m.Collation,
            };
            Cols.Add(row);
            // The snapshot is the baseline that BuildSql compares Signature against and uses to
            // find dropped columns.
            _origCols.Add(row.Snapshot());
        }
        foreach (var f in await _provider.GetForeignKeysAsync(_schema, _table))
        {
            // A referenced table missing from the list is added so the combo cell can show it.
            if (!_refTables.Items.Contains(f.RefTable)) _refTables.Items.Add(f.RefTable);
            var row = new FkRow
            {
                OrigName = f.Name, Name = f.Name, Columns = f.ColumnsText, RefTable = f.RefTable,
                RefColumns = string.Join(", ", f.RefColumns), OnUpdate = f.OnUpdate, OnDelete = f.OnDelete,
            };
            Fks.Add(row);
            _origFks[f.Name] = row.Signature;
        }
        foreach (var c in await _provider.GetCheckConstraintsAsync(_schema, _table))
        {
            var row = new CheckRow { OrigName = c.Name, Name = c.Name, Expression = c.Clause };
            Checks.Add(row);
            _origChecks[c.Name] = row.Signature;
        }
        (_origEngine, _origComment, _origVersioned) = await _provider.GetTableOptionsAsync(_schema, _table);
        _engine.Text = _origEngine;
        _comment.Text = _origComment;
        _versioning.Checked = _origVersioned;
    }

    /// <summary>To, co robi OK: wykonuje SQL. Zwraca wynik okna albo null, gdy okno ma zostać otwarte.</summary>
    internal async Task<DialogResult?> SaveAsync()
    {
        // Checked for existing tables too, although their name box is read-only.
        if (NameBox.Text.Trim().Length == 0)
        {
            UiMessageBox.Show(this, "Podaj nazwę tabeli.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // Commits any open cell edit to its row before the SQL is built.
        foreach (var g in _grids) g.EndEdit();
        string sql = BuildSql();
        // Bez zmian nic nie jest wykonywane.
        if (sql.Length == 0) return DialogResult.Cancel;
        try
        {
            // BuildSql may return two ALTER TABLE statements joined by ";\n", sent as one command.
            // If the second fails after the first ran, the first stays applied.
            using var cmd = new MySqlCommand(sql, _provider.Connection);
            await cmd.ExecuteNonQueryAsync();
            return DialogResult.OK;
        }
        catch (Exception ex)
        {
            UiMessageBox.Show(this, "Błąd: " + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return null;
        }
    }

    private void UpdatePreview()
    {
        foreach (var g in _grids) g.EndEdit();
        _preview.Text = BuildSql();
    }

    /// <summary>CREATE TABLE dla nowej tabeli albo ALTER TABLE z różnic; pusty, gdy nic się nie zmieniło.</summary>
    internal string BuildSql()
    {
        // Opt gives " " plus the trimmed text, or "" when the box is blank.
        string engine = _engine.Text.Trim(), comment = _comment.Text, partition = Opt("", _partition.Text);
        // Kolumny klucza głównego w dotychczasowej kolejności, nowe na końcu ((uint)-1 = nie było ich w kluczu).
        var pk = Cols.Where(c => c.PrimaryKey).OrderBy(c => (uint)_pk.IndexOf(c.OrigName)).ToList();
        // Built even when no column is marked, but used only when pk has columns.
        string pkSql = "PRIMARY KEY (" + string.Join(", ", pk.Select(c => Sql.EscapeId(c.Name))) + ")";
        if (_table == null)
        {
            // Order in CREATE TABLE: columns, then the primary key, CHECK constraints and foreign
            // keys.
            var parts = Cols.Select(ColumnSql).ToList();
            if (pk.Count > 0) parts.Add(pkSql);
            parts.AddRange(Checks.Select(CheckSql));
            parts.AddRange(Fks.Select(FkSql));
            return $"CREATE TABLE {Sql.Qualified(_schema, NameBox.Text.Trim())} (\n  {string.Join(",\n  ", parts)}\n)"
                + Opt("ENGINE=", engine) + (comment.Length > 0 ? " COMMENT=" + Sql.EscapeLiteral(comment) : "")
                + (_versioning.Checked ? " WITH SYSTEM VERSIONING" : "") + partition;
        }

        // Holds foreign-key drops that must run in a separate, earlier ALTER TABLE.
        var before = new List<string>();
        var specs = new List<string>();
        // A deleted row gives null, whose Signature differs and whose Name is not the key, so its
        // drop goes to specs. A changed row that kept its name goes to before. A renamed row goes
        // to specs.
        foreach (var pair in _origFks)
        {
            var row = Fks.FirstOrDefault(f => f.OrigName == pair.Key);
            // InnoDB nie pozwala usunąć i dodać klucza o tej samej nazwie w jednym ALTER TABLE.
            if (row?.Signature != pair.Value) (row?.Name == pair.Key ? before : specs).Add("DROP FOREIGN KEY " + Sql.EscapeId(pair.Key));
        }
        // A removed or changed CHECK is dropped. The changed one is added back below under its
        // current name.
        foreach (var pair in _origChecks)
            if (Checks.FirstOrDefault(c => c.OrigName == pair.Key)?.Signature != pair.Value) specs.Add("DROP CONSTRAINT " + Sql.EscapeId(pair.Key));
        // A loaded column with no row left matching its OrigName is dropped.
        foreach (var old in _origCols)
            if (!Cols.Any(c => c.OrigName == old.OrigName)) specs.Add("DROP COLUMN " + Sql.EscapeId(old.OrigName));
        // New rows have no OrigName and become ADD COLUMN. Loaded rows whose Signature differs
        // from their snapshot become CHANGE COLUMN, whose old name is always present in _origCols.
        foreach (var c in Cols)
        {
            // CHANGE COLUMN stara nowa … zachowuje dane przy zmianie nazwy i typu.
            if (c.OrigName == null) specs.Add("ADD COLUMN " + ColumnSql(c));
            else if (c.Signature != _origCols.First(o => o.OrigName == c.OrigName).Signature)
                specs.Add("CHANGE COLUMN " + Sql.EscapeId(c.OrigName) + " " + ColumnSql(c));
        }
        // Compared by OrigName, so renaming a key column alone does not rebuild the key. Adding,
        // removing or reordering key columns drops the old key and adds the new one.
        if (!pk.Select(c => c.OrigName).SequenceEqual(_pk))
        {
            if (_pk.Count > 0) specs.Add("DROP PRIMARY KEY");
            if (pk.Count > 0) specs.Add("ADD " + pkSql);
        }
        // A new CHECK, or one whose Signature differs from the loaded one, is added.
        foreach (var c in Checks)
            if (c.OrigName == null || c.Signature != _origChecks[c.OrigName]) specs.Add("ADD " + CheckSql(c));
        // The same rule for foreign keys: new or changed rows are added, and their old versions
        // were dropped above.
        foreach (var f in Fks)
            if (f.OrigName == null || f.Signature != _origFks[f.OrigName]) specs.Add("ADD " + FkSql(f));
        // Engine names are compared ignoring case, and an emptied box requests no change.
        if (!string.Equals(engine, _origEngine, StringComparison.OrdinalIgnoreCase) && engine.Length > 0) specs.Add("ENGINE=" + engine);
        // The comment is compared exactly, untrimmed, so added spaces also count as a change.
        if (comment != _origComment) specs.Add("COMMENT=" + Sql.EscapeLiteral(comment));
        if (_versioning.Checked != _origVersioned) specs.Add(_versioning.Checked ? "ADD SYSTEM VERSIONING" : "DROP SYSTEM VERSIONING");

        string alter = "ALTER TABLE " + Sql.Qualified(_schema, _table);
        var statements = new List<string>();
        if (before.Count > 0) statements.Add(alter + " " + string.Join(", ", before));
        // Example: dropping and re-adding a changed key fk1 gives ALTER TABLE ... DROP FOREIGN KEY
        // fk1;\nALTER TABLE ...\n  ADD CONSTRAINT fk1 FOREIGN KEY .... With no differences and no
        // partition text the result is "", which SaveAsync treats as nothing to do.
        if (specs.Count > 0 || partition.Length > 0) statements.Add(alter + (specs.Count > 0 ? "\n  " + string.Join(",\n  ", specs) : "") + partition);
        return string.Join(";\n", statements);
    }

    /// <summary>
    /// Example: a row named id, type INT, size 10, attributes unsigned, not nullable,
    /// auto-increment gives the escaped name followed by INT(10) unsigned NOT NULL AUTO_INCREMENT.
    /// </summary>
    private static string ColumnSql(ColRow c)
    {
        string s = Sql.EscapeId(c.Name) + " " + c.Type.Trim() + (c.Size.Trim().Length > 0 ? "(" + c.Size.Trim() + ")" : "")
            + Opt("", c.TypeAttributes) + Opt("CHARACTER SET ", c.CharacterSet) + Opt("COLLATE ", c.Collation);
        // A generated column gets AS (...) with VIRTUAL when no storage is chosen, and none of
        // NULL, DEFAULT or AUTO_INCREMENT.
        s += c.GenerationExpression.Trim().Length > 0
            ? " AS (" + c.GenerationExpression.Trim() + ") " + (c.GenerationStorage.Length > 0 ? c.GenerationStorage : "VIRTUAL")
            : (c.Nullable ? " NULL" : " NOT NULL") + Opt("DEFAULT ", DefaultSql(c)) + (c.AutoIncrement ? " AUTO_INCREMENT" : "");
        return s + Opt("", c.ExtraClause) + (c.Comment.Length > 0 ? " COMMENT " + Sql.EscapeLiteral(c.Comment) : "");
    }

    /// <summary>
    /// Wartość domyślna wczytana i niezmieniona zostaje taka, jak była (napis w cudzysłowie, wyrażenie
    /// bez); wpisana przez użytkownika trafia w cudzysłów, chyba że to NULL, CURRENT_TIMESTAMP, liczba
    /// lub wyrażenie. Pusta bez cudzysłowu = brak DEFAULT.
    /// </summary>
    private static string DefaultSql(ColRow c) =>
        c.Default == c.OriginalDefault && c.DefaultWasQuoted ? Sql.EscapeLiteral(c.Default)
        : c.Default.Length == 0 ? ""
        : c.Default == c.OriginalDefault || RawDefault.IsMatch(c.Default.Trim()) ? c.Default.Trim() : Sql.EscapeLiteral(c.Default);

    /// <summary>
    /// The expression is inserted as typed, inside the brackets.
    /// </summary>
    private static string CheckSql(CheckRow c) => Named(c.Name) + "CHECK (" + c.Expression + ")";

    /// <summary>
    /// The parent table is always qualified with the edited table's schema.
    /// </summary>
    private string FkSql(FkRow f) => Named(f.Name)
        + $"FOREIGN KEY ({Ids(f.Columns)}) REFERENCES {Sql.Qualified(_schema, f.RefTable)} ({Ids(f.RefColumns)}) ON UPDATE {f.OnUpdate} ON DELETE {f.OnDelete}";

    /// <summary>
    /// "a, b" gives each name trimmed and escaped, joined by ", ". An empty list gives one empty
    /// name.
    /// </summary>
    private static string Ids(string list) => string.Join(", ", list.Split(',').Select(n => Sql.EscapeId(n.Trim())));

    private static string Opt(string key, string value) => string.IsNullOrWhiteSpace(value) ? "" : " " + key + value.Trim();

    /// <summary>"CONSTRAINT `n` " albo nic, gdy nazwa pusta (serwer nada ją sam).</summary>
    private static string Named(string name) => name.Trim().Length == 0 ? "" : "CONSTRAINT " + Sql.EscapeId(name.Trim()) + " ";

    /// <summary>
    /// Removes the row under the grid's current cell; nothing happens when there is no current row.
    /// </summary>
    private static void Remove<T>(DataGridView grid, BindingList<T> rows)
    {
        if (grid.CurrentRow?.DataBoundItem is T row) rows.Remove(row);
    }

    /// <summary>
    /// Rows can only be added or removed through the tab buttons, since the grid's own add and
    /// delete are off.
    /// </summary>
    private static DataGridView Grid(object rows, params DataGridViewColumn[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersWidth = 24, BackgroundColor = SystemColors.Window, BorderStyle = BorderStyle.None,
        };
        grid.Columns.AddRange(columns);
        grid.DataSource = rows;
        return grid;
    }

    // Pusta komórka daje "" (nie null), więc pola wierszy zawsze są napisami.
    private static DataGridViewColumn Column(string header, string property, int width) => new DataGridViewTextBoxColumn
    {
        HeaderText = header, DataPropertyName = property, Width = width,
        DefaultCellStyle = { NullValue = "", DataSourceNullValue = "" },
    };

    /// <summary>
    /// Bound to a bool property of the row.
    /// </summary>
    private static DataGridViewColumn Check(string header, string property, int width) =>
        new DataGridViewCheckBoxColumn { HeaderText = header, DataPropertyName = property, Width = width };

    /// <summary>
    /// The cell value is expected to be one of the given items.
    /// </summary>
    private static DataGridViewColumn Combo(string header, string property, params string[] items)
    {
        var column = new DataGridViewComboBoxColumn { HeaderText = header, DataPropertyName = property, Width = 100, FlatStyle = FlatStyle.Flat };
        column.Items.AddRange(items);
        return column;
    }

    private static TabPage Page(string title, Control body, params Button[] buttons)
    {
        var page = new TabPage(title);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(4) };
        bar.Controls.AddRange(buttons);
        page.Controls.Add(body);
        // Added after the Fill body, like the form's own top and bottom strips, so the button bar
        // takes the top strip and the body fills the rest.
        page.Controls.Add(bar);
        return page;
    }

    private static Button Btn(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 26 };
        // Wraps the action so the handler ignores the sender and event arguments.
        button.Click += (_, _) => click();
        return button;
    }
}
