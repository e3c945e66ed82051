/*
 * Runs exec and database test against the live PostgreSQL and MariaDB servers started by
 * tests/run.sh; Declare reads their ports from the environment. Each test declares the base "db",
 * sets the rules it needs, and then checks stdout, stderr, exit codes, the session journal and the
 * sql debug log. Exec prepends "exec --database db" to the given arguments.
 */
using System.Text.Json;

namespace SqlClient.Tests;

/// <summary>The jobs that open a connection, on the PostgreSQL and MariaDB servers that tests/run.sh starts.</summary>
public sealed class ServerTests : IDisposable
{
    private readonly Cli cli = new();

    public void Dispose() => cli.Dispose();

    private Cli.Result Exec(params string[] args) => cli.Run(["exec", "--database", "db", .. args]);

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public void Database_test_answers_with_the_server_version(string provider)
    {
        cli.Declare(provider);
        var test = cli.Run("database", "test", "db");
        Assert.Equal(0, test.Code);
        // The test prints the server version and the response time, and journals its SELECT 1
        // together with the results.
        Assert.Matches(@"serveur : .*\d+\.\d+.*\nréponse : ok \(\d+ ms\)", test.Out);
        Assert.Contains("\"sql\":\"SELECT 1\",\"results\":", cli.Journal());
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public void Exec_runs_an_allowed_script_from_each_source(string provider)
    {
        cli.Declare(provider);
        // Any statement type is allowed, but only on the object items.
        cli.Run("policy", "allow", "db", "*", "items");
        var created = Exec("--sql", "create table items (id int, name varchar(20)); insert into items values (1, 'un'), (2, 'deux')");
        Assert.Equal(0, created.Code);
        // The summary goes to stderr; the two affected rows are the two rows inserted.
        Assert.Contains("db → 2 énoncés, 0 jeu (0 ligne), 2 lignes affectées", created.Err);

        var file = Path.Combine(cli.Home, "query.sql");
        File.WriteAllText(file, "select name from items where id = 2");
        // Without --json, stdout holds only the rows, as indented JSON.
        Assert.Equal("[\n  {\n    \"name\": \"deux\"\n  }\n]", Exec("--sql-file", file).Out.Trim());

        var json = JsonDocument.Parse(cli.Input("select id from items order by id", "exec", "--database", "db", "--sql-stdin", "--json").Out).RootElement;
        Assert.Equal("allow", json.GetProperty("decision").GetString());
        Assert.Equal("items", json.GetProperty("statements")[0].GetProperty("objects")[0].GetString());
        Assert.Equal(2, json.GetProperty("resultSets")[0].GetProperty("rows")[1].GetProperty("id").GetInt32());
        Assert.Contains("\"sql\":\"select id from items order by id\"", cli.Journal());
        // The debug log writes the SQL between a ">>> SQL:" line and a "<<< RESULT:" line.
        Assert.Contains(">>> SQL:\nselect id from items order by id\n<<< RESULT: ok", cli.DebugLog());
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public void Exec_once_runs_what_the_policy_does_not_cover(string provider)
    {
        cli.Declare(provider);
        // No rule covers CREATE, so the plain run is refused (253), while --once runs it and the
        // journal records once:true.
        Assert.Equal(253, Exec("--sql", "create table once_t (id int)").Code);
        Assert.Equal(0, Exec("--once", "--sql", "create table once_t (id int)").Code);
        Assert.Contains("\"once\":true", cli.Journal());
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public void Exec_transaction_rolls_back_when_the_last_statement_fails(string provider)
    {
        cli.Declare(provider);
        cli.Run("policy", "allow", "db", "*", "*");
        Exec("--sql", "create table tx_t (id int)");
        // The insert succeeds and the select on a missing table fails, so the run exits with 1 and
        // rolls back; the later count of 0 shows the insert was undone.
        var failed = Exec("--transaction", "--sql", "insert into tx_t values (1); select * from missing_t");
        Assert.Equal(1, failed.Code);
        Assert.Contains("transaction annulée (rollback)", failed.Err);
        Assert.Contains("\"n\": 0", Exec("--sql", "select count(*) as n from tx_t").Out);
    }

    [Theory]
    [InlineData("postgresql", "select pg_sleep(5)")]
    [InlineData("mysql", "select sleep(5)")]
    public void Exec_max_rows_truncates_and_timeout_ends_with_251(string provider, string slow)
    {
        cli.Declare(provider);
        // --once is needed because no rule is set here. The two-row union is cut to one row and
        // flagged truncated. A 1-second timeout ends the 5-second sleep with 251.
        var set = JsonDocument.Parse(Exec("--once", "--json", "--max-rows", "1", "--sql", "select 1 as n union all select 2").Out)
            .RootElement.GetProperty("resultSets")[0];
        Assert.True(set.GetProperty("truncated").GetBoolean());
        Assert.Single(set.GetProperty("rows").EnumerateArray());
        Assert.Equal(251, Exec("--once", "--timeout", "1", "--sql", slow).Code);
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    public void Redaction_and_the_password_never_reach_output_journal_or_debug_log(string provider)
    {
        cli.Declare(provider);
        cli.Run("policy", "allow", "db", "*", "*");
        // The address is built with concat so that it never appears as a literal in the journaled
        // SQL, which keeps the final check against the logs meaningful.
        Exec("--sql", "create table people (id int, email varchar(40)); insert into people values (1, concat('ann', '@example.org'))");
        // A column mask with no pattern replaces the whole email value and leaves id as it is.
        cli.Run("policy", "redact", "db", "SELECT", "people", "--mask", "column-email");
        var masked = Exec("--sql", "select id, email from people");
        Assert.Contains("\"email\": \"[REDACTED]\"", masked.Out);
        Assert.Contains("\"id\": 1", masked.Out);

        // Redacting the same triple again with no mask replaces the column rule, and the whole
        // output becomes "[REDACTED]".
        cli.Run("policy", "redact", "db", "SELECT", "people");
        Assert.Equal("[REDACTED]", Exec("--sql", "select id, email from people").Out.Trim());
        // The password selected as a literal is still masked in the output.
        Assert.DoesNotContain(Cli.Password, Exec("--sql", $"select '{Cli.Password}' as pw").Out);

        var logs = cli.Journal() + cli.DebugLog();
        Assert.Contains("[REDACTED]", logs);
        Assert.DoesNotContain("ann@example.org", logs);
        Assert.DoesNotContain(Cli.Password, logs);
    }

    [Fact]
    public void MariaDB_runs_a_DELIMITER_script_as_batches()
    {
        cli.Declare("mysql");
        cli.Run("policy", "allow", "db", "CREATE,EXEC", "twice");
        // The script runs as two batches: the CREATE PROCEDURE block, then the CALL. The CALL
        // returns 21 × 2 = 42, and a later call with 4 returns 8.
        var created = Exec("--sql", "DELIMITER //\nCREATE PROCEDURE twice(IN n INT)\nBEGIN\n  SELECT n * 2 AS doubled;\nEND //\nDELIMITER ;\nCALL twice(21);");
        Assert.Equal(0, created.Code);
        Assert.Contains("db → 2 lots, 2 énoncés", created.Err);
        Assert.Contains("\"doubled\": 42", created.Out);
        Assert.Contains("\"doubled\": 8", Exec("--sql", "CALL twice(4)").Out);
    }
}
