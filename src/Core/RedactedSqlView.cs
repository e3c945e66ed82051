namespace SqlClient.Console.Core;

/// <summary>
/// Un jeu de résultats vu par <see cref="Redactor"/> : mêmes clés/valeurs que le JSON CLI (minuscules,
/// redact-contract.md), plus le compteur de lignes réel (hors plafond d'inspection).
/// </summary>
public sealed record ResultSetView(
    List<string> Columns,
    List<Dictionary<string, object?>> Rows,
    int RowCount,
    bool Truncated);

/// <summary>Appel SQL nu pour <see cref="Redactor"/> : texte, jeux de résultats masqués, drapeau.</summary>
public sealed record RedactedSqlCall(
    string Sql,
    List<ResultSetView> ResultSets,
    bool Redacted);
