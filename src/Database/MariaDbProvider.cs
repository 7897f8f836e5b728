/*
 * Reports MariaDB feature support to the shared provider base. Each capability switches on only
 * from the server version that Version.AtLeast checks, and connection handling and DDL logic come
 * from the base class.
 */
using MySqlConnector;

namespace MySQLFront.Database;

/// <summary>
/// Provider dla MariaDB: sekwencje (CREATE SEQUENCE), RETURNING, indeksy VECTOR i role.
/// Większość operacji DDL/stanu jest wspólna z MySQL, więc dziedziczy implementację bazową.
/// </summary>
public sealed class MariaDbProvider : DatabaseProvider
{
	public MariaDbProvider(MySqlConnection connection, ServerVersion version)
		: base(connection, version) { }

	// MariaDB NIE ma natywnego typu JSON — JSON to tylko alias LONGTEXT z CHECK (json_valid).
	public override bool HasNativeJsonType => false;

	/// <summary>
	/// Sequences, RETURNING and vector indexes each have their own version threshold. For example,
	/// a 10.4 server gets sequences but not RETURNING or vector indexes.
	/// </summary>
	public override bool SupportsSequences => Version.AtLeast(10, 3);
	public override bool SupportsReturning => Version.AtLeast(10, 5);
	public override bool SupportsVectorIndexes => Version.AtLeast(11, 7);
	public override string EngineLabel => "MariaDB";

	// MariaDB 10.1+ ma role i kolumnę mysql.user.is_role.
	public override bool SupportsRoles => Version.AtLeast(10, 1);
	/// <summary>
	/// Set to true because MariaDB stores roles in mysql.user, marked by the is_role column.
	/// </summary>
	protected override bool HasIsRoleColumn => true;

	public override DatabaseProvider WithConnection(MySqlConnection connection)
		=> new MariaDbProvider(connection, Version);
}
