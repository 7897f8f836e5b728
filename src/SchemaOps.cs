/*
 * Runs index, foreign key, maintenance and copy statements on the connection held by a
 * DatabaseProvider. The add and drop methods load metadata, show a dialog on the given owner
 * window, ask for confirmation before anything is dropped, and then send one statement through
 * ExecuteAsync. Their bool result is true only when a statement was actually sent, so a caller can
 * tell a cancelled dialog from a real change. Maintenance and duplication take no dialog: the
 * caller drives them directly, and maintenance returns the server's result rows. Every command
 * runs with no client timeout, and server errors reach the caller as exceptions.
 */
using MySQLFront.Database;
using MySqlConnector;
using System.Data;

namespace MySQLFront;

/// <summary>
/// Struktura i utrzymanie tabeli: dodawanie indeksów i kluczy obcych, konserwacja
/// (ANALYZE/OPTIMIZE/CHECK/REPAIR) oraz duplikowanie tabeli.
/// Ops-e dostają okno właściciela, żeby ich ewentualny dialog się na nim pojawił.
/// </summary>
internal static class SchemaOps
{
    /// <summary>Opcje konserwacji z opisami.</summary>
    internal static readonly (string Label, string Keyword)[] MaintenanceKinds =
    [
        ("Analizuj tabelę (ANALYZE)", "ANALYZE"),
        ("Optymalizuj tabelę (OPTIMIZE)", "OPTIMIZE"),
        ("Sprawdź tabelę (CHECK)", "CHECK"),
        ("Napraw tabelę (REPAIR)", "REPAIR"),
    ];

    /// <summary>
    /// An empty column list returns false without any message. The provider's vector-index flag is
    /// passed on to IndexForm.
    /// </summary>
    public static async Task<bool> AddIndexAsync(IWin32Window owner,
        DatabaseProvider provider, string schema, string table)
    {
        List<ColumnMeta> columns = await provider.GetColumnsAsync(schema, table);
        if (columns.Count == 0) return false;

        using IndexForm dlg = new(schema, table, columns, provider.SupportsVectorIndexes);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
        // The statement text comes whole from IndexForm.Sql; nothing is added to it here.
        await ExecuteAsync(provider, dlg.Sql);
        return true;
    }

    public static async Task<bool> DropIndexAsync(IWin32Window owner,
        DatabaseProvider provider, string schema, string table)
    {
        // Klucza głównego nie ruszamy tu wprost.
        var indexes = (await provider.GetIndexesAsync(schema, table))
            .Where(i => !i.Name.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)).ToList();
        // The count is taken after PRIMARY is filtered out, so a table whose only index is its
        // primary key ends up here.
        if (indexes.Count == 0)
        {
            UiMessageBox.Show(owner, "Tabela nie ma indeksów innych niż klucz główny.",
                "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        using ChooseForm dlg = new("Usuń indeks", "Wybierz indeks do usunięcia:",
            indexes.Select(i => $"{i.Name}  ({i.TypeText}: {string.Join(", ", i.Columns)})"));
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Selected == null) return false;

        // SelectedIndex is a position among the displayed strings, which were built from indexes
        // in the same order. It therefore maps straight back to the filtered list and to the
        // unformatted index name.
        string name = indexes[dlg.SelectedIndex].Name;
        if (UiMessageBox.Show(owner, $"Usunąć indeks „{name}” z tabeli {schema}.{table}?",
                "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;

        // The index name goes through Sql.EscapeId and the table through Sql.Qualified, so names
        // are not pasted raw into the statement.
        await ExecuteAsync(provider,
            $"ALTER TABLE {Sql.Qualified(schema, table)} DROP INDEX {Sql.EscapeId(name)}");
        return true;
    }

    public static async Task<bool> AddForeignKeyAsync(IWin32Window owner,
        DatabaseProvider provider, string schema, string table)
    {
        List<ColumnMeta> columns = await provider.GetColumnsAsync(schema, table);
        List<string> tables = await provider.GetTablesAsync(schema);
        // An empty column list and a schema with fewer than two tables both end here, with the
        // same message about needing a second table.
        if (columns.Count == 0 || tables.Count < 2)
        {
            UiMessageBox.Show(owner, "Do utworzenia klucza obcego potrzebna jest druga tabela w tej bazie.",
                "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        using ForeignKeyForm dlg = new(provider, schema, table, columns, tables);
        if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
        await ExecuteAsync(provider, dlg.Sql);
        return true;
    }

    public static async Task<bool> DropForeignKeyAsync(IWin32Window owner,
        DatabaseProvider provider, string schema, string table)
    {
        var keys = await provider.GetForeignKeysAsync(schema, table);
        if (keys.Count == 0)
        {
            UiMessageBox.Show(owner, "Tabela nie ma kluczy obcych.",
                "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        using ChooseForm dlg = new("Usuń klucz obcy", "Wybierz klucz obcy do usunięcia:",
            keys.Select(k => $"{k.Name}  ({k.ColumnsText} → {k.ReferenceText})"));
        if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Selected == null) return false;

        // Same mapping as for indexes: the chosen position indexes keys directly, and only the
        // key's Name is used in the statement.
        string name = keys[dlg.SelectedIndex].Name;
        if (UiMessageBox.Show(owner, $"Usunąć klucz obcy „{name}” z tabeli {schema}.{table}?",
                "MySQLFront", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;

        await ExecuteAsync(provider,
            $"ALTER TABLE {Sql.Qualified(schema, table)} DROP FOREIGN KEY {Sql.EscapeId(name)}");
        return true;
    }

    /// <summary>
    /// Uruchamia ANALYZE/OPTIMIZE/CHECK/REPAIR na tabeli i zwraca jej odpowiedź
    /// (Msg_type: status/error/...). Maintenance potrafi trwać długo, więc bez limitu.
    /// </summary>
    public static async Task<DataTable> MaintenanceAsync(DatabaseProvider provider,
        string keyword, string schema, string table)
    {
        using MySqlCommand cmd = new(keyword + " TABLE " + Sql.Qualified(schema, table), provider.Connection)
        { CommandTimeout = 0 };
        using MySqlDataReader reader = await cmd.ExecuteReaderAsync();
        // The keyword is concatenated unquoted, so it is expected to be one of the
        // MaintenanceKinds keywords. ResultTable.Read turns the reader into a DataTable before the
        // command and reader are disposed.
        return ResultTable.Read(reader);
    }

    /// <summary>Tworzy kopię tabeli: samą strukturę (CREATE TABLE ... LIKE) albo strukturę i dane.</summary>
    public static async Task DuplicateTableAsync(DatabaseProvider provider,
        string schema, string source, string target, bool withData)
    {
        // The copy takes two statements. LIKE first creates the empty target, and rows are copied
        // only when withData is set. SELECT * lines up with the target because its columns were
        // created from the source.
        await ExecuteAsync(provider,
            $"CREATE TABLE {Sql.Qualified(schema, target)} LIKE {Sql.Qualified(schema, source)}");
        if (withData)
            await ExecuteAsync(provider,
                $"INSERT INTO {Sql.Qualified(schema, target)} SELECT * FROM {Sql.Qualified(schema, source)}");
    }

    /// <summary>
    /// A CommandTimeout of 0 removes the client-side limit, so long ALTER or INSERT statements are
    /// not cut off. Failures come back as exceptions from ExecuteNonQueryAsync.
    /// </summary>
    private static async Task ExecuteAsync(DatabaseProvider provider, string sql)
    {
        using MySqlCommand cmd = new(sql, provider.Connection) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync();
    }
}
