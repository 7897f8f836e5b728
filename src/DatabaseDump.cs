/*
 * Writes one schema to an SQL script. WriteAsync opens a repeatable-read transaction with a
 * consistent snapshot on the provider's connection, runs WriteCoreAsync, and then commits or rolls
 * back. WriteCoreAsync writes a header and session settings, then each table's DROP/CREATE and
 * batched INSERTs, then the other object kinds. Every query goes through that same connection. Row
 * values become SQL text through Literal, and definitions come from SHOW CREATE. DumpForm only
 * gathers the target path and the four switches, building a fresh Options each time it is read; it
 * runs no export itself.
 */
using System.Globalization;
using System.Text;
using MySQLFront.Database;
using MySqlConnector;

namespace MySQLFront;

/// <summary>Zrzut pojedynczej bazy do skryptu SQL: struktura (CREATE) + dane (INSERT) + programy (routines).</summary>
public static class DatabaseDump
{
    /// <summary>
    /// These are plain public fields read during one export. RowsPerInsert caps the rows per INSERT
    /// statement, and 0 or 1 makes every row its own statement, because the flush check runs after
    /// each row is added. A negative value makes WriteTableDataAsync throw when it sizes its batch
    /// list.
    /// </summary>
    public sealed class Options
    {
        public bool Structure = true;
        public bool Data = true;
        public bool Routines = true;
        public bool DropBeforeCreate = true;
        public int RowsPerInsert = 200;
    }

    public static async Task WriteAsync(DatabaseProvider provider, string schema, string path, Options options,
        IProgress<string>? progress = null, CancellationToken token = default)
    {
        // Wszystkie dane i definicje pochodzą z jednego spójnego momentu w czasie — inaczej ostatni
        // wiersz dumpu rozeszliby się ze strukturą, jeśli ktoś zmieni tabele w trakcie zrzutu.
        bool snapshotStarted = false;
        try
        {
            // The isolation level has to be set before the transaction starts, because the
            // snapshot is taken at START TRANSACTION and the row SELECTs on this same connection
            // then read from that moment.
            await ExecuteSessionCommandAsync(provider.Connection, "SET SESSION TRANSACTION ISOLATION LEVEL REPEATABLE READ", token);
            await ExecuteSessionCommandAsync(provider.Connection, "START TRANSACTION WITH CONSISTENT SNAPSHOT", token);
            // This is set only after START succeeded, so a failure in the first two commands is
            // rethrown without a ROLLBACK.
            snapshotStarted = true;
            await WriteCoreAsync(provider, schema, path, options, progress, token);
            await ExecuteSessionCommandAsync(provider.Connection, "COMMIT", token);
            snapshotStarted = false;
        }
        catch
        {
            if (snapshotStarted)
            {
                // CancellationToken.None means a cancelled token cannot also skip the rollback. A
                // MySqlException from the rollback is swallowed so that the original exception,
                // not the rollback's, reaches the caller through throw.
                try { await ExecuteSessionCommandAsync(provider.Connection, "ROLLBACK", CancellationToken.None); }
                catch (MySqlException) { }
            }
            throw;
        }
    }

    private static async Task ExecuteSessionCommandAsync(MySqlConnection connection, string sql, CancellationToken token)
    {
        using var cmd = new MySqlCommand(sql, connection);
        await cmd.ExecuteNonQueryAsync(token);
    }

