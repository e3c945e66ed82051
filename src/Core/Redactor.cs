using System.Text.RegularExpressions;

namespace SqlClient.Console.Core;

/// <summary>
/// Apply masking patterns to a result and the SQL echoed in the journal.
/// Patterns are .NET regex; the matched text is replaced with <see cref="Mask"/>.
/// </summary>
public static class Redactor
{
    public const string Mask = "[REDACTED]";

    public static RedactedSqlCall Apply(PolicyRule? redactRule, string sql, IReadOnlyList<SqlResultSet> resultSets)
    {
        // Rows are copied into new dictionaries so masking never changes the caller's result sets.
        // Keys compare case-insensitively, as column-<name> matching does.
        var cloned = resultSets
            .Select(set => new ResultSetView(
                set.Columns.ToList(),
                set.Rows.Select(row => new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase)).ToList(),
                set.RowCount,
                set.Truncated))
            .ToList();

        var specs = redactRule?.Redactions;
        // Without a redact rule, content passes through unchanged and Redacted is false.
        if (redactRule is null)
        {
            return new RedactedSqlCall(sql, cloned, Redacted: false);
        }
        // A rule with no specs blocks everything: the SQL becomes Mask, and only row counts and
        // truncation survive.
        if (specs is null || specs.Count == 0)
        {
            // Blocked: drop column names AND values entirely. Metadata flags (truncated, row count)
            // are not sensitive.
            var stripped = cloned
                .Select(view => new ResultSetView(null, null, view.RowCount, view.Truncated))
                .ToList();
            return new RedactedSqlCall(Mask, stripped, Redacted: true);
        }

        // Specs apply in order, so a later pattern sees text already replaced by earlier ones.
        foreach (var spec in specs)
        {
            if (spec.Field == RedactionSpec.SqlField)
            {
                sql = MaskValue(sql, spec.Regex);
                continue;
            }

            // Any other field is "rows" (every column) or "column-<name>".
            string? column = spec.Field == RedactionSpec.RowsField ? null : spec.Field[RedactionSpec.ColumnFieldPrefix.Length..];
            foreach (var view in cloned.Where(v => v.Rows is not null))
            {
                foreach (var row in view.Rows!)
                {
                    // Keys are snapshotted before values are written back into the row.
                    foreach (var name in row.Keys.ToList())
                    {
                        if (column is null || string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                        {
                            row[name] = MaskCell(row[name], spec.Regex);
                        }
                    }
                }
            }
        }

        return new RedactedSqlCall(sql, cloned, Redacted: true);
    }

    /// <summary>
    /// Replace the credential's password wherever it was disclosed — in the SQL string and every
    /// string cell — independent of any redaction rule. Run last so it sees post-redaction values.
    /// </summary>
    public static RedactedSqlCall MaskSecrets(RedactedSqlCall call, DatabaseCredential? credential)
    {
        string? password = credential?.Password;
        // A null or empty password skips masking; string.Replace rejects an empty search value.
        if (string.IsNullOrEmpty(password))
        {
            return call;
        }

        foreach (var view in call.ResultSets.Where(v => v.Rows is not null))
        {
            foreach (var row in view.Rows!)
            {
                foreach (var name in row.Keys.ToList())
                {
                    if (row[name] is string text)
                    {
                        row[name] = MaskIn(text);
                    }
                }
            }
        }

        // Also applied to the SQL text, which may already be Mask.
        return call with { Sql = MaskIn(call.Sql) };

        string MaskIn(string value) => value.Replace(password, Mask, StringComparison.Ordinal);
    }

    private static object? MaskCell(object? value, string pattern)
    {
        // With no pattern, the whole cell becomes Mask whatever its type, including null and
        // numbers. With a pattern, only string cells change.
        if (string.IsNullOrEmpty(pattern))
        {
            return Mask; // empty pattern = blanket mask
        }
        return value is string text ? MaskValue(text, pattern) : value;
    }

    private static string MaskValue(string value, string pattern)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return Mask;
        }
        try
        {
            // Every match in the value is replaced, not just the first.
            return Regex.Replace(value, pattern, Mask);
        }
        catch (ArgumentException)
        {
            // An invalid pattern masks the whole value.
            return Mask;
        }
    }
}
