namespace SqlClient.Console.Core;

using System.Data.Common;

/// <summary>
/// Providers de bases supportés. Détermine le driver utilisé et la syntaxe du SQL
/// transmis par <c>exec</c> (T-SQL pour SQL Server, MySQL pour MySQL/SingleStore/MariaDB,
/// PostgreSQL pour PostgreSQL/CockroachDB/YugabyteDB).
/// Les providers <c>MemSQL</c> et <c>MariaDB</c> historiques restent acceptés et normalisés
/// vers <see cref="MySql"/> (wire-compatible).
/// </summary>
public enum DatabaseProviderEnum
{
    SqlServer,
    MySql,
    PostgreSql
}
