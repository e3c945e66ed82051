/*
 * Appends a plain-text record of each SQL call to a daily file under the log root. RecordCall
 * builds one block containing a UTC header with the database name, the SQL text, a result summary
 * and each result set, then passes the block to Append. Append serializes writes through a lock
 * and reports write failures as a diagnostic instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace SqlClient.Console.Core;

// Journal brut des appels SQL, un fichier par jour dans le répertoire de logs.
public static class SqlDebugLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// The file name uses the local date, while each block header uses UTC. A block written near
    /// midnight can therefore carry a header date that differs from its file's date.
    /// </summary>
    public static string FileName => $"sql-debug-{DateTime.Now:yyyy-MM-dd}.log";

    public static string FilePath => Path.Combine(ConfigDirectory.LogRoot, FileName);

    public static void RecordCall(string database, RedactedSqlCall view, int rowsAffected, string? error,
        long durationMs, bool timedOut)
    {
        var sb = new StringBuilder();
        sb.Append("===== ").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")).Append(' ')
          .Append(database).Append(" =====\n");
        sb.Append(">>> SQL:\n").Append(view.Sql).Append('\n');
        if (timedOut)
        {
            sb.Append("<<< RESULT: (délai dépassé après ").Append(durationMs).Append(" ms)\n");
        }
        else
        {
            // Two sets of 3 and 1 rows produce "2 jeux, 4 lignes". The plural test is "> 1", so 0
            // and 1 both take the singular form.
            var totalRows = view.ResultSets.Sum(s => s.RowCount);
            sb.Append("<<< RESULT: ").Append(error is null ? "ok" : "erreur sql")
              .Append(" (").Append(durationMs).Append(" ms) — ")
              .Append(view.ResultSets.Count).Append(view.ResultSets.Count > 1 ? " jeux, " : " jeu, ")
              .Append(totalRows).Append(totalRows > 1 ? " lignes, " : " ligne, ")
              .Append(rowsAffected).Append(rowsAffected > 1 ? " affectées" : " affectée").Append('\n');
            if (error is not null)
                sb.Append("<<< ERROR: ").Append(error).Append('\n');
            for (var i = 0; i < view.ResultSets.Count; i++)
            {
                var set = view.ResultSets[i];
                // A set with null Rows is written as the redaction mask followed by its row count.
                // Other sets have their rows serialized with JsonDefaults.LogLine.
                if (set.Rows is null)
                {
                    var countLabel = set.RowCount > 1 ? " lignes)" : " ligne)";
                    sb.Append("<<< SET ").Append(i + 1).Append(": ")
                      .Append(Redactor.Mask).Append(" (").Append(set.RowCount).Append(countLabel).Append('\n');
                }
                else
                {
                    var countLabel = set.RowCount > 1 ? " lignes" : " ligne";
                    sb.Append("<<< SET ").Append(i + 1).Append(" (").Append(set.RowCount).Append(countLabel)
                      .Append(set.Truncated ? ", tronqué" : "").Append("):\n");
                    // résultat brut
                    sb.Append(JsonSerializer.Serialize(set.Rows, JsonDefaults.LogLine)).Append('\n');
                }
            }
        }
        sb.Append('\n');
        Append(sb.ToString());
    }

    private static void Append(string text)
    {
        try
        {
            // The lock only orders writers inside this process.
            lock (Gate)
            {
                Directory.CreateDirectory(ConfigDirectory.LogRoot);
                File.AppendAllText(FilePath, text);
            }
        }
        catch (Exception exception)
        {
            // Write failures are swallowed here, so a logging problem never interrupts the SQL
            // call; only the exception message is reported.
            Terminal.Diagnostic($"journal de debug sql impossible ({FilePath}) : {exception.Message}");
        }
    }
}
