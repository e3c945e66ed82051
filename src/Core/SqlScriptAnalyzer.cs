/*
 * Splits a SQL script into statements or batches using rules that depend on the provider: SQL
 * Server GO lines, MySQL DELIMITER directives, and semicolons everywhere else. It then tokenizes
 * each statement and derives a statement type and the object names the statement references.
 * Analyze drives the work: SplitStatements chooses a splitter, Tokenize builds offset-tagged
 * tokens, and AnalyzeStatement classifies them by the first word, a WITH prefix, a routine
 * definition or keyword-triggered name capture. SkipEnclosed and Tokenize apply the same rules for
 * comments, quotes and bracketed names, so the two must change together. Beyond the read-only
 * keyword sets, no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlClient.Console.Core;

public static class SqlScriptAnalyzer
{
    /// <summary>
    /// Feeds only IsKeyword, where a member is refused as an object name or alias. The capture
    /// switch in CollectObjects lists its trigger words itself, so adding a word here does not
    /// start a capture.
    /// </summary>
    private static readonly HashSet<string> TriggerKeywords = new(StringComparer.Ordinal)
    {
        "FROM", "JOIN", "USING", "INTO", "UPDATE", "TRUNCATE", "TABLE", "INDEX", "VIEW", "SEQUENCE", "TRIGGER",
        "PROCEDURE", "FUNCTION", "DATABASE", "SCHEMA", "USE", "EXEC", "ON",
    };

    /// <summary>
    /// Words that can never be a name or alias, so they end a name list. For example, in "FROM t
    /// WHERE x = 1", WHERE is not taken as an alias of t.
    /// </summary>
    private static readonly HashSet<string> ClauseKeywords = new(StringComparer.Ordinal)
    {
        "WHERE", "GROUP", "ORDER", "HAVING", "LIMIT", "OFFSET", "UNION", "EXCEPT", "INTERSECT", "SET", "VALUES",
        "RETURNING", "LEFT", "RIGHT", "INNER", "OUTER", "FULL", "CROSS", "NATURAL", "STRAIGHT_JOIN", "WINDOW",
        "FETCH", "FOR", "OPTION", "AS", "WHEN", "THEN", "ELSE", "END", "AND", "OR", "IN", "IS", "LIKE", "BETWEEN",
        "CASE", "WITH", "SELECT", "DISTINCT", "TOP", "OUTPUT", "TABLESAMPLE", "PARTITION", "NOWAIT", "TO",
    };

    /// <summary>
    /// Skipped before every name in CaptureList, so "DROP TABLE IF EXISTS t", "FROM ONLY t" and
    /// "JOIN LATERAL f" each capture the name that follows.
    /// </summary>
    private static readonly HashSet<string> NoiseKeywords = new(StringComparer.Ordinal)
    {
        "ONLY", "LATERAL", "IF", "NOT", "EXISTS",
    };

    /// <summary>
    /// After a WITH clause, the first of these found at parenthesis depth zero becomes the
    /// statement type.
    /// </summary>
    private static readonly HashSet<string> MainVerbs = new(StringComparer.Ordinal)
    {
        "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE",
    };

    /// <summary>
    /// Skipped after ON in GRANT, REVOKE and DENY statements. For example, "GRANT SELECT ON ALL
    /// TABLES IN SCHEMA s" skips ALL, TABLES, IN and SCHEMA, then captures s.
    /// </summary>
    private static readonly HashSet<string> GrantOnKinds = new(StringComparer.Ordinal)
    {
        "TABLE", "SCHEMA", "DATABASE", "SEQUENCE", "FUNCTION", "PROCEDURE", "VIEW", "TYPE", "LANGUAGE", "ALL",
        "TABLES", "IN",
    };

    /// <summary>
    /// A CREATE or ALTER of one of these kinds is treated as a definition: only its name is
    /// reported, and its body is not scanned for objects.
    /// </summary>
    private static readonly HashSet<string> DefinitionKinds = new(StringComparer.Ordinal)
    {
        "PROCEDURE", "FUNCTION", "TRIGGER",
    };

    /// <summary>
    /// Words allowed between CREATE or ALTER and the kind, as in "CREATE OR REPLACE FUNCTION" or
    /// "CREATE OR ALTER PROCEDURE".
    /// </summary>
    private static readonly HashSet<string> DefinitionLead = new(StringComparer.Ordinal)
    {
        "OR", "REPLACE", "ALTER",
    };

    /// <summary>
    /// Pieces with no tokens are dropped: whitespace, comment-only text and the empty tail after a
    /// final semicolon. So "SELECT 1;" yields one statement, and an empty script yields an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<SqlStatement> Analyze(string script, DatabaseProviderEnum provider)
    {
        var statements = new List<SqlStatement>();
        foreach (var text in SplitStatements(script, provider))
        {
            var tokens = Tokenize(text, provider);
            if (tokens.Count != 0)
            {
                statements.Add(AnalyzeStatement(text, tokens));
            }
        }

        return statements;
    }

    /// <summary>
    /// Returns the pieces to send to the server separately. SQL Server splits on GO lines. MySQL
    /// splits only when a DELIMITER directive is present, and then drops pieces with no tokens.
    /// Every other case, including MySQL without a directive, returns the whole script.
    /// </summary>
    public static IReadOnlyList<string> SplitBatches(string script, DatabaseProviderEnum provider)
    {
        switch (provider)
        {
            case DatabaseProviderEnum.SqlServer:
                var batches = SplitGoBatches(script);
                // If every batch was dropped for having no tokens, the original script is returned
                // as the only element, so callers never get an empty list.
                return batches.Count > 0 ? batches : [script];
            case DatabaseProviderEnum.MySql when HasDelimiterDirective(script):
                var parts = SplitMySql(script).Where(text => Tokenize(text, provider).Count > 0).ToList();
                return parts.Count > 0 ? parts : [script];
            default:
                return [script];
        }
    }

    /// <summary>
    /// Yields raw statement texts, which may be empty or whitespace; Analyze filters those out. A
    /// SQL Server batch that opens with a procedure, function or trigger definition stays whole,
    /// because its body contains semicolons that must not split it.
    /// </summary>
    private static IEnumerable<string> SplitStatements(string script, DatabaseProviderEnum provider)
    {
        switch (provider)
        {
            case DatabaseProviderEnum.SqlServer:
                foreach (var batch in SplitGoBatches(script))
                {
                    if (StartsWithDefinition(batch, provider))
                    {
                        yield return batch;
                    }
                    else
                    {
                        foreach (var statement in SplitOnSemicolon(batch, provider))
                        {
                            yield return statement;
                        }
                    }
                }

                break;
            // SplitMySql already splits on ';' until a DELIMITER directive changes the delimiter,
            // so there is no separate semicolon pass here.
            case DatabaseProviderEnum.MySql:
                foreach (var statement in SplitMySql(script))
                {
                    yield return statement;
                }

                break;
            default:
                foreach (var statement in SplitOnSemicolon(script, provider))
                {
                    yield return statement;
                }

                break;
        }
    }

    /// <summary>
    /// Builds the statement from its tokens. The text runs from the first token's start to the last
    /// token's end, so leading and trailing comments and whitespace fall outside it.
    /// </summary>
    private static SqlStatement AnalyzeStatement(string text, List<Token> tokens)
    {
        int start = tokens[0].Start;
        string statementText = text.Substring(start, tokens[tokens.Count - 1].End - start).Trim();
        // The first token may be punctuation or a string, as in "(SELECT 1)". If there is no Word
        // token at all, the statement is UNKNOWN and lists no objects.
        int firstWordIndex = tokens.FindIndex(t => t.Kind == TokenKind.Word);
        if (firstWordIndex < 0)
        {
            return new SqlStatement(statementText, "UNKNOWN", Array.Empty<string>());
        }

        string type = SqlStatementTypes.Alias(tokens[firstWordIndex].Text.ToUpperInvariant());
        var cteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Replaces WITH with the verb after the common table expressions. The names those
        // expressions define are collected so CollectObjects leaves them out.
        if (type == "WITH")
        {
            type = ResolveCteType(tokens, firstWordIndex, cteNames);
        }

        // A definition reports at most its own name. The list is empty when no name follows the
        // kind.
        if (TryDefinitionObject(tokens, firstWordIndex, type, out var definitionObject))
        {
            IReadOnlyList<string> definitionObjects = definitionObject != null ? [definitionObject] : [];
            return new SqlStatement(statementText, type, definitionObjects);
        }

        var objects = CollectObjects(tokens, type, cteNames);
        return new SqlStatement(statementText, type, objects);
    }

    /// <summary>
    /// Walks the tokens after WITH and tracks parenthesis depth. At depth zero, every quoted
    /// identifier and every word except RECURSIVE and AS is recorded as a CTE name until a main
    /// verb appears. For "WITH a AS (SELECT 1), b(x) AS (SELECT 2) SELECT * FROM a", the names are
    /// {a, b} (x sits at depth one) and the type is SELECT. With no verb, the type stays "WITH".
    /// </summary>
    private static string ResolveCteType(List<Token> tokens, int withIndex, HashSet<string> cteNames)
    {
        int depth = 0;
        for (int i = withIndex + 1; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Kind == TokenKind.Punctuation)
            {
                if (token.Text == "(")
                {
                    depth++;
                }
                else if (token.Text == ")")
                {
                    // Clamping at zero means a stray ")" cannot make the next "(" bring depth back
                    // to zero, which would read words inside the parentheses as top-level.
                    depth = Math.Max(0, depth - 1);
                }
            }
            else if (depth <= 0)
            {
                if (token.Kind == TokenKind.QuotedIdentifier)
                {
                    cteNames.Add(token.Text);
                }
                else if (token.Kind == TokenKind.Word)
                {
                    string word = token.Text.ToUpperInvariant();
                    if (MainVerbs.Contains(word))
                    {
                        return word;
                    }

                    if (word != "RECURSIVE" && word != "AS")
                    {
                        cteNames.Add(token.Text);
                    }
                }
            }
        }

        return "WITH";
    }

    /// <summary>
    /// Succeeds only for CREATE or ALTER followed, after any OR, REPLACE or ALTER words, by
    /// PROCEDURE, FUNCTION or TRIGGER. For "CREATE OR ALTER PROCEDURE dbo.p AS ...", the result is
    /// true and the name is "dbo.p". For "CREATE TABLE t", the result is false, and CollectObjects
    /// handles TABLE instead. The result is true with a null name when no name follows.
    /// </summary>
    private static bool TryDefinitionObject(
        List<Token> tokens, int firstWordIndex, string type, out string? definitionObject)
    {
        definitionObject = null;
        if (type != "CREATE" && type != "ALTER")
        {
            return false;
        }

        int index = firstWordIndex + 1;
        while (index < tokens.Count
               && tokens[index].Kind == TokenKind.Word
               && DefinitionLead.Contains(tokens[index].Text.ToUpperInvariant()))
        {
            index++;
        }

        if (index >= tokens.Count
            || tokens[index].Kind != TokenKind.Word
            || !DefinitionKinds.Contains(tokens[index].Text.ToUpperInvariant()))
        {
            return false;
        }

        string? captured = null;
        // In single-name mode CaptureList calls the callback at most once. The ??= keeps the first
        // name either way.
        CaptureList(tokens, index + 1, name => captured ??= name, false);
        definitionObject = captured;
        return true;
    }

    /// <summary>
    /// Scans the words in order. When a trigger word appears, CaptureList reads names starting
    /// after it, and the scan resumes where CaptureList stopped, so a captured name is never reread
    /// as a keyword. For "SELECT * FROM a x, b JOIN A ON ...", the result is [a, b]: the second A
    /// is a case-insensitive duplicate.
    /// </summary>
    private static List<string> CollectObjects(List<Token> tokens, string statementType, HashSet<string> cteNames)
    {
        var objects = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Capture(string name)
        {
            // Drops empty names, such as those from [] or "", and CTE names. Duplicates are
            // dropped case-insensitively, and the first spelling and first-seen order are kept.
            if (name.Length > 0 && !cteNames.Contains(name) && seen.Add(name))
            {
                objects.Add(name);
            }
        }

        // Holds the previous word after uppercasing and aliasing. The UPDATE rule below depends on
        // it.
        string previous = "";
        bool isGrant = statementType == "GRANT" || statementType == "REVOKE" || statementType == "DENY";
        for (int i = 0; i < tokens.Count; i++)
        {
            var token = tokens[i];
            if (token.Kind != TokenKind.Word)
            {
                continue;
            }

            string word = SqlStatementTypes.Alias(token.Text.ToUpperInvariant());
            int next = i + 1;
            switch (word)
            {
                // These accept a comma list with optional aliases, as in "FROM a AS x, b y".
                case "FROM":
                case "TRUNCATE":
                    next = CaptureList(tokens, i + 1, Capture, true);
                    break;
                // Skips UPDATE in row-locking clauses such as "FOR UPDATE" and "FOR NO KEY
                // UPDATE", and in "ON DUPLICATE KEY UPDATE col = ...". Otherwise a lock clause
                // would produce a bogus capture, and col would be reported as a table.
                case "UPDATE" when previous != "FOR" && previous != "KEY":
                    next = CaptureList(tokens, i + 1, Capture, true);
                    break;
                case "JOIN":
                case "INTO":
                case "EXEC":
                case "USING":
                case "USE":
                case "VIEW":
                case "SEQUENCE":
                case "FUNCTION":
                case "DATABASE":
                case "SCHEMA":
                case "TABLE":
                case "INDEX":
                case "TRIGGER":
                case "PROCEDURE":
                    // Single-name capture. "INSERT INTO t (a, b)" captures only t, because "("
                    // ends the name.
                    next = CaptureList(tokens, i + 1, Capture, false);
                    break;
                // ON introduces an object only in permission statements. Elsewhere it starts a
                // join or index condition and captures nothing.
                case "ON" when isGrant:
                    next = CaptureList(tokens, SkipWords(tokens, i + 1, GrantOnKinds), Capture, false);
                    break;
            }

            previous = word;
            // Setting i to next minus one lets the loop's increment land on next. Without a
            // capture, next is i + 1, so the scan advances one token as usual.
            i = next - 1;
        }

        return objects;
    }

    /// <summary>
    /// Advances past consecutive Word tokens whose uppercased text is in the set. It returns the
    /// first index that does not match, which may equal tokens.Count.
    /// </summary>
    private static int SkipWords(List<Token> tokens, int index, HashSet<string> words)
    {
        while (index < tokens.Count
               && tokens[index].Kind == TokenKind.Word
               && words.Contains(tokens[index].Text.ToUpperInvariant()))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// Reads a dotted name at index. The name must start with a quoted identifier or a word that is
    /// not a keyword; a literal, punctuation or keyword ends the capture without a name. Parts
    /// after a dot may be any word or quoted identifier, and quoted parts contribute their unquoted
    /// text, so [dbo].[T] becomes "dbo.T". In list mode, an alias and a comma let the loop
    /// continue. The return value is the first token not consumed.
    /// </summary>
    private static int CaptureList(List<Token> tokens, int index, Action<string> capture, bool allowList)
    {
        while (true)
        {
            index = SkipWords(tokens, index, NoiseKeywords);
            if (index >= tokens.Count)
            {
                return index;
            }

            var first = tokens[index];
            if (first.Kind != TokenKind.QuotedIdentifier
                && !(first.Kind == TokenKind.Word && !IsKeyword(first.Text)))
            {
                return index;
            }

            index++;
            var name = new StringBuilder(first.Text);
            // A dot counts only when another token follows it, so a trailing dot is left
            // unconsumed.
            while (index + 1 < tokens.Count
                   && tokens[index].Kind == TokenKind.Punctuation
                   && tokens[index].Text == ".")
            {
                var part = tokens[index + 1];
                if (part.Kind == TokenKind.Word || part.Kind == TokenKind.QuotedIdentifier)
                {
                    name.Append('.').Append(part.Text);
                    index += 2;
                }
                else if (part.Kind == TokenKind.Punctuation && part.Text == ".")
                {
                    name.Append('.');
                    index++;
                }
                else
                {
                    break;
                }
            }

            capture(name.ToString());
            if (!allowList)
            {
                return index;
            }

            // The list continues only when a comma follows the name and its optional alias.
            // Anything else, such as WHERE or JOIN, ends it.
            index = SkipAlias(tokens, index);
            if (index >= tokens.Count
                || tokens[index].Kind != TokenKind.Punctuation
                || tokens[index].Text != ",")
            {
                break;
            }

            index++;
        }

        return index;
    }

    /// <summary>
    /// Consumes "AS name" or a bare alias that is not a keyword, and returns the index after it.
    /// When AS is followed by a keyword, only AS is consumed. When no alias is found, the index is
    /// returned unchanged.
    /// </summary>
    private static int SkipAlias(List<Token> tokens, int index)
    {
        if (index >= tokens.Count)
        {
            return index;
        }

        if (tokens[index].Kind == TokenKind.Word && tokens[index].Text.ToUpperInvariant() == "AS")
        {
            index++;
            if (index < tokens.Count
                && (tokens[index].Kind == TokenKind.QuotedIdentifier
                    || tokens[index].Kind == TokenKind.Word && !IsKeyword(tokens[index].Text)))
            {
                index++;
            }

            return index;
        }

        if (tokens[index].Kind == TokenKind.QuotedIdentifier
            || tokens[index].Kind == TokenKind.Word && !IsKeyword(tokens[index].Text))
        {
            return index + 1;
        }

        return index;
    }

    /// <summary>
    /// Case-insensitive, checked after the same aliasing used for statement types. Noise words are
    /// not in this check; CaptureList skips them separately.
    /// </summary>
    private static bool IsKeyword(string word)
    {
        string alias = SqlStatementTypes.Alias(word.ToUpperInvariant());
        return TriggerKeywords.Contains(alias) || ClauseKeywords.Contains(alias);
    }

    /// <summary>
    /// Tokenizes the whole batch and reuses TryDefinitionObject. The batch is kept whole only when
    /// its first word begins a procedure, function or trigger definition.
    /// </summary>
    private static bool StartsWithDefinition(string batch, DatabaseProviderEnum provider)
    {
        var tokens = Tokenize(batch, provider);
        int firstWordIndex = tokens.FindIndex(t => t.Kind == TokenKind.Word);
        if (firstWordIndex < 0)
        {
            return false;
        }

        string type = SqlStatementTypes.Alias(tokens[firstWordIndex].Text.ToUpperInvariant());
        return TryDefinitionObject(tokens, firstWordIndex, type, out _);
    }

    /// <summary>
    /// Jumps over comments, strings and quoted names, so a ';' inside them does not split. Pieces
    /// exclude the semicolon, and the tail is always yielded. For example, "a;b;" yields "a", "b"
    /// and "".
    /// </summary>
    private static IEnumerable<string> SplitOnSemicolon(string script, DatabaseProviderEnum provider)
    {
        int start = 0;
        int i = 0;
        while (i < script.Length)
        {
            int skipped = SkipEnclosed(script, i, provider);
            if (skipped != i)
            {
                i = skipped;
                continue;
            }

            if (script[i] == ';')
            {
                yield return script.Substring(start, i - start);
                start = i + 1;
            }

            i++;
        }

        yield return script.Substring(start);
    }

    /// <summary>
    /// The delimiter starts as ";" and is matched exactly, character by character. A DELIMITER line
    /// yields the text before it, switches the delimiter and resumes after that line. For
    /// "DELIMITER //\nBEGIN x; END//\nDELIMITER ;\n", the pieces are "", "BEGIN x; END", "\n" and
    /// "". Callers drop the token-less ones.
    /// </summary>
    private static IEnumerable<string> SplitMySql(string script)
    {
        bool[] enclosed = EnclosedMap(script, DatabaseProviderEnum.MySql);
        string delimiter = ";";
        int start = 0;
        int i = 0;
        while (i < script.Length)
        {
            int skipped = SkipEnclosed(script, i, DatabaseProviderEnum.MySql);
            if (skipped != i)
            {
                i = skipped;
                continue;
            }

            // A directive counts only at the start of a line that is outside comments and quotes.
            // It is checked before the delimiter, so a directive line is never split by the old
            // delimiter.
            if ((i == 0 || script[i - 1] == '\n')
                && !enclosed[i]
                && TryDelimiterDirective(script, i, out var newDelimiter, out var lineEnd))
            {
                yield return script.Substring(start, i - start);
                delimiter = newDelimiter;
                i = lineEnd;
                start = i;
                continue;
            }

            if (MatchesAt(script, i, delimiter))
            {
                yield return script.Substring(start, i - start);
                // The delimiter is never empty, because TryDelimiterDirective rejects an empty
                // value, so this always makes progress.
                i += delimiter.Length;
                start = i;
            }
            else
            {
                i++;
            }
        }

        yield return script.Substring(start);
    }

    /// <summary>
    /// Visits every character, including those inside strings. The enclosed map makes sure a
    /// literal containing "\nDELIMITER $$" is not mistaken for a directive.
    /// </summary>
    private static bool HasDelimiterDirective(string script)
    {
        bool[] enclosed = EnclosedMap(script, DatabaseProviderEnum.MySql);
        for (int i = 0; i < script.Length; i++)
        {
            if ((i == 0 || script[i - 1] == '\n')
                && !enclosed[i]
                && TryDelimiterDirective(script, i, out _, out _))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ordinal, case-sensitive comparison. It returns false when the needle would run past the end
    /// of the script.
    /// </summary>
    private static bool MatchesAt(string script, int i, string needle)
    {
        if (i + needle.Length > script.Length)
        {
            return false;
        }

        for (int j = 0; j < needle.Length; j++)
        {
            if (script[i + j] != needle[j])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts leading spaces or tabs, then DELIMITER in any case, not followed by a word character
    /// (so "DELIMITERX" fails). Then come optional spaces and a value made of non-whitespace
    /// characters. Only spaces, tabs or CR may follow before the newline. "DELIMITER $$\r\n" gives
    /// "$$", "DELIMITER;" gives ";", and "DELIMITER // x" fails. lineEnd points just past the '\n',
    /// or to the script end.
    /// </summary>
    private static bool TryDelimiterDirective(string script, int i, out string delimiter, out int lineEnd)
    {
        const string keyword = "DELIMITER";
        delimiter = "";
        lineEnd = i;
        int length = script.Length;
        int pos = i;
        while (pos < length && (script[pos] == ' ' || script[pos] == '\t'))
        {
            pos++;
        }

        if (pos + keyword.Length > length)
        {
            return false;
        }

        for (int j = 0; j < keyword.Length; j++)
        {
            if (char.ToUpperInvariant(script[pos + j]) != keyword[j])
            {
                return false;
            }
        }

        pos += keyword.Length;
        if (pos < length && IsWordChar(script[pos]))
        {
            return false;
        }

        while (pos < length && (script[pos] == ' ' || script[pos] == '\t'))
        {
            pos++;
        }

        int valueStart = pos;
        while (pos < length && !char.IsWhiteSpace(script[pos]))
        {
            pos++;
        }

        if (pos == valueStart)
        {
            return false;
        }

        string value = script.Substring(valueStart, pos - valueStart);
        for (; pos < length && script[pos] != '\n'; pos++)
        {
            char c = script[pos];
            if (c != ' ' && c != '\t' && c != '\r')
            {
                return false;
            }
        }

        delimiter = value;
        lineEnd = pos < length ? pos + 1 : length;
        return true;
    }

    /// <summary>
    /// Checks each line, treating the end of the script as a line end. A GO line closes the batch
    /// before it, and the next batch starts after the GO line's newline. "SELECT 1\nGO\nSELECT 2"
    /// yields "SELECT 1\n" and "SELECT 2". Batches with no tokens are removed, so a script
    /// containing only GO yields an empty list.
    /// </summary>
    private static List<string> SplitGoBatches(string script)
    {
        bool[] enclosed = EnclosedMap(script, DatabaseProviderEnum.SqlServer);
        var batches = new List<string>();
        int batchStart = 0;
        int lineStart = 0;
        for (int i = 0; i <= script.Length; i++)
        {
            if (i == script.Length || script[i] == '\n')
            {
                if (IsGoLine(script, lineStart, i, enclosed))
                {
                    batches.Add(script.Substring(batchStart, lineStart - batchStart));
                    batchStart = i + 1;
                }

                lineStart = i + 1;
            }
        }

        // When the script ends with a GO line that has no newline, batchStart becomes one past the
        // end. This check stops Substring from being called out of range.
        if (batchStart <= script.Length)
        {
            batches.Add(script.Substring(batchStart));
        }

        return batches.Where(batch => Tokenize(batch, DatabaseProviderEnum.SqlServer).Count > 0).ToList();
    }

    /// <summary>
    /// Strips a trailing CR and leading blanks. GO, in any case, must start the remaining text
    /// outside any comment or string, and must not be followed by a word character (so "GOTO"
    /// fails). An optional count, blanks, and then either the end of the line or a "--" comment may
    /// follow. "  go 5 -- again" matches, but "GO;" does not. The count is not returned.
    /// </summary>
    private static bool IsGoLine(string script, int lineStart, int lineEnd, bool[] enclosed)
    {
        if (lineEnd > lineStart && script[lineEnd - 1] == '\r')
        {
            lineEnd--;
        }

        int pos = lineStart;
        while (pos < lineEnd && (script[pos] == ' ' || script[pos] == '\t'))
        {
            pos++;
        }

        // Needs at least two characters. A line that starts inside a block comment or a multi-line
        // string cannot be a GO line.
        if (pos + 1 >= lineEnd || enclosed[pos])
        {
            return false;
        }

        if (char.ToUpperInvariant(script[pos]) != 'G' || char.ToUpperInvariant(script[pos + 1]) != 'O')
        {
            return false;
        }

        pos += 2;
        if (pos < lineEnd && IsWordChar(script[pos]))
        {
            return false;
        }

        while (pos < lineEnd && (script[pos] == ' ' || script[pos] == '\t'))
        {
            pos++;
        }

        while (pos < lineEnd && char.IsDigit(script[pos]))
        {
            pos++;
        }

        while (pos < lineEnd && (script[pos] == ' ' || script[pos] == '\t'))
        {
            pos++;
        }

        return pos >= lineEnd || pos + 1 < lineEnd && script[pos] == '-' && script[pos + 1] == '-';
    }

    /// <summary>
    /// Marks every character covered by a comment, string, quoted identifier or dollar-quoted body.
    /// An unterminated one is marked through to the end of the script.
    /// </summary>
    private static bool[] EnclosedMap(string script, DatabaseProviderEnum provider)
    {
        bool[] enclosed = new bool[script.Length];
        int i = 0;
        while (i < script.Length)
        {
            int skipped = SkipEnclosed(script, i, provider);
            if (skipped != i)
            {
                for (int j = i; j < skipped && j < script.Length; j++)
                {
                    enclosed[j] = true;
                }

                i = skipped;
            }
            else
            {
                i++;
            }
        }

        return enclosed;
    }

    /// <summary>
    /// Requires i &lt; script.Length. Returns the index just past an enclosed construct that starts
    /// at i, or i itself when none starts there; callers compare the result with i. Line comments
    /// stop before '\n', so the line-start checks still see the newline. Block comments nest except
    /// on MySQL. Unterminated constructs run to the end of the script.
    /// </summary>
    private static int SkipEnclosed(string script, int i, DatabaseProviderEnum provider)
    {
        int length = script.Length;
        bool isMySql = provider == DatabaseProviderEnum.MySql;
        char c = script[i];
        if (c == '-' && i + 1 < length && script[i + 1] == '-')
        {
            i += 2;
            while (i < length && script[i] != '\n')
            {
                i++;
            }

            return i;
        }

        if (c == '#' && isMySql)
        {
            i++;
            while (i < length && script[i] != '\n')
            {
                i++;
            }

            return i;
        }

        if (c == '/' && i + 1 < length && script[i + 1] == '*')
        {
            int depth = 1;
            i += 2;
            while (i < length && depth > 0)
            {
                if (!isMySql && script[i] == '/' && i + 1 < length && script[i + 1] == '*')
                {
                    depth++;
                    i += 2;
                }
                else if (script[i] == '*' && i + 1 < length && script[i + 1] == '/')
                {
                    depth--;
                    i += 2;
                }
                else
                {
                    i++;
                }
            }

            return i;
        }

        if (c == '\'')
        {
            return ScanQuoted(script, i, '\'', isMySql);
        }

        if (c == '"')
        {
            return ScanQuoted(script, i, '"', isMySql);
        }

        if (c == '`' && isMySql)
        {
            return ScanQuoted(script, i, '`', false);
        }

        // Inside brackets, "]]" is an escaped bracket and does not close the name.
        if (c == '[' && provider == DatabaseProviderEnum.SqlServer)
        {
            i++;
            while (i < length)
            {
                if (script[i] == ']')
                {
                    if (i + 1 < length && script[i + 1] == ']')
                    {
                        i += 2;
                        continue;
                    }

                    i++;
                    break;
                }

                i++;
            }

            return i;
        }

        // A '$' that does not begin a valid tag, such as in the parameter "$1", is ordinary text.
        if (c == '$' && provider == DatabaseProviderEnum.PostgreSql && TryScanDollarQuote(script, i, out var end))
        {
            return end;
        }

        return i;
    }

    private static List<Token> Tokenize(string script, DatabaseProviderEnum provider)
    {
        var tokens = new List<Token>();
        bool isMySql = provider == DatabaseProviderEnum.MySql;
        int length = script.Length;
        int i = 0;
        while (i < length)
        {
            char c = script[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && i + 1 < length && script[i + 1] == '-')
            {
                while (i < length && script[i] != '\n')
                {
                    i++;
                }
            }
            else if (c == '#' && isMySql)
            {
                while (i < length && script[i] != '\n')
                {
                    i++;
                }
            }
            else if (c == '/' && i + 1 < length && script[i + 1] == '*')
            {
                int depth = 1;
                i += 2;
                while (i < length && depth > 0)
                {
                    if (!isMySql && script[i] == '/' && i + 1 < length && script[i + 1] == '*')
                    {
                        depth++;
                        i += 2;
                    }
                    else if (script[i] == '*' && i + 1 < length && script[i + 1] == '/')
                    {
                        depth--;
                        i += 2;
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            else if (c == '\'')
            {
                int start = i;
                i = ScanQuoted(script, i, '\'', isMySql);
                tokens.Add(new Token(TokenKind.StringLiteral, script.Substring(start, i - start), start, i));
            }
            else if (c == '"')
            {
                int start = i;
                i = ScanQuoted(script, i, '"', isMySql);
                string raw = script.Substring(start, i - start);
                tokens.Add(isMySql
                    ? new Token(TokenKind.StringLiteral, raw, start, i)
                    : new Token(TokenKind.QuotedIdentifier, Unquote(raw, '"'), start, i));
            }
            else if (c == '`' && isMySql)
            {
                int start = i;
                i = ScanQuoted(script, i, '`', false);
                tokens.Add(new Token(
                    TokenKind.QuotedIdentifier, Unquote(script.Substring(start, i - start), '`'), start, i));
            }
            else if (c == '[' && provider == DatabaseProviderEnum.SqlServer)
            {
                int start = i;
                var name = new StringBuilder();
                i++;
                while (i < length)
                {
                    // A doubled "]]" adds one ']' to the name. A single ']' closes it. An unclosed
                    // bracket takes the rest of the text.
                    if (script[i] == ']')
                    {
                        if (i + 1 < length && script[i + 1] == ']')
                        {
                            name.Append(']');
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    name.Append(script[i]);
                    i++;
                }

                tokens.Add(new Token(TokenKind.QuotedIdentifier, name.ToString(), start, i));
            }
            else if (c == '$' && provider == DatabaseProviderEnum.PostgreSql && TryScanDollarQuote(script, i, out var end))
            {
                tokens.Add(new Token(TokenKind.StringLiteral, script.Substring(i, end - i), i, end));
                i = end;
            }
            else if (IsWordChar(c))
            {
                int start = i;
                while (i < length && IsWordChar(script[i]))
                {
                    i++;
                }

                tokens.Add(new Token(TokenKind.Word, script.Substring(start, i - start), start, i));
            }
            else
            {
                tokens.Add(new Token(TokenKind.Punctuation, c.ToString(), i, i + 1));
                i++;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Includes #, $ and @, so variables, temp-table names and PostgreSQL parameters such as "$1"
    /// stay as single words.
    /// </summary>
    private static bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '#' || c == '$' || c == '@' || c == '_';
    }

    /// <summary>
    /// i is at the opening quote. A doubled quote is an escape, and when allowBackslash is set, a
    /// backslash skips the next character. Returns the index after the closing quote, or the script
    /// length if unterminated. For example, 'it''s' is consumed whole.
    /// </summary>
    private static int ScanQuoted(string script, int i, char quote, bool allowBackslash)
    {
        i++;
        while (i < script.Length)
        {
            if (allowBackslash && script[i] == '\\' && i + 1 < script.Length)
            {
                i += 2;
            }
            else if (script[i] == quote)
            {
                if (i + 1 < script.Length && script[i + 1] == quote)
                {
                    i += 2;
                }
                else
                {
                    return i + 1;
                }
            }
            else
            {
                i++;
            }
        }

        return i;
    }

    /// <summary>
    /// Removes the opening quote, and the closing quote only if present, since unterminated tokens
    /// lack one. Then collapses doubled quotes, so "a""b" becomes a"b.
    /// </summary>
    private static string Unquote(string raw, char quote)
    {
        string inner = raw.Length < 2 || raw[raw.Length - 1] != quote
            ? raw.Substring(1)
            : raw.Substring(1, raw.Length - 2);
        return inner.Replace(new string(quote, 2), quote.ToString());
    }

    /// <summary>
    /// The tag is "$$" or "$name$", where name is letters, digits or underscores. The body ends at
    /// the next ordinal match of the same tag; "$fn$ x $fn$" ends after the second tag. Without a
    /// closing tag, the body runs to the end of the script. Returns false when no '$' closes the
    /// tag, as in "$1".
    /// </summary>
    private static bool TryScanDollarQuote(string script, int i, out int end)
    {
        end = i;
        int pos = i + 1;
        while (pos < script.Length && (char.IsLetterOrDigit(script[pos]) || script[pos] == '_'))
        {
            pos++;
        }

        if (pos >= script.Length || script[pos] != '$')
        {
            return false;
        }

        string tag = script.Substring(i, pos + 1 - i);
        int close = script.IndexOf(tag, pos + 1, StringComparison.Ordinal);
        end = close < 0 ? script.Length : close + tag.Length;
        return true;
    }

    /// <summary>
    /// Start is inclusive and End exclusive, both offsets into the text given to Tokenize. Text is
    /// the raw source, except for quoted identifiers, where it is the unquoted name.
    /// </summary>
    private sealed record Token(TokenKind Kind, string Text, int Start, int End);

    /// <summary>
    /// String literals are neither names nor keywords, so in CaptureList and SkipAlias they end a
    /// name list.
    /// </summary>
    private enum TokenKind
    {
        Word = 0,
        QuotedIdentifier = 1,
        StringLiteral = 2,
        Punctuation = 3,
    }
}
