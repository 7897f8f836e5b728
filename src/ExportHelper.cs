/*
 * Turns query results into files: CSV with semicolon separators, or one INSERT statement per row.
 * The async pair streams rows straight from an open MySqlDataReader. The interactive pair asks for
 * a path in a save dialog and then writes an in-memory DataTable through private synchronous
 * writers. Both paths format each value the same way: CsvUtility.FormatField for CSV and
 * SqlLiteral for SQL. Every writer overwrites the target file and emits UTF-8 with a byte order
 * mark.
 */
using System.Data;
using System.Text;
using MySqlConnector;
using MySQLFront.Database;

namespace MySQLFront;

/// <summary>Eksport wyników zapytania do CSV i SQL (INSERT).</summary>
public static class ExportHelper
{
    /// <summary>Pisze wiersze z readera do pliku CSV (streamem, nie buforując całej tabeli).</summary>
    public static async Task WriteCsvAsync(MySqlDataReader reader, string path, CancellationToken token = default)
    {
        // The false argument truncates any existing file, and UTF8Encoding(true) writes a byte
        // order mark at the start.
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));

        var header = new List<string>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            header.Add(reader.GetName(i));
        }

        // The header is written before any row is read, so a result with zero rows still produces
        // a file holding just this line.
        await writer.WriteLineAsync(string.Join(";",
            header.ConvertAll(CsvUtility.FormatField)));

        // One buffer serves every row; GetValues overwrites it and the row is fully formatted
        // before the next ReadAsync, so reuse is consistent. The token is checked only by
        // ReadAsync; the writes themselves ignore it.
        var values = new object[reader.FieldCount];
        while (await reader.ReadAsync(token))
        {
            reader.GetValues(values);
            var fields = new List<string>(values.Length);
            foreach (var value in values)
            {
                fields.Add(CsvUtility.FormatField(value));
            }

            await writer.WriteLineAsync(string.Join(";", fields));
        }
    }

    /// <summary>Pisze wiersze z readera jako instrukcje INSERT INTO.</summary>
    public static async Task WriteSqlInsertsAsync(
        MySqlDataReader reader, string schema, string tableName, string path,
        CancellationToken token = default)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));

        var header = new List<string>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            header.Add(reader.GetName(i));
        }

        // The column list and target name do not change between rows, so the prefix is built once.
        // Each row becomes a complete single-line statement, and zero rows leave the file empty.
        var prefix = $"INSERT INTO {Sql.Qualified(schema, tableName)} " +
                     $"({string.Join(", ", header.ConvertAll(Sql.EscapeId))}) VALUES ";

        var values = new object[reader.FieldCount];
        while (await reader.ReadAsync(token))
        {
            reader.GetValues(values);
            var fields = new List<string>(values.Length);
            foreach (var value in values)
            {
                fields.Add(SqlLiteral(value));
            }

            await writer.WriteLineAsync($"{prefix}({string.Join(", ", fields)});");
        }
    }

    /// <summary>Okno „Zapisz jako” z filtrem CSV — pisze wynik do wskazanego pliku.</summary>
    public static void ExportCsvInteractive(DataTable table, string suggestedName)
    {
        using var dialog = new SaveFileDialog { Filter = "Plik CSV (*.csv)|*.csv", FileName = suggestedName + ".csv" };
        // Cancelling the dialog returns before any file is created or touched.
        if (dialog.ShowDialog() != DialogResult.OK) return;

        try
        {
            // Any exception from writing is caught below and shown using only its Message; the
            // success count is table.Rows.Count.
            WriteCsv(table, dialog.FileName);
            UiMessageBox.Show($"Wyeksportowano {table.Rows.Count} wierszy do:\n{dialog.FileName}",
                "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            UiMessageBox.Show("Błąd eksportu: " + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>Okno „Zapisz jako” z filtrem SQL — pisze instrukcje INSERT do wskazanego pliku.</summary>
    public static void ExportSqlInteractive(DataTable table, string schema, string tableName)
    {
        // Only tableName feeds the suggested file name; schema is used solely inside the generated
        // statements.
        using var dialog = new SaveFileDialog { Filter = "Skrypt SQL (*.sql)|*.sql", FileName = tableName + ".sql" };
        if (dialog.ShowDialog() != DialogResult.OK) return;

        try
        {
            WriteSqlInserts(table, schema, tableName, dialog.FileName);
            UiMessageBox.Show($"Wyeksportowano {table.Rows.Count} wierszy do:\n{dialog.FileName}",
                "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            UiMessageBox.Show("Błąd eksportu: " + ex.Message, "MySQLFront", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Header and values both iterate table.Columns, so field order always matches the header
    /// order.
    /// </summary>
    private static void WriteCsv(DataTable table, string path)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        writer.WriteLine(string.Join(";", GetColumnNames(table).ConvertAll(CsvUtility.FormatField)));
        foreach (DataRow row in table.Rows)
        {
            writer.WriteLine(string.Join(";",
                GetRowValues(table, row, CsvUtility.FormatField)));
        }
    }

    /// <summary>
    /// The column list is escaped once and reused for every row's statement.
    /// </summary>
    private static void WriteSqlInserts(DataTable table, string schema, string tableName, string path)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        var columnList = string.Join(", ", GetColumnNames(table).ConvertAll(Sql.EscapeId));
        foreach (DataRow row in table.Rows)
        {
            var values = new List<string>();
            foreach (DataColumn column in table.Columns)
            {
                values.Add(SqlLiteral(row[column]));
            }

            writer.WriteLine($"INSERT INTO {Sql.Qualified(schema, tableName)} ({columnList}) VALUES " +
                             $"({string.Join(", ", values)});");
        }
    }

    /// <summary>
    /// Maps a single cell value to SQL literal text, choosing a case by the value's runtime type.
    /// </summary>
    internal static string SqlLiteral(object? value)
    {
        // Both a C# null and DBNull become the bare keyword NULL, never a quoted string.
        if (value is null || value is DBNull)
        {
            return "NULL";
        }

        switch (value)
        {
            case bool flag:
                // Booleans are written as 1 or 0.
                return flag ? "1" : "0";
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                // InvariantCulture forces a dot decimal separator, so 3.5m becomes 3.5 even under
                // a locale that would print 3,5.
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "0";
            case DateTime dateTime:
                // Six fractional digits keep microseconds; the time is written as is, with no time
                // zone conversion.
                return Sql.EscapeLiteral(dateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff",
                    System.Globalization.CultureInfo.InvariantCulture));
            case TimeSpan timeSpan:
                return Sql.EscapeLiteral(Sql.FormatTimeSpan(timeSpan));
            case byte[] bytes:
                // Binary data becomes a hex literal, for example bytes 0x0A and 0xFF give X'0AFF'.
                return "X'" + Convert.ToHexString(bytes) + "'";
            default:
                // Any other type goes through Convert.ToString with the current culture, and the
                // result is wrapped by Sql.Utf8DataLiteral.
                return Sql.Utf8DataLiteral(Convert.ToString(value) ?? "");
        }
    }

    private static List<string> GetColumnNames(DataTable table)
    {
        var names = new List<string>();
        foreach (DataColumn column in table.Columns)
        {
            names.Add(column.ColumnName);
        }

        return names;
    }

    /// <summary>
    /// Applies the given formatter to each cell in column order; used for CSV rows, while the SQL
    /// writer builds its values inline.
    /// </summary>
    private static List<string> GetRowValues(DataTable table, DataRow row, Func<object?, string> format)
    {
        var values = new List<string>();
        foreach (DataColumn column in table.Columns)
        {
            values.Add(format(row[column]));
        }

        return values;
    }
}
