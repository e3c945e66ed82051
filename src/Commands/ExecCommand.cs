/*
 * Runs one SQL script against a configured database, with the policy checked first. It reads the
 * options and takes the script from exactly one source. It loads the app config, policy,
 * credentials and session, splits the script into statements and evaluates the policy on each one.
 * A deny, or an unknown decision without --once, is logged and answered before any credential is
 * read or any connection is opened. Otherwise it runs the script's batches and applies redaction
 * and secret masking. It writes the masked view to the session and debug logs, then prints
 * diagnostics and text or JSON, and returns an exit code for the outcome.
 */
using SqlClient.Console.Core;

namespace SqlClient.Console.Commands;

/// <summary>
/// Commande <c>exec</c> : évalue la politique, demande l'autorisation si nécessaire, exécute,
/// trace dans le journal de session. Codes de sortie : 0/1 (base de données), 250-254
/// (protocole).
/// </summary>
public static class ExecCommand
{
    /// <summary>
    /// Returns a process exit code. Bad or missing options throw CliException with
    /// ExitCodes.UsageError instead of returning.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, string configDirectory, string sessionId)
    {
        // These stay null until their option is seen, so that defaults from the app config apply
        // only to options the caller left out.
        string? databaseName = null, sql = null, sqlFile = null;
        bool sqlFromStdin = false;
        int? timeoutOption = null, maxRowsOption = null;
        bool json = false, once = false, transaction = false;

        // NextValue moves i forward by ref, so an option's value is used up and never read again
        // as an option name. If an option is repeated, the last value wins.
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--database": databaseName = NextValue(args, ref i, "--database"); break;
                case "--sql": sql = NextValue(args, ref i, "--sql"); break;
                case "--sql-file": sqlFile = NextValue(args, ref i, "--sql-file"); break;
                case "--sql-stdin": sqlFromStdin = true; break;
                case "--timeout":
                    string t = NextValue(args, ref i, "--timeout");
                    // A value that is not an integer or is negative is rejected; for example
                    // "--timeout -5" and "--timeout abc" both throw. 0 is accepted and, as the
                    // message says, means no limit.
                    if (!int.TryParse(t, out int to) || to < 0)
                    {
                        throw new CliException(ExitCodes.UsageError, $"valeur de --timeout invalide : {t} (secondes ≥ 0 ; 0 = illimité).");
                    }

                    timeoutOption = to;
                    break;
                case "--max-rows":
                    string m = NextValue(args, ref i, "--max-rows");
                    if (!int.TryParse(m, out int mr) || mr < 0)
                    {
                        throw new CliException(ExitCodes.UsageError, $"valeur de --max-rows invalide : {m} (lignes ≥ 0 ; 0 = illimité).");
                    }

                    maxRowsOption = mr;
                    break;
                case "--json": json = true; break;
                case "--once": once = true; break;
                case "--transaction": transaction = true; break;
                default: throw new CliException(ExitCodes.UsageError, $"option inconnue pour exec : {args[i]}");
            }
        }

        // This is checked before ResolveSql, so a missing --database is reported before any file
        // or standard input is read.
        if (databaseName == null)
        {
            throw new CliException(ExitCodes.UsageError, "option --database requise.");
        }

        sql = ResolveSql(sql, sqlFile, sqlFromStdin);

        AppConfigStore appConfig = AppConfigStore.Load(configDirectory);
        PolicyStore policy = PolicyStore.Load(configDirectory);
        CredentialStore credentials = CredentialStore.Load(configDirectory);
        SessionStore sessionStore = SessionStore.Load();
        // Uses the configured inactivity minutes to decide which session record sessionId maps to.
        SessionInfo session = sessionStore.Resolve(sessionId, appConfig.Config.Defaults.SessionInactivityMinutes);

        DatabaseConfig database = appConfig.GetDatabase(databaseName);
        // With no --timeout and a configured default of, say, 30, the timeout is 30 s. "--timeout
        // 0" gives TimeSpan.Zero, which is passed to SqlRunner as is.
        TimeSpan timeout = TimeSpan.FromSeconds(timeoutOption ?? appConfig.Config.Defaults.TimeoutSeconds);
        int maxRows = maxRowsOption ?? appConfig.Config.Defaults.MaxRows;

        // The statements found here are used only for the policy decision and the summary count.
        // Execution uses the separately split batches below.
        IReadOnlyList<SqlStatement> statements = SqlScriptAnalyzer.Analyze(sql, database.Provider);

        // Un script peut porter plusieurs types/objets : la politique le regarde énoncé par énoncé.
        PolicyEvaluation evaluation = PolicyEvaluator.Evaluate(policy, databaseName, statements);
        // Deny wins over everything. The refusal path writes the log and, with --json, the JSON
        // result, then returns before credentials.Require or any connection.
        if (evaluation.Decision == PolicyDecisionEnum.Deny)
        {
            Terminal.Diagnostic($"exécution refusée par la politique (deny : {evaluation.MatchedRule!.Display()}).");
            return EmitRefusal(json, session, sessionStore, databaseName, database.Provider, sql, evaluation, once, ExitCodes.Denied);
        }

        // Unknown without --once stops here with ApprovalRequired. Unknown with --once falls
        // through to execution and only prints a diagnostic.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown && !once)
        {
            ReportUnknown(databaseName, evaluation);
            return EmitRefusal(json, session, sessionStore, databaseName, database.Provider, sql, evaluation, once, ExitCodes.ApprovalRequired);
        }

        if (evaluation.Decision == PolicyDecisionEnum.Unknown)
        {
            Terminal.Diagnostic("exécution ponctuelle (--once) : la décision n'est pas persistée.");
        }

        // Credentials are required only once the policy lets the script run, so a refused script
        // never needs a stored secret.
        DatabaseCredential credential = credentials.Require(databaseName);
        using System.Data.Common.DbConnection connection = SqlRunner.CreateConnection(database, credential, appConfig.Config.Defaults.ConnectTimeoutSeconds);
        SqlRunner.Open(connection, database.Host);
        IReadOnlyList<string> batches = SqlScriptAnalyzer.SplitBatches(sql, database.Provider);
        SqlExecution execution = SqlRunner.ExecuteScript(connection, batches, timeout, maxRows, transaction);
        // For example, with --transaction and a timed-out run, rolledBack is true even when Error
        // is null. Without --transaction it is false whatever happened.
        bool rolledBack = transaction && (execution.Error != null || execution.TimedOut);
        // The redact rule is applied first, then the credential's secrets are masked. Every log
        // and every output below uses this view, never execution.ResultSets directly.
        RedactedSqlCall view = Redactor.MaskSecrets(Redactor.Apply(evaluation.RedactRule, sql, execution.ResultSets), credential);

        // Both logs and the session touch happen before any output, so they are written on the
        // timeout path too.
        LogExecution(session, databaseName, evaluation, once, view, execution);
        SqlDebugLog.RecordCall(databaseName, view, execution.RowsAffected, execution.Error, execution.DurationMs, execution.TimedOut);
        sessionStore.Touch(session);

        // On timeout, only the JSON result (with --json) is printed and Timeout is returned. That
        // holds even if Error is also set, and text output is skipped.
        if (execution.TimedOut)
        {
            Terminal.Diagnostic($"aucune réponse après {timeout.TotalSeconds:0} s — délai dépassé. Augmentez --timeout (0 = illimité). Le serveur a pu traiter le script malgré tout.");
            if (transaction)
            {
                Terminal.Diagnostic("transaction annulée (rollback) suite au délai dépassé.");
            }

            EmitResultJson(json, databaseName, database.Provider, view, evaluation, execution, transaction, rolledBack);
            return ExitCodes.Timeout;
        }

        if (view.Redacted)
        {
            Terminal.Diagnostic($"réponse caviardée (redact : {evaluation.RedactRule!.DisplayDetailed()}).");
        }

        // Passing batches.Count lets the summary mention the number of batches only when there is
        // more than one.
        Terminal.Diagnostic(Summary(databaseName, statements.Count, batches.Count, view, execution));
        if (transaction)
        {
            Terminal.Diagnostic(rolledBack
                ? "transaction annulée (rollback) — aucun changement appliqué."
                : "transaction validée (commit).");
        }

        if (execution.Error != null)
        {
            Terminal.Diagnostic($"erreur sql : {execution.Error}");
        }

        if (json)
        {
            EmitResultJson(json, databaseName, database.Provider, view, evaluation, execution, transaction, rolledBack);
        }
        else
        {
            PrintText(view);
        }

        // Any SQL error gives SqlError. This applies even when the transaction was rolled back and
        // the other output was printed.
        return execution.Error == null ? ExitCodes.Success : ExitCodes.SqlError;
    }

    /// <summary>Énoncé refusé : pas de connexion ouverte (secret et réseau intacts), seul l'énoncé est tracé.</summary>
    private static int EmitRefusal(
        bool json,
        SessionInfo session,
        SessionStore sessionStore,
        string databaseName,
        DatabaseProviderEnum provider,
        string sql,
        PolicyEvaluation evaluation,
        bool once,
        int exitCode)
    {
        // Nothing was executed, so the redact rule is applied with no result sets and can affect
        // only the SQL text that is logged.
        RedactedSqlCall view = Redactor.Apply(evaluation.RedactRule, sql, []);
        // The result, row counts, affected rows and error are passed as null, with duration 0 and
        // not timed out, because no execution took place.
        SessionLogger.LogExec(session, databaseName, evaluation.Decision, evaluation.MatchedRule?.Display(), once,
            evaluation.Statements, view.Sql, null, null, null, null, view.Redacted, 0L, false);
        sessionStore.Touch(session);

        // Passing a null execution makes the JSON carry null result sets, rows affected and error,
        // with duration 0.
        EmitResultJson(json, databaseName, provider, view, evaluation, null, false, false);
        return exitCode;
    }

    /// <summary>Rappelle les commandes <c>policy allow</c>/<c>deny</c> ou <c>exec --once</c> à demander pour chaque énoncé inconnu.</summary>
    private static void ReportUnknown(string databaseName, PolicyEvaluation evaluation)
    {
        // A list checked with Contains removes repeated (type, pattern) pairs while keeping the
        // order in which they were first seen. Each unknown object still gets its own diagnostic
        // line.
        List<(string Type, string Object)> unique = [];
        foreach (StatementEvaluation statement in evaluation.Statements.Where(s => s.Decision == PolicyDecisionEnum.Unknown))
        {
            foreach (ObjectEvaluation obj in statement.Objects.Where(o => o.Decision == PolicyDecisionEnum.Unknown))
            {
                string objectText = obj.Object.Length == 0 ? "(aucun objet)" : obj.Object;
                Terminal.Diagnostic($"énoncé non couvert par la politique (unknown) : {databaseName} {statement.Statement.Type} {objectText}.");
                // A statement with no object is shown as "(aucun objet)" but is suggested as the
                // pattern "*". For example, two object-less statements of the same type produce
                // one allow/deny pair using "*".
                string ruleObject = obj.Object.Length == 0 ? "*" : obj.Object;
                if (!unique.Contains((statement.Statement.Type, ruleObject)))
                {
                    unique.Add((statement.Statement.Type, ruleObject));
                }
            }
        }

        Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
        foreach ((string type, string objectPattern) in unique)
        {
            Terminal.Diagnostic($"  sql-client policy allow {databaseName} {type} \"{objectPattern}\"   # autoriser toujours");
            Terminal.Diagnostic($"  sql-client policy deny  {databaseName} {type} \"{objectPattern}\"   # refuser toujours");
        }

        // The --once hint is printed once, after the per-pair commands, not once per pair.
        Terminal.Diagnostic("  sql-client exec --once …   # autoriser une seule fois");
    }

    /// <summary>
    /// Journalise l'énoncé et le résultat visible par l'IA.
    /// <c>redact</c> s'applique avant le journal : le résultat brut n'est jamais écrit.
    /// </summary>
    /// <param name="view">Résultat tel que l'IA le voit (après caviardage).</param>
    private static void LogExecution(
        SessionInfo session,
        string databaseName,
        PolicyEvaluation evaluation,
        bool once,
        RedactedSqlCall view,
        SqlExecution execution)
    {
        // The log gets null rather than "[]" when there are no result sets. The row total below is
        // taken from the redacted view.
        string? resultJson = view.ResultSets.Count == 0
            ? null
            : System.Text.Json.JsonSerializer.Serialize(view.ResultSets, JsonDefaults.LogLine);

        SessionLogger.LogExec(session, databaseName, evaluation.Decision, evaluation.MatchedRule?.Display(), once,
            evaluation.Statements, view.Sql, resultJson, view.ResultSets.Sum(s => s.RowCount), execution.RowsAffected, execution.Error, view.Redacted,
            execution.DurationMs, execution.TimedOut);
    }

    /// <summary>
    /// Example: 1 batch, 2 statements, one set of 3 rows, 0 rows affected and 12 ms give "db → 2
    /// énoncés, 1 jeu (3 lignes), 0 ligne affectée (12 ms)".
    /// </summary>
    private static string Summary(string databaseName, int statementCount, int batchCount, RedactedSqlCall view, SqlExecution execution)
    {
        int rows = view.ResultSets.Sum(s => s.RowCount);
        int sets = view.ResultSets.Count;
        string batches = batchCount > 1 ? $"{batchCount} lots, " : "";
        return $"{databaseName} → {batches}{statementCount} énoncé{Plural(statementCount)}, {sets} jeu{(sets > 1 ? "x" : "")} ({rows} ligne{Plural(rows)}), " +
               $"{execution.RowsAffected} ligne{Plural(execution.RowsAffected)} affectée{Plural(execution.RowsAffected)} " +
               $"({execution.DurationMs} ms)";
    }

    /// <summary>
    /// Counts of 0 and 1 both stay singular; only counts above 1 get "s".
    /// </summary>
    private static string Plural(int count)
        => count > 1 ? "s" : "";

    private static void PrintText(RedactedSqlCall view)
    {
        // All is true on an empty sequence. So a redacted view with no sets prints nothing, and
        // one whose sets all lack rows prints the mask once instead of once per set.
        if (view.Redacted && view.ResultSets.All(s => s.Rows == null))
        {
            if (view.ResultSets.Count > 0)
            {
                Terminal.Out(Redactor.Mask);
            }

            return;
        }

        bool first = true;
        foreach (ResultSetView set in view.ResultSets)
        {
            if (!first)
            {
                Terminal.Out(""); // séparateur entre jeux de résultats
            }

            first = false;
            // Each set is one JSON line; a set whose rows were removed by redaction is printed as
            // the mask.
            Terminal.Out(set.Rows == null ? Redactor.Mask : System.Text.Json.JsonSerializer.Serialize(set.Rows, JsonDefaults.Output));
        }
    }

    private static void EmitResultJson(
        bool json,
        string databaseName,
        DatabaseProviderEnum provider,
        RedactedSqlCall view,
        PolicyEvaluation evaluation,
        SqlExecution? execution,
        bool transaction,
        bool rolledBack)
    {
        // The method does nothing without --json, which lets the refusal and timeout paths call it
        // whatever the output mode.
        if (!json)
        {
            return;
        }

        List<StatementResult> statements = evaluation.Statements
            .Select(s => new StatementResult(s.Statement.Type, s.Statement.Objects.ToList(), s.Decision, s.MatchedRule?.Display()))
            .ToList();

        // When execution is null (refusal), the result-set, rows-affected and error fields are
        // null, and the duration and timeout fields take 0 and false.
        ExecutionResult result = new(
            databaseName,
            provider,
            evaluation.Decision,
            evaluation.MatchedRule?.Display(),
            statements,
            execution == null ? null : view.ResultSets,
            execution?.RowsAffected,
            execution?.Error,
            view.Redacted,
            execution?.DurationMs ?? 0,
            execution?.TimedOut ?? false,
            transaction,
            rolledBack);

        Terminal.Out(System.Text.Json.JsonSerializer.Serialize(result, JsonDefaults.Output));
    }

    private static string ResolveSql(string? sql, string? sqlFile, bool sqlFromStdin)
    {
        // Exactly one source must be given. For example, "--sql x --sql-stdin" counts 2 and no
        // source counts 0, and both throw.
        int given = (sql != null ? 1 : 0) + (sqlFile != null ? 1 : 0) + (sqlFromStdin ? 1 : 0);
        if (given != 1)
        {
            throw new CliException(ExitCodes.UsageError, "choisir une seule source de script : --sql, --sql-file ou --sql-stdin.");
        }

        if (sqlFile != null)
        {
            if (!File.Exists(sqlFile))
            {
                throw new CliException(ExitCodes.UsageError, $"fichier de script introuvable : {sqlFile}");
            }

            return File.ReadAllText(sqlFile);
        }

        if (sqlFromStdin)
        {
            // Requires redirected input, so the command does not wait for keyboard input at an
            // interactive terminal.
            if (!System.Console.IsInputRedirected)
            {
                throw new CliException(ExitCodes.UsageError, "script attendu sur l'entrée standard (--sql-stdin).");
            }

            // Strips a leading byte-order mark (U+FEFF), so that it does not become part of the
            // first statement.
            return System.Console.In.ReadToEnd().TrimStart('\uFEFF');
        }

        // The check above leaves sql as the only source left, so it is non-null here.
        return sql!;
    }

    /// <summary>
    /// Throws when the option is the last argument. Otherwise it advances index past the value and
    /// returns it; a value starting with "--" is taken as is.
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, $"valeur manquante pour {option}.");
        }

        return args[++index];
    }
}