    private static async Task WriteCoreAsync(DatabaseProvider provider, string schema, string path, Options options,
        IProgress<string>? progress, CancellationToken token)
    {
        // Any existing file is overwritten (append is false) and the text is UTF-8 with a
        // byte-order mark. The writer is disposed, and so flushed, even when an exception leaves
        // the method.
        using var w = new StreamWriter(path, false, new UTF8Encoding(true));
        await w.WriteLineAsync("-- Zrzut bazy `" + schema + "` — MySQLFront");
        await w.WriteLineAsync("-- Serwer: " + provider.EngineLabel + " " + provider.Version.Raw);
        await w.WriteLineAsync($"-- Data: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        await w.WriteLineAsync();
        await w.WriteLineAsync("SET NAMES utf8mb4;");
        // Foreign key checks are off during replay, so tables can be dropped, created and filled
        // in list order even when they reference each other. The final statement turns them back
        // on.
        await w.WriteLineAsync("SET FOREIGN_KEY_CHECKS = 0;");
        // When information_schema returns no row or NULL values, the clause is left out, giving a
        // plain CREATE DATABASE IF NOT EXISTS.
        var (charset, collation) = await GetSchemaCharsetAsync(provider, schema);
        await w.WriteLineAsync("CREATE DATABASE IF NOT EXISTS " + Sql.EscapeId(schema)
            + (charset.Length > 0 ? " CHARACTER SET " + charset : "")
            + (collation.Length > 0 ? " COLLATE " + collation : "") + ";");
        await w.WriteLineAsync("USE " + Sql.EscapeId(schema) + ";");
        await w.WriteLineAsync();

        var tables = await provider.GetTablesAsync(schema);
        foreach (var table in tables)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report($"Tabela {table}...");
            // Each table's data follows its own CREATE at once, so with both switches on the
            // script goes table by table, not all structure first.
            if (options.Structure)
            {
                if (options.DropBeforeCreate) await w.WriteLineAsync($"DROP TABLE IF EXISTS {Sql.Qualified(schema, table)};");
                string create = await ShowCreateAsync(provider, "TABLE", schema, table);
                await w.WriteLineAsync(create + ";");
                await w.WriteLineAsync();
            }
            if (options.Data)
                await WriteTableDataAsync(provider, schema, table, w, options, progress, token);
        }

        // These kinds are written after every table, so on replay a view or trigger is created
        // once all tables exist, and a view after the functions it calls.
        if (options.Routines)
        {
            await WriteObjectsAsync(provider, schema, w, "PROCEDURE", await provider.GetProceduresAsync(schema), options, progress, token);
            await WriteObjectsAsync(provider, schema, w, "FUNCTION", await provider.GetFunctionsAsync(schema), options, progress, token);
            await WriteObjectsAsync(provider, schema, w, "VIEW", await provider.GetViewsAsync(schema), options, progress, token);
            await WriteObjectsAsync(provider, schema, w, "TRIGGER", await provider.GetTriggersAsync(schema), options, progress, token);
            await WriteObjectsAsync(provider, schema, w, "EVENT", await provider.GetEventsAsync(schema), options, progress, token);
            if (provider.SupportsSequences)
                await WriteObjectsAsync(provider, schema, w, "SEQUENCE", await provider.GetSequencesAsync(schema), options, progress, token);
        }

        await w.WriteLineAsync("SET FOREIGN_KEY_CHECKS = 1;");
    }

