/*
 * Builds SQL text pieces (quoted identifiers, string, hex and TIME literals). It copies
 * MySqlDataReader results into DataTables, either in full or capped at a row count with a
 * truncation flag.
 */
using System.Data;
using MySqlConnector;

namespace MySQLFront.Database;

public static class Sql
{
	/// <summary>
	/// Backticks inside the name are doubled, so a`b becomes `a``b`.
	/// </summary>
	public static string EscapeId(string id) => "`" + id.Replace("`", "``") + "`";

	public static string Qualified(string schema, string name) => EscapeId(schema) + "." + EscapeId(name);

	/// <summary>
	/// Backslashes and single quotes are doubled, so O'Neil\ becomes 'O''Neil\\'.
	/// </summary>
	public static string EscapeLiteral(string s) => "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";

	/// <summary>Text data literal: the UTF-8 bytes of the text as a hex literal,
	/// converted to utf8mb4 on the server.</summary>
	public static string Utf8DataLiteral(string s)
		=> "CONVERT(X'" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(s)) + "' USING utf8mb4)";

	/// <summary>Produces a MySQL TIME literal (hours may exceed 24) with a
	/// six-digit microsecond fraction.</summary>
	public static string FormatTimeSpan(TimeSpan value)
	{
		string sign = value < TimeSpan.Zero ? "-" : "";
		TimeSpan abs = value.Duration();
		// Whole days are folded into the hours, so 1 day 2 h 3 min 4.5 s gives 26:03:04.500000.
		// The sub-second ticks are divided by 10 to turn 100 ns ticks into microseconds.
		long hours = (long)abs.Days * 24 + abs.Hours;
		long fraction = (abs.Ticks % TimeSpan.TicksPerSecond) / 10; // microseconds
		return $"{sign}{hours:00}:{abs.Minutes:00}:{abs.Seconds:00}.{fraction:000000}";
	}
}

public static class ResultTable
{
	public static DataTable Read(MySqlDataReader reader)
	{
		DataTable table = new DataTable();
		for (int i = 0; i < reader.FieldCount; i++)
		{
			string name = reader.GetName(i);
			// Unnamed columns are called Kolumna plus their one-based position, and repeated names
			// get _2, _3 and so on, so id, id becomes id, id_2.
			if (string.IsNullOrEmpty(name)) name = $"Kolumna{i + 1}";
			string unique = name;
			int suffix = 2;
			while (table.Columns.Contains(unique))
				unique = $"{name}_{suffix++}";
			Type colType;
			try { colType = reader.GetFieldType(i) ?? typeof(object); }
			catch { colType = typeof(object); }
			table.Columns.Add(unique, colType);
		}

		object?[] values = new object?[reader.FieldCount];
		while (reader.Read())
		{
			reader.GetValues(values);
			table.Rows.Add(values);
		}
		table.AcceptChanges();
		return table;
	}

	public readonly record struct LimitedResult(DataTable Table, bool Truncated);

	public static async Task<LimitedResult> ReadAsync(MySqlDataReader reader, int maxRows,
		CancellationToken token = default)
	{
		DataTable dt = CreateSchema(reader);

		object?[] values = new object?[reader.FieldCount];
		bool truncated = false;
		while (await reader.ReadAsync(token))
		{
			// The cap is checked after a row has been read, so Truncated is true only when a row
			// beyond maxRows exists. With maxRows 100, exactly 100 rows give false and 101 give
			// true.
			if (dt.Rows.Count >= maxRows) { truncated = true; break; }
			reader.GetValues(values);
			dt.Rows.Add(values);
		}
		dt.AcceptChanges();
		return new LimitedResult(dt, truncated);
	}

	private static DataTable CreateSchema(MySqlDataReader reader)
	{
		DataTable table = new DataTable();
		for (int i = 0; i < reader.FieldCount; i++)
		{
			string name = reader.GetName(i);
			if (string.IsNullOrEmpty(name)) name = $"Kolumna{i + 1}";
			string unique = name;
			int suffix = 2;
			while (table.Columns.Contains(unique))
				unique = $"{name}_{suffix++}";
			Type colType;
			try { colType = reader.GetFieldType(i) ?? typeof(object); }
			catch { colType = typeof(object); }
			table.Columns.Add(unique, colType);
		}
		return table;
	}
}
