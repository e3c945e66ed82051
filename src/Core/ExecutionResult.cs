namespace SqlClient.Console.Core;

/// <summary>Réponse de <c>exec --json</c>.</summary>
public sealed record ExecutionResult(
    string Database,
    DatabaseProviderEnum Provider,
    PolicyDecisionEnum Decision,
    string? MatchedRule,
    List<StatementResult> Statements,
    List<ResultSetView>? ResultSets,
    int? RowsAffected,
    string? Error,
    bool Redacted,
    long DurationMs,
    bool TimedOut,
    bool Transaction,
    bool RolledBack);

/// <summary>Un énoncé de la réponse <c>exec --json</c> : type, objets, décision, règle déterminante.</summary>
public sealed record StatementResult(string Type, List<string> Objects, PolicyDecisionEnum Decision, string? MatchedRule);
