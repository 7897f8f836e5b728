/*
 * Tells MySQL and MariaDB apart, with Unknown as the default value.
 */
namespace MySQLFront.Database;

public enum ServerKind
{
	Unknown,
	MySql,
	MariaDb
}
