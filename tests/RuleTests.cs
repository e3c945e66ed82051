/*
 * Calls the core classes in-process, with no child process and no server. Scripts go through
 * SqlScriptAnalyzer to get each statement's type and objects, which PolicyEvaluator judges against
 * a PolicyStore loaded from an empty temporary folder. Redactor masks sample result sets, and
 * SessionInfo.State is checked against chosen times.
 */
using SqlClient.Console.Core;

namespace SqlClient.Tests;

/// <summary>The rules that exec rests on: statement splitting and objects, policy decisions, redaction, session states.</summary>
public sealed class RuleTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("sql-client-policy-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Renders each statement as "TYPE obj1,obj2", with statements joined by " | ".
    /// </summary>
    private static string Describe(string script, DatabaseProviderEnum provider)
        => string.Join(" | ", SqlScriptAnalyzer.Analyze(script, provider).Select(s => s.Type + " " + string.Join(",", s.Objects)));

    /// <summary>
    /// Semicolons inside quotes, in comments and in dollar-quoted bodies do not split statements.
    /// Aliases such as x and y, and CTE names such as recent and gone, are not reported as objects.
    /// The objects read by a CTE or an insert-select are reported, and CALL is typed EXEC.
    /// </summary>
    [Theory]
    [InlineData("select 'a;b', \"x;\" from t1 -- c;\n/* ; */; DELETE FROM s.t2 WHERE id = 1;", "SELECT t1 | DELETE s.t2")]
    [InlineData("create function f() returns int as $body$ select 1; $body$ language sql; select * from a x, b as y join c on x.id = c.id",
        "CREATE f | SELECT a,b,c")]
    [InlineData("with recent as (select * from orders) select * from recent join customers c on c.id = recent.cid",
        "SELECT orders,customers")]
    [InlineData("with gone as (select id from old) delete from t using gone where t.id = gone.id", "DELETE old,t")]
    [InlineData("insert into t (a) select a from u; update v set a = 1; truncate w; call p(1); grant select on table z to r",
        "INSERT t,u | UPDATE v | TRUNCATE w | EXEC p | GRANT z")]
    public void PostgreSql_statements_and_objects(string script, string expected)
        => Assert.Equal(expected, Describe(script, DatabaseProviderEnum.PostgreSql));

    [Fact]
    public void SqlServer_splits_GO_batches_and_keeps_a_definition_whole()
    {
        // Bare GO lines separate batches, as does a lowercase "go 2" with a count and a trailing
        // comment, but "-- GO" inside a comment does not. The procedure body stays one CREATE
        // statement, brackets are stripped from names, and "select 1" has no object, hence the
        // trailing space.
        const string script = "select * from [dbo].[my table]\nGO\ncreate procedure p as select * from b; select * from c\n  go 2 -- again\nselect 1 -- GO\n";
        Assert.Equal("SELECT dbo.my table | CREATE p | SELECT ", Describe(script, DatabaseProviderEnum.SqlServer));
        Assert.Equal(3, SqlScriptAnalyzer.SplitBatches(script, DatabaseProviderEnum.SqlServer).Count);
    }

    [Fact]
    public void MySql_splits_on_DELIMITER_and_reads_backquotes_and_hash_comments()
    {
        // After DELIMITER //, the semicolon inside the procedure body does not end the statement.
        // A # line is a comment, and backquotes are stripped from names.
        const string script = "DELIMITER //\nCREATE PROCEDURE `p`() BEGIN SELECT * FROM a; END //\nDELIMITER ;\n# ; comment\nCALL p(); select \"a;b\" from `my db`.`t`;";
        Assert.Equal("CREATE p | EXEC p | SELECT my db.t", Describe(script, DatabaseProviderEnum.MySql));
        Assert.Equal(3, SqlScriptAnalyzer.SplitBatches(script, DatabaseProviderEnum.MySql).Count);
        // Without a DELIMITER line, a MySQL script stays a single batch even when it holds two
        // statements.
        Assert.Single(SqlScriptAnalyzer.SplitBatches("select 1; select 2", DatabaseProviderEnum.MySql));
    }

    /// <summary>
    /// Each tuple becomes a rule with a single type, added to the given list.
    /// </summary>
    private PolicyStore Policy(params (PolicyListEnum List, string Database, string Type, string Object)[] rules)
    {
        var store = PolicyStore.Load(directory);
        foreach (var (list, database, type, pattern) in rules)
        {
            store.Add(new PolicyRule { Database = database, Types = [type], Object = pattern }, list);
        }

        return store;
    }

    [Fact]
    public void Deny_wins_over_allow_and_the_worst_statement_decides()
    {
        // hr.sal?ry matches HR.SALARY because ? takes exactly one character and objects ignore
        // case; it does not match hr.salaries because the whole value must match, so the broad
        // prod* allow applies there. PROD1 does not match prod*, since database names keep case,
        // so the decision is unknown.
        var policy = Policy((PolicyListEnum.Allow, "prod*", "*", "*"), (PolicyListEnum.Deny, "prod*", "SELECT", "hr.sal?ry"),
            (PolicyListEnum.Allow, "dev", "SELECT", "*"));
        Assert.Equal(PolicyDecisionEnum.Deny, PolicyEvaluator.EvaluateTriple(policy, "prod1", "SELECT", "HR.SALARY").Decision);
        Assert.Equal(PolicyDecisionEnum.Allow, PolicyEvaluator.EvaluateTriple(policy, "prod1", "SELECT", "hr.salaries").Decision);
        Assert.Equal(PolicyDecisionEnum.Unknown, PolicyEvaluator.EvaluateTriple(policy, "PROD1", "SELECT", "t").Decision);

        // dev allows only SELECT. The delete on b and c is unknown, with both objects reported,
        // and "select 1" has no object yet is allowed. Unknown is the worst of the three, so it
        // decides.
        var statements = SqlScriptAnalyzer.Analyze("select * from a; delete from b join c; select 1", DatabaseProviderEnum.PostgreSql);
        var evaluation = PolicyEvaluator.Evaluate(policy, "dev", statements);
        Assert.Equal(PolicyDecisionEnum.Unknown, evaluation.Decision);
        Assert.Equal([PolicyDecisionEnum.Allow, PolicyDecisionEnum.Unknown, PolicyDecisionEnum.Allow], evaluation.Statements.Select(s => s.Decision));
        Assert.Equal(2, evaluation.Statements[1].Objects.Count);

        // The unknown delete on x and the denied select are combined; deny outranks unknown, and
        // the matched rule is the deny rule.
        var denied = PolicyEvaluator.Evaluate(policy, "prod2", SqlScriptAnalyzer.Analyze("delete from x; select * from hr.salary", DatabaseProviderEnum.PostgreSql));
        Assert.Equal(PolicyDecisionEnum.Deny, denied.Decision);
        Assert.Equal("hr.sal?ry", denied.MatchedRule!.Object);
    }

    private static List<SqlResultSet> People()
        => [new(["id", "email"], [new() { ["id"] = 7, ["email"] = "ann@example.org" }, new() { ["id"] = 8, ["email"] = "bob@example.org" }], 2, false)];

    /// <summary>
    /// With no masks, Redactions stays null, and the whole result is redacted.
    /// </summary>
    private static PolicyRule Redact(params string[] masks)
        => new() { Database = "db", Types = ["*"], Object = "*", Redactions = masks.Length == 0 ? null : masks.Select(RedactionSpec.Parse).ToList() };

    [Fact]
    public void Redaction_specs_mask_columns_rows_and_sql()
    {
        var column = Redactor.Apply(Redact("COLUMN-EMAIL:@.*$", "sql:\\d+"), "select * from people where id < 10", People());
        Assert.True(column.Redacted);
        Assert.Equal("select * from people where id < [REDACTED]", column.Sql);
        Assert.Equal("ann[REDACTED]", column.ResultSets[0].Rows[0]["email"]);
        Assert.Equal(7, column.ResultSets[0].Rows[0]["id"]);

        var rows = Redactor.Apply(Redact("rows"), "select 1", People());
        Assert.Equal([Redactor.Mask, Redactor.Mask], rows.ResultSets[0].Rows[1].Values);

        // The whole-result mask replaces the SQL, drops the rows, and keeps the row count of 2.
        var whole = Redactor.Apply(Redact(), "select secret", People());
        Assert.Equal(Redactor.Mask, whole.Sql);
        Assert.Null(whole.ResultSets[0].Rows);
        Assert.Equal(2, whole.ResultSets[0].RowCount);

        var none = Redactor.Apply(null, "select 'pw'", People());
        Assert.False(none.Redacted);
        // MaskSecrets replaces the password wherever it occurs in a value; here the password "ann"
        // masks the start of the first email.
        var secret = Redactor.MaskSecrets(none, new DatabaseCredential { UserName = "u", Password = "ann" });
        Assert.Equal("[REDACTED]@example.org", secret.ResultSets[0].Rows[0]["email"]);

        // A column mask with no column name and an sql mask with no pattern are refused.
        Assert.Throws<CliException>(() => RedactionSpec.Parse("column-"));
        Assert.Throws<CliException>(() => RedactionSpec.Parse("sql:"));
    }

    [Fact]
    public void Session_state_is_ended_expired_or_active()
    {
        var now = DateTime.UtcNow;
        // Last activity was 31 minutes ago: past a 30-minute limit the session is expired, within
        // 60 it is active, and once EndedAt is set it is ended whatever the limit.
        var session = new SessionInfo { Id = "s", StartedAt = now.AddHours(-2), LastActivityAt = now.AddMinutes(-31) };
        Assert.Equal(SessionStateEnum.Expired, session.State(30, now));
        Assert.Equal(SessionStateEnum.Active, session.State(60, now));
        session.EndedAt = now;
        Assert.Equal(SessionStateEnum.Ended, session.State(60, now));
    }
}
