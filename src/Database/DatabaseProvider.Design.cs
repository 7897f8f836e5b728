/*
 * Queries of the table designer: the table's CHECK constraints and its options (engine, comment,
 * system versioning), read from information_schema with the schema and table as parameters.
 */
namespace MySQLFront.Database;

public abstract partial class DatabaseProvider
{
    /// <summary>
    /// Ograniczenia CHECK tabeli. Na MariaDB pomijane są ograniczenia kolumn (nazwane jak kolumna,
    /// np. json_valid dla JSON): należą do definicji kolumny i nie da się ich usunąć po nazwie.
    /// </summary>
    public async Task<List<CheckConstraintMeta>> GetCheckConstraintsAsync(string schema, string table)
    {
        using var cmd = Command(Version.Kind == ServerKind.MariaDb
            ? "SELECT CONSTRAINT_NAME, CHECK_CLAUSE FROM information_schema.CHECK_CONSTRAINTS WHERE CONSTRAINT_SCHEMA=@s " +
              "AND TABLE_NAME=@t AND CONSTRAINT_NAME NOT IN (SELECT COLUMN_NAME FROM information_schema.COLUMNS " +
              "WHERE TABLE_SCHEMA=@s AND TABLE_NAME=@t) ORDER BY CONSTRAINT_NAME"
            : "SELECT c.CONSTRAINT_NAME, c.CHECK_CLAUSE FROM information_schema.CHECK_CONSTRAINTS c " +
              "JOIN information_schema.TABLE_CONSTRAINTS t ON t.CONSTRAINT_SCHEMA=c.CONSTRAINT_SCHEMA " +
              "AND t.CONSTRAINT_NAME=c.CONSTRAINT_NAME WHERE t.CONSTRAINT_TYPE='CHECK' AND t.TABLE_SCHEMA=@s " +
              "AND t.TABLE_NAME=@t ORDER BY c.CONSTRAINT_NAME", schema, table);
        using var r = await cmd.ExecuteReaderAsync();
        var checks = new List<CheckConstraintMeta>();
        while (await r.ReadAsync()) checks.Add(new CheckConstraintMeta { Name = r.GetString(0), Clause = r.GetString(1) });
        return checks;
    }

    /// <summary>Silnik, komentarz tabeli i to, czy jest wersjonowana systemowo (MariaDB).</summary>
    public async Task<(string Engine, string Comment, bool Versioned)> GetTableOptionsAsync(string schema, string table)
    {
        using var cmd = Command("SELECT ENGINE, TABLE_COMMENT, TABLE_TYPE FROM information_schema.TABLES " +
            "WHERE TABLE_SCHEMA=@s AND TABLE_NAME=@t", schema, table);
        using var r = await cmd.ExecuteReaderAsync();
        await r.ReadAsync();
        return (r.IsDBNull(0) ? "" : r.GetString(0), r.GetString(1), r.GetString(2) == "SYSTEM VERSIONED");
    }
}
