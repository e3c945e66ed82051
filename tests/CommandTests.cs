/*
 * Drives the program end to end through Cli for jobs that never need a live server: usage errors,
 * database declarations, policy rules, policy checks, refused exec runs and sessions. Bases are
 * declared on port 1, where no server is expected, so any connection attempt would fail with 255.
 * The exit codes these tests expect are 252 for bad usage, 253 for an unknown decision, 254 for a
 * denial and 250 for an undeclared base.
 */
using System.Text.Json;

namespace SqlClient.Tests;

/// <summary>The jobs that need no database server, run through the entry point.</summary>
public sealed class CommandTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty configuration
    /// folder.
    /// </summary>
    private readonly Cli cli = new();

    public void Dispose() => cli.Dispose();

    [Fact]
    public void Missing_or_unknown_command_is_a_usage_error()
    {
        Assert.Equal(252, cli.Run().Code);
        var unknown = cli.Run("drop");
        Assert.Equal(252, unknown.Code);
        Assert.Contains("sql-client: commande inconnue : drop", unknown.Err);
    }

    [Fact]
    public void Database_add_list_remove_never_show_the_password()
    {
        cli.Declare("postgresql", "1");
        var list = cli.Run("database", "list");
        Assert.Equal("db  postgresql 127.0.0.1:1/app", list.Out.Trim());
        var json = JsonDocument.Parse(cli.Run("database", "list", "--json").Out).RootElement.GetProperty("db");
        Assert.Equal("app", json.GetProperty("database").GetString());
        // The password is absent from the text list, the JSON list and config.json, and appears
        // only in credentials.json.
        Assert.DoesNotContain(Cli.Password, list.Out + json + File.ReadAllText(Path.Combine(cli.Folder, "config.json")));
        Assert.Contains(Cli.Password, File.ReadAllText(Path.Combine(cli.Folder, "credentials.json")));

        Assert.Equal(0, cli.Run("database", "remove", "db").Code);
        Assert.Equal("(aucune base déclarée)", cli.Run("database", "list").Out.Trim());
        // Removing the base also removes its password from credentials.json.
        Assert.DoesNotContain(Cli.Password, File.ReadAllText(Path.Combine(cli.Folder, "credentials.json")));
    }

    /// <summary>
    /// The cases are an empty password on stdin, an unknown provider, --no-encrypt combined with
    /// --trust-server-certificate for mysql, and a port above 65535. Each one must fail with 252
    /// before config.json is written.
    /// </summary>
    [Theory]
    [InlineData("", "--provider", "mysql")]
    [InlineData("pw", "--provider", "oracle")]
    [InlineData("pw", "--provider", "mysql", "--no-encrypt", "--trust-server-certificate")]
    [InlineData("pw", "--provider", "mysql", "--port", "70000")]
    public void Database_add_refuses_an_empty_password_and_bad_options(string password, params string[] options)
    {
        string[] args = ["database", "add", "db", "--host", "h", "--dbname", "d", "--user", "u", "--password-stdin", .. options];
        Assert.Equal(252, cli.Input(password, args).Code);
        Assert.False(File.Exists(Path.Combine(cli.Folder, "config.json")));
    }

    [Fact]
    public void Policy_rules_are_added_listed_checked_and_removed()
    {
        // Types are given in lower case and separated by commas; the list shows them in upper
        // case.
        Assert.Equal(0, cli.Run("policy", "allow", "db", "select,insert", "public.*").Code);
        cli.Run("policy", "deny", "db", "SELECT", "public.secret*");
        cli.Run("policy", "redact", "db", "select", "public.users", "--mask", "column-email", "--mask", @"sql:\d+");

        var list = cli.Run("policy", "list").Out;
        Assert.Contains("allow:\n  db  SELECT,INSERT  public.*\ndeny:\n  db  SELECT  public.secret*\nredact:\n"
            + @"  db  SELECT  public.users  [masques : column-email, sql:\d+]", list);
        var json = JsonDocument.Parse(cli.Run("policy", "list", "--json").Out).RootElement;
        // The mask sql:\d+ is read as a redaction whose field is "sql", stored second after
        // column-email.
        Assert.Equal("sql", json.GetProperty("redact")[0].GetProperty("redactions")[1].GetProperty("field").GetString());

        // Object matching ignores case, so PUBLIC.USERS falls under public.*. The output also
        // names the redact rule that applies.
        var allowed = cli.Run("policy", "check", "db", "select", "PUBLIC.USERS");
        Assert.Equal(0, allowed.Code);
        Assert.Contains("allow    db SELECT PUBLIC.USERS  (règle : db  SELECT,INSERT  public.*)\nredact", allowed.Out);
        Assert.Equal(254, cli.Run("policy", "check", "db", "select", "public.secrets").Code);
        Assert.Equal(253, cli.Run("policy", "check", "db", "delete", "public.users").Code);
        // The database name "DB" does not match the rule written for "db", so database matching
        // keeps case.
        Assert.Equal(253, cli.Run("policy", "check", "DB", "select", "public.users").Code);

        // The types are given in a different order and case from the rule, and the rule is still
        // found and removed.
        cli.Run("policy", "remove", "db", "INSERT,select", "public.*");
        Assert.Contains("allow:\n  (vide)", cli.Run("policy", "list").Out);
    }

    [Fact]
    public void Policy_refuses_universal_allow_opposed_rules_and_bad_masks()
    {
        // Refused in turn: an allow of everything, a deny of the same triple as an existing allow,
        // a type holding a dash, a type list with no names, a bare "email" mask, and "rows"
        // followed by the pattern "(".
        Assert.Equal(252, cli.Run("policy", "allow", "*", "*", "*").Code);
        cli.Run("policy", "allow", "db", "SELECT", "t");
        Assert.Equal(252, cli.Run("policy", "deny", "db", "select", "t").Code);
        Assert.Equal(252, cli.Run("policy", "allow", "db", "SEL-ECT", "t").Code);
        Assert.Equal(252, cli.Run("policy", "allow", "db", ", ,", "t").Code);
        Assert.Equal(252, cli.Run("policy", "redact", "db", "SELECT", "t", "--mask", "email").Code);
        Assert.Equal(252, cli.Run("policy", "redact", "db", "SELECT", "t", "--mask", "rows:(").Code);

        // A second redact on the same triple replaces the first rule's masks instead of adding a
        // rule, and stderr reports the update.
        cli.Run("policy", "redact", "db", "SELECT", "t", "--mask", "rows");
        var updated = cli.Run("policy", "redact", "db", "SELECT", "t", "--mask", "column-x:a+");
        Assert.Contains("règle redact mise à jour", updated.Err);
        Assert.Contains("redact:\n  db  SELECT  t  [masques : column-x:a+]\n", cli.Run("policy", "list").Out);
    }

    [Fact]
    public void Policy_check_of_a_script_takes_the_worst_statement()
    {
        cli.Declare("mysql", "1");
        cli.Run("policy", "allow", "db", "SELECT", "a");
        var unknown = cli.Run("policy", "check", "db", "--sql", "select * from a; delete from `b`");
        Assert.Equal(253, unknown.Code);
        // Each statement is judged on its own, and the script takes the worst decision: one
        // unknown statement makes the whole script unknown (253), and after a deny on DELETE b the
        // script is denied (254).
        Assert.Contains("énoncé 1 [SELECT] a → allow  (règle : db  SELECT  a)\nénoncé 2 [DELETE] b → unknown\ndécision : unknown", unknown.Out);
        cli.Run("policy", "deny", "db", "DELETE", "b");
        Assert.Equal(254, cli.Run("policy", "check", "db", "--sql", "select * from a; delete from `b`").Code);
        Assert.Equal(250, cli.Run("policy", "check", "other", "--sql", "select 1").Code);
    }

    [Fact]
    public void Exec_refuses_denied_and_unknown_scripts_without_connecting()
    {
        cli.Declare("postgresql", "1"); // a connection attempt would end with 255
        cli.Run("policy", "deny", "db", "DROP", "*");
        var denied = cli.Run("exec", "--database", "db", "--sql", "drop table t");
        Assert.Equal(254, denied.Code);
        Assert.Contains("exécution refusée par la politique (deny : db  DROP  *)", denied.Err);

        // With --json the refusal still prints the response on stdout, and stderr suggests the
        // policy allow command that would cover the script.
        var unknown = cli.Run("exec", "--database", "db", "--json", "--sql", "select * from t");
        Assert.Equal(253, unknown.Code);
        Assert.Contains("sql-client policy allow db SELECT \"t\"", unknown.Err);
        Assert.Equal("unknown", JsonDocument.Parse(unknown.Out).RootElement.GetProperty("decision").GetString());
        // Both refusals are journaled: the earlier deny, and the SQL of the unknown run.
        var journal = cli.Journal();
        Assert.Contains("\"decision\":\"deny\"", journal);
        Assert.Contains("\"sql\":\"select * from t\"", journal);
    }

    [Fact]
    public void Exec_usage_errors()
    {
        cli.Declare("postgresql", "1");
        // In order: no --database, no SQL source, a missing SQL file, a script holding only a
        // comment, and an undeclared base (250).
        Assert.Equal(252, cli.Run("exec", "--sql", "select 1").Code);
        Assert.Equal(252, cli.Run("exec", "--database", "db").Code);
        Assert.Equal(252, cli.Run("exec", "--database", "db", "--sql-file", Path.Combine(cli.Home, "none.sql")).Code);
        Assert.Equal(252, cli.Run("exec", "--database", "db", "--sql", " -- nothing").Code);
        Assert.Equal(250, cli.Run("exec", "--database", "other", "--sql", "select 1").Code);
    }

    [Theory]
    [InlineData("postgresql")]
    [InlineData("mysql")]
    [InlineData("sqlserver")]
    public void A_server_that_does_not_answer_ends_with_255_and_no_results(string provider)
    {
        cli.Declare(provider, "1");
        cli.Run("policy", "allow", "db", "SELECT", "*");
        Assert.Equal(255, cli.Run("exec", "--database", "db", "--sql", "select 1").Code);
        Assert.Equal(255, cli.Run("database", "test", "db").Code);
        // A failed connection leaves no exec entry in the journal.
        Assert.DoesNotContain("\"type\":\"exec\"", cli.Journal());
    }

    [Fact]
    public void Session_start_current_end_and_list()
    {
        var id = cli.Run("session", "start").Out.Trim();
        // A generated session id is eight digits, six digits and four lowercase letters or digits.
        // A given name is used as the id; a name already taken, or one with a space, is refused.
        Assert.Matches(@"^\d{8}-\d{6}-[a-z0-9]{4}$", id);
        Assert.Equal("named", cli.Run("session", "start", "named").Out.Trim());
        Assert.Equal(252, cli.Run("session", "start", "named").Code);
        Assert.Equal(252, cli.Run("session", "start", "bad id").Code);

        // Ending "named" leaves the generated session current. The later end with no id ends that
        // current one.
        Assert.Equal(0, cli.Run("session", "end", "named").Code);
        var current = JsonDocument.Parse(cli.Run("session", "current", "--json").Out).RootElement;
        Assert.Equal(id, current.GetProperty("session").GetString());
        Assert.Equal("active", current.GetProperty("state").GetString());

        cli.Run("session", "end");
        Assert.Equal("(aucune session active)", cli.Run("session", "current").Out.Trim());
        var list = cli.Run("session", "list").Out;
        Assert.Matches($"{id}  ended .*\n.*named  ended ", list);
        Assert.Contains("\"type\":\"sessionEnded\"", cli.Journal());
    }

    [Fact]
    public void Session_from_the_environment_is_continued_until_it_ends()
    {
        cli.Env["SQLCLIENT_SESSION"] = "agent-1";
        cli.Declare("postgresql", "1");
        // The script has no allowing rule, so it is refused with 253, yet the refusal still
        // creates and journals the session named by SQLCLIENT_SESSION, in a file ending in
        // -agent-1.jsonl.
        Assert.Equal(253, cli.Run("exec", "--database", "db", "--sql", "select 1").Code);
        Assert.Single(JsonDocument.Parse(cli.Run("session", "list", "--json").Out).RootElement.EnumerateArray());
        Assert.Contains("\"type\":\"exec\"", File.ReadAllText(Directory.GetFiles(Path.Combine(cli.Folder, "logs", "sessions"), "*-agent-1.jsonl").Single()));

        cli.Run("session", "end", "agent-1");
        // Once that session is ended, the same variable makes exec fail with 252 instead of
        // reopening it.
        Assert.Equal(252, cli.Run("exec", "--database", "db", "--sql", "select 1").Code);
    }

    [Fact]
    public void No_sessions_option_and_variable_persist_nothing()
    {
        cli.Declare("postgresql", "1");
        // --no-sessions applies to one run, while SQLCLIENT_NO_SESSIONS applies to every run.
        // Under the variable, session start succeeds with a warning, and the whole logs folder is
        // never created.
        Assert.Equal(253, cli.Run("--no-sessions", "exec", "--database", "db", "--sql", "select 1").Code);
        cli.Env["SQLCLIENT_NO_SESSIONS"] = "1";
        var started = cli.Run("session", "start");
        Assert.Equal(0, started.Code);
        Assert.Contains("inscription locale des sessions désactivée", started.Err);
        Assert.False(Directory.Exists(Path.Combine(cli.Folder, "logs")));
    }
}
