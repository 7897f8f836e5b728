/*
 * Implements the object and table actions of the main window: showing object definitions,
 * creating, designing, renaming, emptying, duplicating and dropping tables, creating and dropping
 * databases, index, foreign-key and maintenance operations, EXPLAIN, dumps, SQL script runs and
 * CSV import. Each action first asks the user through a dialog or confirmation box, then opens a
 * scope via OpenScopeAsync and does its server work on that scope's Connection or Provider. After
 * a change it calls InvalidateObjectCaches with a "schema.name" key, PopulateTreeAsync and
 * RenderContent, or reloads a cached data view, as that change needs. Failures are caught per
 * action and passed to ShowError, so the form stays usable.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using MySQLFront.Database;

namespace MySQLFront;

public sealed partial class MainForm : LocalizedForm
{
    // ====================================================================
    // Definicja obiektu (SHOW CREATE …)
    // ====================================================================
    private async Task<string> GetCreateDefinitionAsync(NodeKind kind, string schema, string name)
    {
        // Kinds other than the seven listed throw InvalidOperationException before any connection
        // is opened.
        string sql = kind switch
        {
            NodeKind.Table => $"SHOW CREATE TABLE {Sql.Qualified(schema, name)}",
            NodeKind.View => $"SHOW CREATE VIEW {Sql.Qualified(schema, name)}",
            NodeKind.Procedure => $"SHOW CREATE PROCEDURE {Sql.Qualified(schema, name)}",
            NodeKind.Function => $"SHOW CREATE FUNCTION {Sql.Qualified(schema, name)}",
            NodeKind.Trigger => $"SHOW CREATE TRIGGER {Sql.Qualified(schema, name)}",
            NodeKind.Event => $"SHOW CREATE EVENT {Sql.Qualified(schema, name)}",
            NodeKind.Sequence => $"SHOW CREATE SEQUENCE {Sql.Qualified(schema, name)}",
            _ => throw new InvalidOperationException(),
        };
        // Any row returned by the SHOW CREATE statement is accepted, because only the first row is
        // read below.
        using var scope = await OpenScopeAsync();
        using var cmd = new MySqlConnector.MySqlCommand(sql, scope.Connection);
        using var r = await cmd.ExecuteReaderAsync();
        // An empty result returns a placeholder text instead of throwing.
        if (!await r.ReadAsync()) return "(brak definicji)";
        // The column layout of SHOW CREATE output differs by object kind, so the longest non-null
        // value in the row other than sql_mode (longer than a short routine) is taken as the
        // definition. For example, SHOW CREATE TABLE returns the table name and the CREATE
        // statement, and the statement is the longer of the two.
        string best = "";
        for (int i = 0; i < r.FieldCount; i++)
        {
            if (r.IsDBNull(i) || r.GetName(i) == "sql_mode") continue;
            string? v = Convert.ToString(r.GetValue(i));
            if ((v?.Length ?? 0) > best.Length) best = v ?? "";
        }
        return best;
    }

    private async Task NewTableAsync(string schema)
    {
        // Without a provider or a schema there is nothing to create into, so the call does
        // nothing.
        if (_provider == null || string.IsNullOrEmpty(schema)) return;
        using var scope = await OpenScopeAsync();
        // A null table name makes TableDesignForm start a new table here; below the same form is
        // given an existing name.
        using var dlg = new TableDesignForm(scope.Provider, schema, null);
        if (dlg.ShowDialog(this) == DialogResult.OK) await PopulateTreeAsync();
    }

    private async Task DesignExistingTableAsync(NodeInfo info)
    {
        if (_provider == null) return;
        using var scope = await OpenScopeAsync();
        using var dlg = new TableDesignForm(scope.Provider, info.Schema, info.Name);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Caches are keyed by "schema.name", and the entry is dropped before the tree and
            // content are rebuilt so the new structure gets loaded.
            InvalidateObjectCaches(info.Schema + "." + info.Name);
            await PopulateTreeAsync();
            if (_mode is ViewMode.ObjectIde or ViewMode.SqlEditor) RenderContent();
        }
    }

    private async Task RenameTableAsync(NodeInfo info)
    {
        using var dlg = new PromptForm("Zmień nazwę tabeli", "Nowa nazwa:", info.Name);
        // Cancel, a blank name or a name equal to the current one returns without a server call.
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.Value) || dlg.Value == info.Name) return;
        try
        {
            using var scope = await OpenScopeAsync();
            using var cmd = new MySqlConnector.MySqlCommand(
                $"RENAME TABLE {Sql.Qualified(info.Schema, info.Name)} TO {Sql.Qualified(info.Schema, dlg.Value.Trim())}", scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            // The old "schema.name" key is invalidated, since that is the key under which the
            // renamed table was cached.
            InvalidateObjectCaches(info.Schema + "." + info.Name);
            await PopulateTreeAsync();
            if (_mode is ViewMode.ObjectIde or ViewMode.SqlEditor) RenderContent();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private async Task TruncateTableAsync(NodeInfo info)
    {
        if (UiMessageBox.Show(this, $"Opróżnić tabelę „{info.Schema}.{info.Name}”? Wszystkie wiersze zostaną usunięte.",
                         "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            using var scope = await OpenScopeAsync();
            using var cmd = new MySqlConnector.MySqlCommand($"TRUNCATE TABLE {Sql.Qualified(info.Schema, info.Name)}", scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            // Only an open, cached data view for this table is reloaded; the tree is not
            // repopulated because truncation removes no object.
            if (_dataCache.TryGetValue(info.Schema + "." + info.Name, out var view)) await view.LoadAsync();
            UiMessageBox.Show(this, "Tabela została opróżniona.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// The what text is used both in the confirmation and in the statement, so "TABLE" produces
    /// "DROP TABLE" on the qualified name.
    /// </summary>
    private async Task DropObjectAsync(NodeInfo info, string what)
    {
        if (UiMessageBox.Show(this, $"Czy na pewno usunąć {what} „{info.Schema}.{info.Name}”? Tej operacji nie można cofnąć.",
                         "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            using var scope = await OpenScopeAsync();
            using var cmd = new MySqlConnector.MySqlCommand(
                $"DROP {what} {Sql.Qualified(info.Schema, info.Name)}", scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            InvalidateObjectCaches(info.Schema + "." + info.Name);
            await PopulateTreeAsync();
            // RenderContent runs whatever the view mode, so a view showing the dropped object is
            // redrawn.
            RenderContent();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private async Task CreateDatabaseAsync()
    {
        using var dlg = new CreateDatabaseForm();
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.DatabaseName)) return;
        try
        {
            // A blank charset falls back to the default-charset setting.
            string charset = string.IsNullOrWhiteSpace(dlg.Charset) ? _settings.DefaultCharset : dlg.Charset;
            // The charset is placed unquoted in the statement, so only letters, digits and
            // underscores are accepted; the database name instead goes through Sql.EscapeId.
            if (!Regex.IsMatch(charset, @"^[A-Za-z0-9_]+$")) { ShowError("Nieprawidłowa nazwa zestawu znaków."); return; }
            using var scope = await OpenScopeAsync();
            using var cmd = new MySqlConnector.MySqlCommand(
                $"CREATE DATABASE {Sql.EscapeId(dlg.DatabaseName)} CHARACTER SET {charset}", scope.Connection);
            await cmd.ExecuteNonQueryAsync();
            await PopulateTreeAsync();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private async Task DropDatabaseAsync(string schema)
    {
        if (UiMessageBox.Show(this, $"Czy na pewno usunąć bazę danych „{schema}” wraz z całą zawartością? Tej operacji nie można cofnąć.",
                         "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            using var scope = await OpenScopeAsync();
            // The database activated in the tree is dropped on the main connection, which then has none.
            var connection = string.Equals(_conn?.Database, schema, StringComparison.OrdinalIgnoreCase) ? _conn! : scope.Connection;
            using var cmd = new MySqlConnector.MySqlCommand($"DROP DATABASE {Sql.EscapeId(schema)}", connection);
            await cmd.ExecuteNonQueryAsync();
            // The name comparison ignores case; when the dropped database is the active one, the
            // active schema and object are cleared and the content redrawn before the tree
            // reloads.
            if (string.Equals(_activeSchema, schema, StringComparison.OrdinalIgnoreCase))
            {
                _activeSchema = null; _activeObject = null; RenderContent();
            }
            await PopulateTreeAsync();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private async Task OpenUsersFormAsync()
    {
        if (_conn == null || _provider == null) return;
        try
        {
            using var scope = await OpenScopeAsync();
            // SystemSchemas is passed to GetDatabasesAsync, and the resulting list is handed to
            // UsersForm together with ConnString.
            var schemas = await scope.Provider.GetDatabasesAsync(SystemSchemas);
            using var dlg = new UsersForm(ConnString, schemas);
            // The scope stays open until the modal dialog closes, because its disposal follows
            // ShowDialog.
            dlg.ShowDialog(this);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    // ====================================================================
    // Operacje na tabelach: indeksy, klucze obce, konserwacja, duplikacja
    // ====================================================================
    private NodeInfo? TableForActions()
    {
        // A table selected in the tree wins over the active object, and when neither is a table
        // the user is told and null is returned.
        var sel = SelectedNodeInfo();
        if (sel is { Kind: NodeKind.Table }) return sel;
        if (_activeObject is { Kind: NodeKind.Table }) return _activeObject;
        UiMessageBox.Show(this, "Zaznacz najpierw tabelę w drzewie.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return null;
    }

    private async Task RunTableOpAsync(Func<DatabaseProvider, NodeInfo, Task<bool>> operation)
    {
        var info = TableForActions();
        if (info == null) return;
        try
        {
            using var scope = await OpenScopeAsync();
            // The operation reports whether it changed anything; false skips cache invalidation,
            // the redraw and the status text.
            bool changed = await operation(scope.Provider, info);
            if (!changed) return;
            InvalidateObjectCaches(info.Schema + "." + info.Name);
            if (_mode is ViewMode.ObjectIde or ViewMode.SqlEditor) RenderContent();
            _statusLabel.Text = $"Zmieniono strukturę {info.Schema}.{info.Name}.";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// The four index and foreign-key actions share RunTableOpAsync, which supplies the target
    /// table and the scope's provider to the matching SchemaOps call.
    /// </summary>
    private Task AddIndexAsync() => RunTableOpAsync((p, i) => SchemaOps.AddIndexAsync(this, p, i.Schema, i.Name));
    private Task DropIndexAsync() => RunTableOpAsync((p, i) => SchemaOps.DropIndexAsync(this, p, i.Schema, i.Name));
    private Task AddForeignKeyAsync() => RunTableOpAsync((p, i) => SchemaOps.AddForeignKeyAsync(this, p, i.Schema, i.Name));
    private Task DropForeignKeyAsync() => RunTableOpAsync((p, i) => SchemaOps.DropForeignKeyAsync(this, p, i.Schema, i.Name));

    private async Task MaintenanceAsync(string keyword, NodeInfo? target = null)
    {
        // An explicit target skips the selection lookup, so callers that already know the table
        // can pass it in.
        var info = target ?? TableForActions();
        if (info == null) return;
        try
        {
            using var scope = await OpenScopeAsync();
            var data = await SchemaOps.MaintenanceAsync(scope.Provider, keyword, info.Schema, info.Name);
            SetMode(ViewMode.SqlEditor);
            // Earlier result tabs are cleared, so only this maintenance result is shown.
            ClearQueryTabs();
            AddResultTab(keyword + " " + info.Name, data);
            // The log records the statement form, e.g. keyword "OPTIMIZE" on shop.orders is logged
            // as OPTIMIZE TABLE followed by the Sql.Qualified name.
            _sqlLog.Insert(0, (DateTime.Now, keyword + " TABLE " + Sql.Qualified(info.Schema, info.Name)));
            RefreshLogBox();
            _statusLabel.Text = $"{keyword} TABLE {info.Schema}.{info.Name} — gotowe.";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private async Task DuplicateTableAsync(NodeInfo? target = null)
    {
        var info = target ?? TableForActions();
        if (info == null) return;
        // The suggested name appends "_kopia", so orders becomes orders_kopia.
        using var dlg = new PromptForm("Duplikuj tabelę", "Nazwa nowej tabeli:", info.Name + "_kopia");
        if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.Value)) return;
        // Yes copies rows too; No duplicates the structure only.
        bool withData = UiMessageBox.Show(this, "Skopiować także dane? („Nie” = sama struktura)", "MySQLFront",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        try
        {
            using var scope = await OpenScopeAsync();
            await SchemaOps.DuplicateTableAsync(scope.Provider, info.Schema, info.Name, dlg.Value.Trim(), withData);
            await PopulateTreeAsync();
            _statusLabel.Text = "Utworzono kopię tabeli: " + info.Schema + "." + dlg.Value.Trim();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    // ====================================================================
    // EXPLAIN bieżącego zapytania w edytorze
    // ====================================================================
    private async Task ExplainAsync()
    {
        // _busy blocks a second EXPLAIN while another run is in progress.
        if (_conn == null || _busy) return;
        // The selection is used when present, else the whole editor text; trailing semicolons are
        // stripped so the prefix forms one statement, e.g. "SELECT 1;; " becomes "SELECT 1" and
        // then "EXPLAIN SELECT 1".
        string select = (string.IsNullOrEmpty(_sql.SelectedText) ? _sql.Text : _sql.SelectedText).Trim().TrimEnd(';');
        if (select.Length == 0) { UiMessageBox.Show(this, "Wpisz zapytanie w edytorze SQL.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        SetMode(ViewMode.SqlEditor);
        SetBusy(true);
        try
        {
            // RunSqlCoreAsync is awaited inside the busy block, and finally clears the busy state
            // whether or not it throws.
            await RunSqlCoreAsync("EXPLAIN " + select, "Plan (EXPLAIN)");
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }

    // ====================================================================
    // Zrzut (dump) całej bazy danych do pliku SQL
    // ====================================================================
    private async Task DumpDatabaseAsync(string schema)
    {
        if (string.IsNullOrEmpty(schema)) { UiMessageBox.Show(this, "Zaznacz najpierw bazę danych w drzewie.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dlg = new DumpForm(schema);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SetBusy(true);
        try
        {
            using var scope = await OpenScopeAsync();
            // Progress is created here on the UI thread, so the dump's progress reports update the
            // status label on that thread.
            var progress = new Progress<string>(s => _statusLabel.Text = "Zrzut: " + s);
            await DatabaseDump.WriteAsync(scope.Provider, schema, dlg.FilePath, dlg.Options, progress);
            _statusLabel.Text = "Zrzut bazy " + schema + " zapisany: " + dlg.FilePath;
            UiMessageBox.Show(this, "Zapisano zrzut bazy " + schema + " do:\n" + dlg.FilePath, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError("Błąd zrzutu: " + ex.Message); }
        finally { SetBusy(false); }
    }

    // ====================================================================
    // Import skryptu SQL z pliku
    // ====================================================================
    private async Task RunSqlFileAsync(string? schema = null)
    {
        if (_conn == null) return;
        using var ofd = new OpenFileDialog { Filter = "Skrypt SQL (*.sql)|*.sql|Wszystkie pliki (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        string content;
        // The file is read as UTF-8; a read failure ends the action before any statement is split
        // or run.
        try { content = File.ReadAllText(ofd.FileName, Encoding.UTF8); }
        catch (Exception ex) { ShowError("Nie udało się odczytać pliku: " + ex.Message); return; }
        var statements = SqlScript.Split(content);
        // A file that splits into no statements is reported and nothing is run.
        if (statements.Count == 0) { UiMessageBox.Show(this, "Plik nie zawiera poleceń SQL.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (UiMessageBox.Show(this, $"Wykonać {statements.Count} poleceń z pliku\n{ofd.FileName}?" +
                (string.IsNullOrEmpty(schema) ? "" : "\n\nW bazie: " + schema), "MySQLFront",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        SetBusy(true);
        int done = 0;
        try
        {
            using var scope = await OpenScopeAsync();
            // Switching the scope's connection to the chosen schema first makes unqualified names
            // in the script resolve there.
            if (!string.IsNullOrEmpty(schema)) await scope.Connection.ChangeDatabaseAsync(schema);
            foreach (var stmt in statements)
            {
                // CommandTimeout 0 removes the per-statement time limit, so long statements in a
                // script are not cut off.
                using var cmd = new MySqlConnector.MySqlCommand(stmt, scope.Connection) { CommandTimeout = 0 };
                await cmd.ExecuteNonQueryAsync();
                // done counts only statements that finished, so the error message names statement
                // done + 1, its 1-based position; statements before it stay applied because no
                // transaction wraps the loop.
                done++;
                // The status label is updated every 20 statements, e.g. at 20, 40 and 60.
                if (done % 20 == 0) _statusLabel.Text = $"Skrypt: {done}/{statements.Count} — {Plural.Statements(done)} wykonanych...";
            }
            _sqlLog.Insert(0, (DateTime.Now, $"-- skrypt z pliku: {ofd.FileName} ({Plural.Statements(done)})"));
            RefreshLogBox();
            await PopulateTreeAsync();
            _statusLabel.Text = $"Wykonano {Plural.Statements(done)} z pliku {Path.GetFileName(ofd.FileName)}.";
            UiMessageBox.Show(this, "Wykonano " + Plural.Statements(done) + ".", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError($"Błąd w poleceniu nr {done + 1}:\n\n{ex.Message}"); }
        finally { SetBusy(false); }
    }

    // ====================================================================
    // Import CSV do tabeli
    // ====================================================================
    private async Task ImportCsvAsync(NodeInfo? info = null, Func<Task>? reload = null)
    {
        if (_conn == null || _provider == null) return;
        // An explicit argument wins, then the tree selection, then the active object if it is a
        // table; a non-table tree selection is rejected below rather than falling back.
        info ??= (SelectedNodeInfo() ?? (_activeObject?.Kind == NodeKind.Table ? _activeObject : null));
        if (info == null || info.Kind != NodeKind.Table)
        { UiMessageBox.Show(this, "Zaznacz najpierw tabelę docelową w drzewie.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        using var ofd = new OpenFileDialog { Filter = "Plik CSV (*.csv)|*.csv" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The reader honours a byte-order mark if present and otherwise reads UTF-8; fields
            // are split on semicolons.
            using var csvReader = new StreamReader(ofd.FileName, Encoding.UTF8, true);
            using var rows = CsvUtility.ReadRows(csvReader, ';').GetEnumerator();
            if (!rows.MoveNext()) { UiMessageBox.Show(this, "Plik CSV nie zawiera danych.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The first record is the header, and its names are trimmed before matching.
            var headers = rows.Current.Select(h => h.Text.Trim()).ToList();
            using var scope = await OpenScopeAsync();
            var columns = (await scope.Provider.GetColumnsAsync(info.Schema, info.Name)).ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);
            var mappedColumns = new List<(ColumnMeta Column, int Index)>();
            var mapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Count; i++)
            {
                // Headers match table columns ignoring case; unknown headers and generated columns
                // (the server computes those) are skipped and a repeated column keeps its first
                // position. For headers "ID;Name;name;extra" on a
                // table with id and name, id maps to index 0, name to index 1, and indexes 2 and 3
                // are ignored.
                if (columns.TryGetValue(headers[i], out var column) && !column.IsGenerated && mapped.Add(column.Name))
                    mappedColumns.Add((column, i));
            }
            if (mappedColumns.Count == 0)
            { UiMessageBox.Show(this, "Żadna kolumna z nagłówka CSV nie pasuje do kolumn tabeli.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            int imported = 0;
            // All rows are inserted in one transaction that is committed only after the last row,
            // so a failing row leaves no imported rows committed.
            using var tx = await scope.Connection.BeginTransactionAsync();
            while (rows.MoveNext())
            {
                var record = rows.Current;
                // A blank line reads as one empty unquoted field and is skipped, while a quoted
                // empty field is still imported.
                if (record.Count == 1 && record[0].Text.Length == 0 && !record[0].WasQuoted) continue;
                using var cmd = new MySqlConnector.MySqlCommand { Connection = scope.Connection, Transaction = tx };
                var parameters = new List<string>();
                for (int i = 0; i < mappedColumns.Count; i++)
                {
                    int index = mappedColumns[i].Index;
                    // A record shorter than the header gives a missing column an unquoted "\N"
                    // field, which is then converted like any other field.
                    var raw = index < record.Count ? record[index] : new CsvUtility.Field("\\N", false);
                    var param = "@p" + i.ToString();
                    parameters.Add(param);
                    // Each mapped column gets its own parameter, @p0, @p1 and so on, with its
                    // value converted from the CSV text according to the column's DataType.
                    cmd.Parameters.AddWithValue(param, CsvUtility.ToDatabaseValue(raw, mappedColumns[i].Column.DataType));
                }
                // The column list and the parameter list are built in the same order, so each
                // parameter lines up with its column.
                cmd.CommandText = $"INSERT INTO {Sql.Qualified(info.Schema, info.Name)} ({string.Join(",", mappedColumns.Select(c => Sql.EscapeId(c.Column.Name)))}) VALUES ({string.Join(",", parameters)})";
                await cmd.ExecuteNonQueryAsync();
                imported++;
            }
            await tx.CommitAsync();
            // This check runs after the commit, so a header-only file commits an empty transaction
            // before the message is shown.
            if (imported == 0)
            { UiMessageBox.Show(this, "Plik CSV zawiera nagłówek, ale nie zawiera wierszy danych.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            UiMessageBox.Show(this, $"Zaimportowano {Plural.Rows(imported)} do {info.Schema}.{info.Name}.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // An open, cached data view for the table is reloaded so the imported rows show up in
            // it.
            if (_dataCache.TryGetValue(info.Schema + "." + info.Name, out var view)) await view.LoadAsync();
            if (reload != null) await reload();
        }
        catch (Exception ex) { ShowError("Błąd importu: " + ex.Message); }
    }
}