    private static async Task WriteObjectsAsync(DatabaseProvider provider, string schema, StreamWriter w, string kind,
        List<string> names, Options options, IProgress<string>? progress, CancellationToken token)
    {
        foreach (var name in names)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report($"{kind} {name}...");
            if (options.DropBeforeCreate)
                await w.WriteLineAsync($"DROP {kind} IF EXISTS {Sql.Qualified(schema, name)};");
            // Bodies of these kinds can hold semicolons, so the mysql client delimiter is switched
            // to $$ around the statement and back again. A procedure comes out as DELIMITER $$,
            // then its definition ending in $$, then DELIMITER ;. Views and sequences end with a
            // plain semicolon.
            bool needsDelimiter = kind is "PROCEDURE" or "FUNCTION" or "TRIGGER" or "EVENT";
            if (needsDelimiter) await w.WriteLineAsync("DELIMITER $$");
            string definition = await ShowCreateAsync(provider, kind, schema, name);
            await w.WriteLineAsync(definition + (needsDelimiter ? "$$" : ";"));
            if (needsDelimiter) await w.WriteLineAsync("DELIMITER ;");
            await w.WriteLineAsync();
        }
    }

    private static async Task WriteTableDataAsync(DatabaseProvider provider, string schema, string table, StreamWriter w,
        Options options, IProgress<string>? progress, CancellationToken token)
    {
        // Generated columns are left out of both the SELECT and the INSERT, since the server
        // computes them. A table whose columns are all generated writes no data.
        var columns = (await provider.GetColumnsAsync(schema, table)).Where(column => !column.IsGenerated).Select(column => column.Name).ToList();
        if (columns.Count == 0) return;
        var escapedColumns = columns.Select(Sql.EscapeId).ToList();
        // The same escaped list builds the SELECT and the INSERT head, so value positions always
        // line up with column names. CommandTimeout 0 removes the time limit for large tables.
        using var cmd = new MySqlCommand("SELECT " + string.Join(", ", escapedColumns) + " FROM " + Sql.Qualified(schema, table), provider.Connection)
        {
            CommandTimeout = 0
        };
        await using var reader = await cmd.ExecuteReaderAsync(token);
        if (reader.FieldCount == 0) return;

        string head = $"INSERT INTO {Sql.Qualified(schema, table)} ({string.Join(", ", escapedColumns)}) VALUES";
        var values = new object?[reader.FieldCount];
        var batch = new List<string>(options.RowsPerInsert);
        long total = 0;
        while (await reader.ReadAsync(token))
        {
            reader.GetValues(values);
            var row = new List<string>(values.Length);
            foreach (var value in values) row.Add(Literal(value));
            batch.Add("(" + string.Join(", ", row) + ")");
            total++;
            // For example, with 450 rows and 200 per insert, two statements of 200 rows are
            // written inside the loop, with progress reported after each. The remaining 50 rows
            // are written after the loop.
            if (batch.Count >= options.RowsPerInsert)
            {
                await w.WriteLineAsync(head + "\n" + string.Join(",\n", batch) + ";");
                batch.Clear();
                progress?.Report($"{table}: {Plural.Rows(total)}...");
            }
        }
        if (batch.Count > 0) await w.WriteLineAsync(head + "\n" + string.Join(",\n", batch) + ";");
        // The blank separator line is written only when at least one row was.
        if (total > 0) await w.WriteLineAsync();
    }

    private static async Task<(string charset, string collation)> GetSchemaCharsetAsync(DatabaseProvider provider, string schema)
    {
        using var cmd = new MySqlCommand(
            "SELECT DEFAULT_CHARACTER_SET_NAME, DEFAULT_COLLATION_NAME FROM information_schema.SCHEMATA WHERE SCHEMA_NAME=@s",
            provider.Connection);
        // The schema name goes in as a parameter. A missing schema row yields empty strings, which
        // the caller takes as a reason to omit the clause.
        cmd.Parameters.AddWithValue("@s", schema);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return ("", "");
        return (r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1));
    }

    private static async Task<string> ShowCreateAsync(DatabaseProvider provider, string kind, string schema, string name)
    {
        using var cmd = new MySqlCommand("SHOW CREATE " + kind + " " + Sql.Qualified(schema, name), provider.Connection);
        using var r = await cmd.ExecuteReaderAsync();
        // A missing row leaves an SQL comment in place of the definition, and the dump goes on.
        if (!await r.ReadAsync()) return "-- brak definicji " + kind + " " + name;
        // SHOW CREATE ma kilka kolumn (nazwa + definicja, dla widoków także character_set_client/collation_connection).
        // Poza sql_mode (dłuższym niż krótka procedura) definicja jest najdłuższym tekstem w wierszu.
        string best = "";
        for (int i = 0; i < r.FieldCount; i++)
            if (!r.IsDBNull(i) && r.GetName(i) != "sql_mode")
            {
                string text = Convert.ToString(r.GetValue(i)) ?? "";
                // Only a strictly longer text wins, so on equal lengths the earlier column is
                // kept.
                if (text.Length > best.Length) best = text;
            }
        return best;
    }

    /// <summary>
    /// Numbers and dates use the invariant culture, so a comma decimal separator in the UI culture
    /// never reaches the script and 1.5 stays 1.5. Binary data becomes a hex literal, so bytes 0A
    /// FF turn into X'0AFF'. DateTime keeps six fractional digits, and bool becomes 1 or 0.
    /// </summary>
    private static string Literal(object? value) => value switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        byte[] bytes => "X'" + Convert.ToHexString(bytes) + "'",
        DateTime d => Sql.EscapeLiteral(d.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)),
        TimeSpan d => Sql.EscapeLiteral(Sql.FormatTimeSpan(d)),
        byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0",
        _ => Sql.Utf8DataLiteral(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
    };
}

