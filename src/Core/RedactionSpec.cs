/*
 * Parses and validates a mask specification of the form field or field:regex, and renders it back
 * in the same canonical form.
 */
using System.Text.RegularExpressions;

namespace SqlClient.Console.Core;

/// <summary>
/// Spécification de masque d'une règle redact (voir doc/security-overview.md §5.4).
/// Le champ est <c>sql</c>, <c>rows</c> ou <c>column-&lt;nom&gt;</c> ; la regex est facultative.
/// </summary>
public sealed class RedactionSpec
{
    public const string SqlField = "sql";
    public const string RowsField = "rows";
    public const string ColumnFieldPrefix = "column-";

    public string Field { get; set; } = "";
    public string? Regex { get; set; }

    /// <summary>Analyse une spécification "champ" ou "champ:regex".</summary>
    public static RedactionSpec Parse(string raw)
    {
        // Only the first colon splits, so the regex may contain colons. The field is trimmed and
        // lowercased while the regex is kept verbatim: "Column-Email: ^a" gives field
        // "column-email" and regex " ^a".
        var separator = raw.IndexOf(':');
        var field = (separator < 0 ? raw : raw[..separator]).Trim().ToLowerInvariant();
        var regex = separator < 0 ? null : raw[(separator + 1)..];

        // Accepted fields are sql, rows, or column- followed by at least one character, so
        // "column-" alone is rejected.
        if (field is not (SqlField or RowsField)
            && !(field.StartsWith(ColumnFieldPrefix, StringComparison.Ordinal) && field.Length > ColumnFieldPrefix.Length))
        {
            throw new CliException(ExitCodes.UsageError,
                $"champ de masque invalide : {field} (attendu : {SqlField}, {RowsField} ou {ColumnFieldPrefix}<nom>).");
        }

        if (regex is not null)
        {
            // A trailing colon with nothing after it is an error, unlike leaving the regex out
            // entirely.
            if (regex.Length == 0)
            {
                throw new CliException(ExitCodes.UsageError,
                    $"regex vide pour le masque {field}.");
            }

            try
            {
                // The regex is compiled only to reject bad syntax, and the instance is discarded.
                _ = new Regex(regex);
            }
            catch (ArgumentException exception)
            {
                throw new CliException(ExitCodes.UsageError,
                    $"regex de masque invalide ({regex}) : {exception.Message}");
            }
        }

        return new RedactionSpec { Field = field, Regex = regex };
    }

    /// <summary>Forme canonique d'une spécification ("champ" ou "champ:regex").</summary>
    public string Display()
        => Regex is null ? Field : $"{Field}:{Regex}";
}
