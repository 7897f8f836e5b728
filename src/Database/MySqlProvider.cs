/*
 * Reports MySQL feature support: native JSON, and never sequences, RETURNING or vector indexes
 * whatever the version, with roles only from 8.0.
 */
using MySqlConnector;

namespace MySQLFront.Database;

/// <summary>
/// Provider dla MySQL: typ natywny JSON, brak sekwencji i RETURNING,
/// brak indeksów VECTOR. Reszta logiki DDL/stanu jest wspólna z MariaDB.
/// </summary>
public sealed class MySqlProvider : DatabaseProvider
{
	public MySqlProvider(MySqlConnection connection, ServerVersion version)
		: base(connection, version) { }

	public override bool HasNativeJsonType => true;
	public override bool SupportsSequences => false;
	public override bool SupportsReturning => false;
	public override bool SupportsVectorIndexes => false;
	public override string EngineLabel => "MySQL";

	// MySQL 8.0+ ma role. MySQL nie ma kolumny is_role w mysql.user.
	public override bool SupportsRoles => Version.AtLeast(8, 0);

	/// <summary>
	/// Builds a provider for another connection but reuses the Version already held, so the server
	/// version is not detected again.
	/// </summary>
	public override DatabaseProvider WithConnection(MySqlConnection connection)
		=> new MySqlProvider(connection, Version);
}