/// <summary>Okno zrzutu bazy do pliku SQL.</summary>
public sealed class DumpForm : LocalizedForm
{
    private readonly TextBox _path = new() { BorderStyle = BorderStyle.FixedSingle };
    private readonly CheckBox _structure = new() { Text = "Struktura tabel (CREATE TABLE)", Checked = true, AutoSize = true };
    private readonly CheckBox _data = new() { Text = "Dane (INSERT)", Checked = true, AutoSize = true };
    private readonly CheckBox _routines = new() { Text = "Widoki, procedury, funkcje, wyzwalacze, zdarzenia, sekwencje", Checked = true, AutoSize = true };
    private readonly CheckBox _drop = new() { Text = "Dodaj DROP ... IF EXISTS przed tworzeniem", Checked = true, AutoSize = true };

    public string FilePath => _path.Text.Trim();
    /// <summary>
    /// Builds a new Options on every read from the current checkbox states; RowsPerInsert keeps its
    /// default of 200.
    /// </summary>
    public DatabaseDump.Options Options => new()
    {
        Structure = _structure.Checked,
        Data = _data.Checked,
        Routines = _routines.Checked,
        DropBeforeCreate = _drop.Checked
    };

    public DumpForm(string schema)
    {
        Text = "Zrzut bazy " + schema + " do pliku SQL";
        Font = new Font("Segoe UI", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 250);

        Controls.Add(new Label { Text = "Plik docelowy:", AutoSize = true, Location = new Point(16, 20) });
        _path.Location = new Point(16, 42);
        _path.Width = 400;
        // The default target is the Documents folder, with a name made of the schema plus date and
        // minute, so dumps made in different minutes get distinct files.
        _path.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"{schema}_{DateTime.Now:yyyyMMdd_HHmm}.sql");
        Controls.Add(_path);
        var browse = new Button { Text = "...", Width = 72, Height = 24, Location = new Point(424, 41) };
        browse.Click += (_, _) =>
        {
            // Only the file name is passed to the dialog, not the folder of the current path.
            using var dialog = new SaveFileDialog { Filter = "Skrypt SQL (*.sql)|*.sql", FileName = Path.GetFileName(_path.Text) };
            if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = dialog.FileName;
        };
        Controls.Add(browse);

        _structure.Location = new Point(16, 82);
        _data.Location = new Point(16, 106);
        _routines.Location = new Point(16, 130);
        _drop.Location = new Point(16, 154);
        Controls.Add(_structure);
        Controls.Add(_data);
        Controls.Add(_routines);
        Controls.Add(_drop);

        var save = new Button { Text = "Zapisz zrzut", Width = 110, Height = 30, Location = new Point(294, 200) };
        save.Click += (_, _) =>
        {
            // FilePath is trimmed, so a path of only spaces is rejected here too, and the dialog
            // stays open until a name is given.
            if (FilePath.Length == 0)
            {
                UiMessageBox.Show(this, "Podaj plik docelowy.", "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Setting DialogResult on the modal form closes it. This handler is the only check,
            // and Enter reaches it through AcceptButton. The cancel button closes with Cancel and
            // checks nothing.
            DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Width = 90, Height = 30, Location = new Point(414, 200) };
        AcceptButton = save;
        CancelButton = cancel;
        Controls.Add(save);
        Controls.Add(cancel);
    }
}
