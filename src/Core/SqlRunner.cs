/*
 * Opens connections to SQL Server, MySQL or PostgreSQL and runs SQL text, returning raw result
 * sets. CreateConnection builds a provider-specific connection string from the database config and
 * credential. Open turns the listed connection failures into a CliException carrying the
 * connection exit code. Execute and ExecuteScript run the text under a CancellationTokenSource
 * deadline and read every result set that has columns through ReadResultSet, which caps rows at
 * maxRows and normalizes values. SQL errors and timeouts come back inside SqlExecution rather than
 * as exceptions.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;

namespace SqlClient.Console.Core;

// Jeu de résultats BRUT (valeurs scalaires natives)
public sealed record SqlResultSet(List<string> Columns, List<Dictionary<string, object?>> Rows,
    int RowCount, bool Truncated);

/// <summary>
/// Error is null both on success and on timeout, and TimedOut separates the two cases. DurationMs
/// is measured from just before the first command runs.
/// </summary>
public sealed record SqlExecution(List<SqlResultSet> ResultSets, int RowsAffected, string? Error,
    long DurationMs, bool TimedOut);

public static class SqlRunner
{
    /// <summary>
    /// Any provider other than SqlServer and MySql is labelled postgresql, which matches the
    /// default branch of CreateConnection.
    /// </summary>
    public static string ProviderLabel(DatabaseProviderEnum provider) => provider switch
    {
        DatabaseProviderEnum.SqlServer => "sqlserver",
        DatabaseProviderEnum.MySql => "mysql",
        _ => "postgresql",
    };

    public static string Describe(DatabaseConfig database) =>
        $"{ProviderLabel(database.Provider)} {database.Host}:{database.EffectivePort}/{database.Database}";

    public static DbConnection CreateConnection(DatabaseConfig database, DatabaseCredential credential,
        int connectTimeoutSeconds)
    {
        // An empty or null user name, or a null password, is rejected before any builder is
        // created. An empty password is accepted.
        if (string.IsNullOrEmpty(credential.UserName) || credential.Password is null)
            throw new CliException(ExitCodes.ConfigurationError, "identifiants incomplets (utilisateur/mot de passe).");
        switch (database.Provider)
        {
            case DatabaseProviderEnum.SqlServer:
                // A SQL Server port goes after a comma in DataSource: Host "db" with Port 1433
                // gives "db,1433".
                var ssb = new SqlConnectionStringBuilder
                {
                    DataSource = database.Port is null ? database.Host : $"{database.Host},{database.Port}",
                    InitialCatalog = database.Database,
                    UserID = credential.UserName,
                    Password = credential.Password,
                    ConnectTimeout = connectTimeoutSeconds,
                    TrustServerCertificate = database.TrustServerCertificate,
                };
                // Only an explicit Encrypt == false relaxes encryption; a null Encrypt keeps the
                // builder default.
                if (database.Encrypt == false)
                    ssb.Encrypt = SqlConnectionEncryptOption.Optional;
                return new SqlConnection(ssb.ConnectionString);
            case DatabaseProviderEnum.MySql:
                // A negative timeout is clamped to 0 before the cast to uint, so the cast cannot
                // wrap to a huge value.
                var msb = new MySqlConnectionStringBuilder
                {
                    Server = database.Host,
                    Database = database.Database,
                    UserID = credential.UserName,
                    Password = credential.Password,
                    ConnectionTimeout = (uint)Math.Max(0, connectTimeoutSeconds),
                    AllowUserVariables = true,
                };
                if (database.Port is int mp)
                    msb.Port = (uint)mp;
                // Encrypt == false disables SSL, and TrustServerCertificate forces Required.
                // Otherwise the builder default is kept.
                if (database.Encrypt == false)
                    msb.SslMode = MySqlSslMode.Disabled;
                else if (database.TrustServerCertificate)
                    msb.SslMode = MySqlSslMode.Required;
                return new MySqlConnection(msb.ConnectionString);
            default:
                // Every provider value not matched above is treated as PostgreSQL.
                var nsb = new NpgsqlConnectionStringBuilder
                {
                    Host = database.Host,
                    Database = database.Database,
                    Username = credential.UserName,
                    Password = credential.Password,
                    Timeout = connectTimeoutSeconds,
                };
                if (database.Port is int np)
                    nsb.Port = np;
                if (database.Encrypt == false)
                    nsb.SslMode = SslMode.Disable;
                else if (database.TrustServerCertificate)
                    nsb.SslMode = SslMode.Require; // chiffré, certificat jamais vérifié
                return new NpgsqlConnection(nsb.ConnectionString);
        }
    }
    // exit code 255 (connexion BDD impossible).
    public static void Open(DbConnection connection, string host)
    {
        try
        {
            connection.Open();
        }
        catch (Exception exception) when (
            exception is DbException or TimeoutException or InvalidOperationException
            or System.Net.Sockets.SocketException or IOException or
               System.Security.Authentication.AuthenticationException)
        {
            // Only the listed exception types are wrapped; any other exception propagates
            // unchanged.
            throw new CliException(ExitCodes.ConnectionError,
                $"erreur de connexion ({host}) : {exception.Message}");
        }
    }

    public static SqlExecution Execute(DbConnection connection, string sql, TimeSpan timeout, int maxRows)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // With the provider timeout disabled, the token is the only deadline.
        command.CommandTimeout = 0; // le délai est géré par CancellationTokenSource
        // A zero or negative timeout creates a token that never fires, so the call has no
        // deadline.
        using var cts = timeout > TimeSpan.Zero ? new CancellationTokenSource(timeout) : new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        var sets = new List<SqlResultSet>();
        try
        {
            // Blocking on the async calls lets the token interrupt both the command and each read.
            using var reader = command.ExecuteReaderAsync(cts.Token).GetAwaiter().GetResult();
            do
            {
                // A statement without columns, such as an UPDATE, adds no set but still counts
                // toward RecordsAffected.
                if (reader.FieldCount > 0)
                    sets.Add(ReadResultSet(reader, maxRows, cts.Token));
            } while (reader.NextResultAsync(cts.Token).GetAwaiter().GetResult());
            // RecordsAffected is read after Close. A value of -1, which is reported when no rows
            // were changed, is clamped to 0.
            reader.Close();
            // TimedOut can still be true when the deadline expired right after the last read
            // succeeded.
            return new SqlExecution(sets, Math.Max(0, reader.RecordsAffected), null, stopwatch.ElapsedMilliseconds,
                cts.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return new SqlExecution(sets, 0, null, stopwatch.ElapsedMilliseconds, true);
        }
        catch (DbException) when (cts.IsCancellationRequested)
        {
            return new SqlExecution(sets, 0, null, stopwatch.ElapsedMilliseconds, true);
        }
        catch (DbException exception)
        {
            // Sets read before the error are kept in the result.
            return new SqlExecution(sets, 0, exception.Message, stopwatch.ElapsedMilliseconds, false);
        }
    }

    // Exécution d'un script découpé en lots avec un délai global commun.
    // Avec transaction, une erreur ou un dépassement de délai annule toutes les modifications du script.
    public static SqlExecution ExecuteScript(DbConnection connection, IReadOnlyList<string> batches,
        TimeSpan timeout, int maxRows, bool useTransaction)
    {
        // A single batch without a transaction reuses Execute. All other cases share one deadline
        // across every batch: with a 30 s timeout, three 10 s batches use the whole budget.
        if (batches.Count == 1 && !useTransaction)
            return Execute(connection, batches[0], timeout, maxRows);

        using var cts = timeout > TimeSpan.Zero ? new CancellationTokenSource(timeout) : new CancellationTokenSource();
        var stopwatch = Stopwatch.StartNew();
        var sets = new List<SqlResultSet>();
        var rowsAffected = 0;
        DbTransaction? transaction = null;
        try
        {
            if (useTransaction)
                transaction = connection.BeginTransaction();
            foreach (var batch in batches)
            {
                using var command = connection.CreateCommand();
                command.CommandText = batch;
                command.CommandTimeout = 0;
                if (transaction is not null)
                    command.Transaction = transaction;
                using var reader = command.ExecuteReaderAsync(cts.Token).GetAwaiter().GetResult();
                do
                {
                    if (reader.FieldCount > 0)
                        sets.Add(ReadResultSet(reader, maxRows, cts.Token));
                } while (reader.NextResultAsync(cts.Token).GetAwaiter().GetResult());
                reader.Close();
                // Affected rows accumulate per batch: batches changing 2 and 5 rows give 7.
                rowsAffected += Math.Max(0, reader.RecordsAffected);
            }
            // Commit happens only after every batch has finished reading.
            transaction?.Commit();
            return new SqlExecution(sets, rowsAffected, null, stopwatch.ElapsedMilliseconds,
                cts.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Sets and affected counts gathered before the failure are returned together with the
            // rollback.
            TryRollback(transaction);
            return new SqlExecution(sets, rowsAffected, null, stopwatch.ElapsedMilliseconds, true);
        }
        catch (DbException) when (cts.IsCancellationRequested)
        {
            TryRollback(transaction);
            return new SqlExecution(sets, rowsAffected, null, stopwatch.ElapsedMilliseconds, true);
        }
        catch (DbException exception)
        {
            TryRollback(transaction);
            return new SqlExecution(sets, rowsAffected, exception.Message, stopwatch.ElapsedMilliseconds, false);
        }
        finally
        {
            // The transaction is disposed on every path, after any commit or rollback.
            transaction?.Dispose();
        }
    }

    /// <summary>
    /// Rollback errors are swallowed, so the caller still receives the original timeout or SQL
    /// error.
    /// </summary>
    private static void TryRollback(DbTransaction? transaction)
    {
        if (transaction is null)
            return;
        try
        {
            transaction.Rollback();
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException)
        {
            // La base a probablement déjà annulé (timeout, coupure)
        }
    }

    private static SqlResultSet ReadResultSet(DbDataReader reader, int maxRows, CancellationToken cancellationToken)
    {
        var columns = new List<string>();
        // Duplicate detection ignores case: columns "Id", "ID" and "id" become "Id", "ID_2" and
        // "id_3". An empty name at index 0 becomes "column1".
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var baseName = reader.GetName(i);
            if (string.IsNullOrEmpty(baseName))
                baseName = $"column{i + 1}";
            // Noms dupliqués : suffixe _2, _3…
            var name = baseName;
            var suffix = 2;
            while (!seenNames.Add(name))
                name = $"{baseName}_{suffix++}";
            columns.Add(name);
        }

        var rows = new List<Dictionary<string, object?>>();
        var truncated = false;
        while (reader.ReadAsync(cancellationToken).GetAwaiter().GetResult())
        {
            // A maxRows of 0 or less means no limit. The limit is detected by reading one row past
            // it: with maxRows 100, a 101st row sets truncated and stops reading, while exactly
            // 100 rows leave truncated false.
            if (maxRows > 0 && rows.Count >= maxRows)
            {
                truncated = true;
                break;
            }
            // Keys ignore case, consistent with how duplicate column names were detected.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++)
                row[columns[i]] = ConvertValue(reader.GetValue(i));
            rows.Add(row);
        }
        // RowCount is the number of rows kept, not the total the query would have returned.
        return new SqlResultSet(columns, rows, rows.Count, truncated);
    }

    // Valeurs non scalaires : repli sur leur représentation texte (ToString).
    private static object? ConvertValue(object? value) => value switch
    {
        null or DBNull => null,
        bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or
            decimal or string or char or Guid or DateTime or DateTimeOffset or TimeSpan or DateOnly or TimeOnly or byte[]
            => value,
        _ => value.ToString(),
    };
}
