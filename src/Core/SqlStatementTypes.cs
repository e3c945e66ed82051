using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlClient.Console.Core;

/// <summary>
/// Types d'énoncé SQL — le mot-clé d'une instruction.
/// </summary>
public static partial class SqlStatementTypes
{
    /// <summary>Les types d'énoncé reconnus (noms opérationnels, alias inclus à part).</summary>
    public static readonly string[] Known =
    [
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE",
        "CREATE", "ALTER", "DROP", "TRUNCATE",
        "EXEC", "GRANT", "REVOKE", "USE", "SET", "SHOW", "DESCRIBE", "EXPLAIN", "BEGIN", "COMMIT", "ROLLBACK",
    ];

    [GeneratedRegex("^[A-Za-z]+$")]
    private static partial Regex KeywordRegex();

    /// <summary>Normalise un mot-clé saisi : majuscules, alias → nom opérationnel ; <see cref="CliException"/> si invalide.</summary>
    public static string Normalize(string type)
    {
        // Upper-casing before both the match and the alias lookup means " select ", "Select" and
        // "SELECT" all give the same entry.
        var keyword = type.Trim().ToUpperInvariant();
        // Only letters pass. "SEL-ECT", "SELECT1" or two words are refused rather than split or
        // trimmed.
        if (!KeywordRegex().IsMatch(keyword))
        {
            throw new CliException(ExitCodes.UsageError,
                $"type d'énoncé sql invalide : {type} (mot-clé attendu, ex. {string.Join(", ", Known.Take(5))}, …).");
        }
        // Aliases are mapped only after validation, so "execute" becomes "EXEC" and "desc" becomes
        // "DESCRIBE".
        return Alias(keyword);
    }

    /// <summary>Alias opérationnels → nom opérationnel.</summary>
    public static string Alias(string keyword) => keyword switch
    {
        "EXECUTE" or "CALL" => "EXEC",
        "DESC" => "DESCRIBE",
        "START" => "BEGIN",
        _ => keyword,
    };

    /// <summary>Liste CSV de mots-clés de types d'énoncé (<c>*</c> seul = tous).
    /// <see cref="CliException"/> si vide ou si un mot-clé est invalide.</summary>
    public static List<string> ParseList(string raw)
    {
        raw = raw.Trim();
        // Input of only commas and spaces, such as ", ,", is empty once the commas are dropped. It
        // is refused instead of giving an empty list.
        if (raw.Replace(",", "").Trim().Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, "liste de types d'énoncé vide.");
        }
        // "*" means all types only when it stands alone. Inside a list it fails the letters-only
        // check.
        if (raw == "*")
        {
            return ["*"];
        }

        // Distinct runs after Normalize, so "EXECUTE,exec" yields a single "EXEC".
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalize)
            .Distinct()
            .ToList();
    }
}
