/*
 * Plain metadata records for columns, indexes, foreign keys, check constraints, accounts and
 * object lists. Their computed properties derive flags and display text from the raw string
 * fields, comparing keywords case-insensitively.
 */
namespace MySQLFront.Database;

public sealed class ColumnMeta
{
	public string Name = "";
	public string ColumnType = "";   // e.g. int(11) unsigned
	public string DataType = "";     // e.g. int
	public bool Nullable;
	public string Key = "";         // PRI / UNI / MUL / ""
	/// <summary>
	/// Left null when the column has no default, so an empty string can still stand for a real
	/// empty default.
	/// </summary>
	public string Default;           // NULL if no default
	public string Extra = "";       // auto_increment / virtual generated / ...
	public string Comment = "";
	public string CharacterSet = "";
	public string Collation = "";
	public string GenerationExpression; // nie-null = kolumna generowana/obliczana

	public bool IsPrimaryKey => Key.Equals("PRI", StringComparison.OrdinalIgnoreCase);
	public bool IsAutoIncrement => Extra.Contains("auto_increment", StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// A null or empty expression both count as not generated.
	/// </summary>
	public bool IsGenerated => !string.IsNullOrEmpty(GenerationExpression);
}

public sealed class IndexMeta
{
	public string Name = "";
	public string IndexType = "";   // BTREE / FULLTEXT / HASH ...
	public bool Unique;
	public List<string> Columns { get; } = new();
	/// <summary>
	/// The name PRIMARY wins over everything else. FULLTEXT, SPATIAL and VECTOR types are returned
	/// in upper case, and anything else becomes UNIQUE or INDEX; for example, a unique BTREE index
	/// named idx_email yields UNIQUE.
	/// </summary>
	public string TypeText => Name.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)
		? "PRIMARY"
		: (IndexType.Equals("FULLTEXT", StringComparison.OrdinalIgnoreCase)
			|| IndexType.Equals("SPATIAL", StringComparison.OrdinalIgnoreCase)
			|| IndexType.Equals("VECTOR", StringComparison.OrdinalIgnoreCase))
			? IndexType.ToUpperInvariant()
			: (Unique ? "UNIQUE" : "INDEX");
}

public sealed class ForeignKeyMeta
{
	public string Name = "";
	public List<string> Columns { get; } = new();
	public string RefSchema = "";
	public string RefTable = "";
	public List<string> RefColumns { get; } = new();
	public string OnUpdate = "";
	public string OnDelete = "";
	public string ColumnsText => string.Join(", ", Columns);
	/// <summary>
	/// Shows the referenced table without RefSchema, for example users (id).
	/// </summary>
	public string ReferenceText => RefTable + " (" + string.Join(", ", RefColumns) + ")";
}

public sealed class CheckConstraintMeta
{
	public string Name = "";
	public string Clause = "";
}

public sealed class UserAccount
{
	public string User = "";
	public string Host = "";
	public bool IsRole;
	public int MaxQueriesPerHour;
	public int MaxUpdatesPerHour;
	public int MaxConnectionsPerHour;
	public int MaxUserConnections;
	/// <summary>PASSWORD EXPIRE NEVER ustawione na koncie.</summary>
	public bool PasswordNeverExpires;
	/// <summary>Kiedy hasło wygasa (lub wygasło); null, gdy nie ma terminu.</summary>
	public DateTime? CredentialsExpire;
	/// <summary>
	/// Roles are shown by name alone, and accounts as user@host.
	/// </summary>
	public string Display => IsRole ? User : User + "@" + Host;
}

public sealed class ObjectSummary
{
	public string Name = "";
	public string Type = "";
	public long Rows;
	public long SizeBytes;
	public string Engine = "";
	public string Collation = "";
	public string Comment = "";
}
