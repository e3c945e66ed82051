/*
 * Appends one JSON line per session event to the session's journal file: a start marker tagged
 * explicit or auto, an end marker, and an execution record with the policy decision, a
 * per-statement breakdown, capped SQL and result bodies, and timing. Each public method builds a
 * private record and passes it to Append. Append checks SessionStore.Disabled, ensures the
 * sessions directory exists and appends the serialized line. A write failure becomes a diagnostic
 * message instead of an exception.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SqlClient.Console.Core;

/// <summary>
/// Journalise les sessions dans des fichiers NDJSON (un objet JSON par ligne). Le format NDJSON
/// rend chaque ligne ingérable directement par un agrégateur (Splunk, Loki, Elastic, jq). La
/// journalisation est best-effort : elle ne bloque jamais une exécution. Les corps SQL/résultat
/// sont bornés à <see cref="BodyLogMaxChars"/> caractères, avec un marqueur <c>truncated</c>.
/// </summary>
public static class SessionLogger
{
    public const int BodyLogMaxChars = 65_536;

    private sealed record StartedEvent(string At, SessionEventTypeEnum Type, string Mode);
    private sealed record EndedEvent(string At, SessionEventTypeEnum Type);
    /// <summary>
    /// Flattened copy of one statement evaluation; the matched rule is stored as its Display()
    /// text, or null when no rule matched.
    /// </summary>
    private sealed record StatementView(string Type, List<string> Objects, PolicyDecisionEnum Decision, string? MatchedRule);

    private sealed record ExecEvent(
        string At,
        SessionEventTypeEnum Type,
        string Database,
        PolicyDecisionEnum Decision,
        string? MatchedRule,
        bool Once,
        List<StatementView> Statements,
        string? Sql,
        string? Results,
        int? RowCount,
        int? RowsAffected,
        string? Error,
        bool Redacted,
        bool Truncated,
        long DurationMs,
        bool TimedOut
    );

    public static void LogStarted(SessionInfo session, bool explicitStart) =>
        Append(session, new StartedEvent(Timestamp(), SessionEventTypeEnum.SessionStarted, explicitStart ? "explicit" : "auto"));

    public static void LogEnded(SessionInfo session) =>
        Append(session, new EndedEvent(Timestamp(), SessionEventTypeEnum.SessionEnded));

    public static void LogExec(
        SessionInfo session,
        string database,
        PolicyDecisionEnum decision,
        string? matchedRule,
        bool once,
        IReadOnlyList<StatementEvaluation> statements,
        string? sql,
        string? results,
        int? rowCount,
        int? rowsAffected,
        string? error,
        bool redacted,
        long durationMs,
        bool timedOut)
    {
        // Measured on the uncut bodies before Cap runs. One flag covers both bodies, so a
        // 70,000-character SQL with a 100-character result still sets it.
        var truncated = (sql?.Length ?? 0) > BodyLogMaxChars
            || (results?.Length ?? 0) > BodyLogMaxChars;

        // The spread syntax copies Objects into a new list for the log record.
        var statementViews = statements
            .Select(s => new StatementView(s.Statement.Type, [.. s.Statement.Objects], s.Decision, s.MatchedRule?.Display()))
            .ToList();

        Append(session, new ExecEvent(
            At: Timestamp(),
            Type: SessionEventTypeEnum.Exec,
            Database: database,
            Decision: decision,
            MatchedRule: matchedRule,
            Once: once,
            Statements: statementViews,
            Sql: Cap(sql),
            Results: Cap(results),
            RowCount: rowCount,
            RowsAffected: rowsAffected,
            Error: error,
            Redacted: redacted,
            Truncated: truncated,
            DurationMs: durationMs,
            TimedOut: timedOut
        ));
    }

    /// <summary>
    /// Keeps only the first 65,536 characters, so a 70,000-character body loses its last 4,464.
    /// </summary>
    private static string? Cap(string? body) =>
        body is null ? null
        : body.Length <= BodyLogMaxChars ? body
        : body[..BodyLogMaxChars];

    private static void Append<T>(SessionInfo session, T logEvent)
    {
        // When disabled, nothing is written and no directory is created.
        if (SessionStore.Disabled) return;
        try
        {
            Directory.CreateDirectory(SessionStore.SessionsDirectory);
            var path = Path.Combine(SessionStore.SessionsDirectory, session.JournalFileName());
            // The generic T lets the serializer write the concrete record's properties. Each event
            // is appended as its own line.
            File.AppendAllText(path, JsonSerializer.Serialize(logEvent, JsonDefaults.LogLine) + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Terminal.Diagnostic($"journalisation de session impossible : {ex.Message}");
        }
    }

    /// <summary>
    /// UTC with whole-second precision, so events in the same second share a timestamp.
    /// </summary>
    private static string Timestamp() =>
        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
