/*
 * Implements the database subcommands that declare, remove, list and connection-test SQL servers.
 * Run loads the configuration and credential stores, takes the subcommand from the first argument
 * and passes the remaining arguments to Add, Remove, List or Test. Add and Remove change both
 * stores under the same name: server settings go to the configuration, and the user name with the
 * password read from standard input go to the credential store. Test runs a fixed SELECT 1 through
 * policy evaluation, the SQL runner, redaction and the session log, then maps the outcome to an
 * exit code.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.SqlClient;
using SqlClient.Console.Core;

namespace SqlClient.Console.Commands;

/// <summary>
/// <c>database …</c> — déclaration des serveurs SQL par l'utilisateur :
/// add (IP ou FQDN, provider, chiffrement), remove, list, test. Le mot de passe ne transite que sur
/// stdin et ne figure jamais sur la ligne de commande.
/// </summary>
public static class DatabaseCommand
{
    /// <summary>
    /// Both stores are loaded before the subcommand is checked, so an unknown subcommand still
    /// loads them before it fails with a usage error.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, string configDirectory, string? sessionId)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande database manquante (add, remove, list, test).");
        }

        var configStore = AppConfigStore.Load(configDirectory);
        var credentialStore = CredentialStore.Load(configDirectory);
        var subcommand = args[0];
        var rest = args.Skip(1).ToList();
        // For every subcommand except test, an explicit session id goes to ResolveExplicit and the
        // result is discarded. Test resolves the session itself, using the inactivity timeout.
        if (sessionId != null && subcommand != "test")
        {
            SessionStore.Load().ResolveExplicit(sessionId);
        }
        return subcommand switch
        {
            "add" => Add(configStore, credentialStore, rest),
            "remove" => Remove(configStore, credentialStore, rest),
            "list" => List(configStore, rest.Contains("--json")),
            "test" => Test(configStore, credentialStore, configDirectory, sessionId, rest),
            _ => throw new CliException(ExitCodes.UsageError, $"sous-commande database inconnue : {subcommand}"),
        };
    }

    /// <summary>
    /// Options may come in any order, and a repeated option keeps its last value. The first bare
    /// argument becomes the name. A second bare argument, or any unrecognised dash argument,
    /// throws.
    /// </summary>
    private static int Add(AppConfigStore configStore, CredentialStore credentialStore, IReadOnlyList<string> args)
    {
        string? name = null, provider = null, host = null, database = null, userName = null;
        int? port = null;
        var hasPasswordStdin = false;
        var noEncrypt = false;
        var trustServerCertificate = false;
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--provider":
                    provider = NextValue(args, ref i, "--provider");
                    break;
                case "--host":
                    host = NextValue(args, ref i, "--host");
                    break;
                case "--port":
                {
                    var raw = NextValue(args, ref i, "--port");
                    // "0", "70000" and "abc" all give a usage error. When --port is omitted, port
                    // stays null.
                    if (!int.TryParse(raw, out var candidate) || candidate is < 1 or > 65535)
                    {
                        throw new CliException(ExitCodes.UsageError, "valeur de --port invalide : " + raw + " (1 à 65535).");
                    }
                    port = candidate;
                    break;
                }
                case "--dbname":
                    database = NextValue(args, ref i, "--dbname");
                    break;
                case "--user":
                    userName = NextValue(args, ref i, "--user");
                    break;
                case "--password-stdin":
                    hasPasswordStdin = true;
                    break;
                case "--no-encrypt":
                    noEncrypt = true;
                    break;
                case "--trust-server-certificate":
                    trustServerCertificate = true;
                    break;
                default:
                    // Because of the dash check, a name can never start with '-'. For example,
                    // "prod extra" fails on "extra".
                    if (name == null && !args[i].StartsWith('-'))
                    {
                        name = args[i];
                    }
                    else
                    {
                        throw new CliException(ExitCodes.UsageError, "argument inconnu pour database add : " + args[i]);
                    }
                    break;
            }
        }

        const string usage = "usage : database add <nom> --provider <sqlserver|mysql|postgresql> --host <fqdn|ip> [--port <n>]\n" +
                             "                     --dbname <base> --user <utilisateur> --password-stdin\n" +
                             "                     [--no-encrypt] [--trust-server-certificate]";
        // Required arguments are checked before standard input is read, so a bad command line
        // leaves stdin unread.
        if (name == null || provider == null || host == null || database == null || userName == null || !hasPasswordStdin)
        {
            throw new CliException(ExitCodes.UsageError, usage);
        }
        if (noEncrypt && trustServerCertificate)
        {
            throw new CliException(ExitCodes.UsageError, "--no-encrypt et --trust-server-certificate sont mutuellement exclusifs.");
        }
        // The provider is validated before the password is read, so a misspelled provider also
        // fails without consuming stdin.
        var providerEnum = ParseProvider(provider);
        var password = ReadSecretFromStdin("mot de passe");

        // An existing name is not an error. Its declaration and credentials are both overwritten,
        // with only a notice on stderr.
        if (configStore.Config.Databases.ContainsKey(name))
        {
            Terminal.Diagnostic($"la base {name} existe déjà — déclaration et identifiants remplacés.");
        }
        var databaseConfig = new DatabaseConfig
        {
            Provider = providerEnum,
            Host = host,
            Port = port,
            Database = database,
            // Sans --no-encrypt, le chiffrement reste celui par défaut du pilote.
            Encrypt = noEncrypt ? false : null,
            TrustServerCertificate = trustServerCertificate,
        };
        // The configuration is saved before the credential is stored.
        configStore.Config.Databases[name] = databaseConfig;
        configStore.Save();
        credentialStore.Set(name, new DatabaseCredential { UserName = userName, Password = password });

        Terminal.Diagnostic($"base enregistrée : {name} → {SqlRunner.Describe(databaseConfig)} (utilisateur : {userName})");
        return ExitCodes.Success;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "SqlServer" is rejected.
    /// </summary>
    private static DatabaseProviderEnum ParseProvider(string provider) => provider switch
    {
        "sqlserver" => DatabaseProviderEnum.SqlServer,
        "mysql" => DatabaseProviderEnum.MySql,
        "postgresql" => DatabaseProviderEnum.PostgreSql,
        _ => throw new CliException(ExitCodes.UsageError, "valeur de --provider invalide : " + provider + " (sqlserver, mysql, postgresql)."),
    };

    /// <summary>
    /// Credential removal is attempted even when the name is not in the configuration. An unknown
    /// name still returns success, without saving the configuration.
    /// </summary>
    private static int Remove(AppConfigStore configStore, CredentialStore credentialStore, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : database remove <nom>");
        }
        var removed = configStore.Config.Databases.Remove(args[0]);
        credentialStore.Remove(args[0]);
        if (!removed)
        {
            Terminal.Diagnostic("base inconnue : " + args[0] + " — rien à supprimer.");
            return ExitCodes.Success;
        }
        configStore.Save();
        Terminal.Diagnostic("base supprimée : " + args[0]);
        return ExitCodes.Success;
    }

    /// <summary>
    /// In JSON mode, the whole Databases map is serialized as it stands, unsorted. An empty map
    /// prints as JSON rather than the "no databases" message. The text mode sorts names ordinally,
    /// for stable output.
    /// </summary>
    private static int List(AppConfigStore configStore, bool json)
    {
        if (json)
        {
            // Pas d'identifiants dans la configuration — les mots de passe ne figurent jamais sur une sortie.
            Terminal.Out(System.Text.Json.JsonSerializer.Serialize(configStore.Config.Databases, JsonDefaults.Output));
            return ExitCodes.Success;
        }
        if (configStore.Config.Databases.Count == 0)
        {
            Terminal.Out("(aucune base déclarée)");
            return ExitCodes.Success;
        }
        foreach (var (name, database) in configStore.Config.Databases.OrderBy(static entry => entry.Key, StringComparer.Ordinal))
        {
            Terminal.Out(name + "  " + SqlRunner.Describe(database));
        }
        return ExitCodes.Success;
    }

    /// <remarks>
    /// Test de connexion = <c>SELECT 1</c>, soumis à la politique et journalisé dans la session.
    /// </remarks>
    private static int Test(AppConfigStore configStore, CredentialStore credentialStore, string configDirectory, string? sessionId, IReadOnlyList<string> args)
    {
        // The only argument accepted is the declared name. Any extra argument gives a usage error.
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : database test <nom>");
        }
        var name = args[0];
        var database = configStore.GetDatabase(name);

        // La politique s'applique au script du test, et l'appel est journalisé dans la session.
        var policy = PolicyStore.Load(configDirectory);
        // The fixed script is analysed for the declared provider, and the policy is evaluated for
        // this database name.
        var statements = SqlScriptAnalyzer.Analyze(TestedScript, database.Provider);
        var decision = PolicyEvaluator.Evaluate(policy, name, statements);
        var sessions = SessionStore.Load();
        // The session is resolved before the decision is checked, so a denied test is still logged
        // and the session touched.
        var session = sessions.Resolve(sessionId, configStore.Config.Defaults.SessionInactivityMinutes);
        // On deny, the log entry records no results, no row counts and zero duration. The
        // exit-code exception is thrown only after the session is touched. The message
        // dereferences MatchedRule, so a deny decision is expected to carry one.
        if (decision.Decision == PolicyDecisionEnum.Deny)
        {
            // Journal avant sortie.
            var redactedDeny = Redactor.Apply(decision.RedactRule, TestedScript, Array.Empty<SqlResultSet>());
            SessionLogger.LogExec(session, name, decision.Decision, decision.MatchedRule?.Display(), once: false,
                decision.Statements, redactedDeny.Sql, results: null, rowCount: null, rowsAffected: null,
                error: null, redactedDeny.Redacted, durationMs: 0, timedOut: false);
            sessions.Touch(session);
            throw new CliException(ExitCodes.Denied, "test refusé par la politique (deny : " + decision.MatchedRule!.Display() + ").");
        }

        // Credentials are required only after the policy allows the test, so a denied test never
        // reads them.
        var credential = credentialStore.Require(name);
        Terminal.Out("base    : " + name + " → " + SqlRunner.Describe(database));
        // The using declaration disposes the connection when the method returns, on every path
        // below.
        using var connection = SqlRunner.CreateConnection(database, credential, configStore.Config.Defaults.ConnectTimeoutSeconds);
        SqlRunner.Open(connection, database.Host);
        Terminal.Out("serveur : " + connection.ServerVersion);
        // The script runs with the configured timeout in seconds and the MaxRows row cap.
        var script = SqlRunner.Execute(connection, TestedScript,
            TimeSpan.FromSeconds(configStore.Config.Defaults.TimeoutSeconds), configStore.Config.Defaults.MaxRows);

        // Masquage défensif : le mot de passe du compte testé et les
        // colonnes masquées ne fuient pas même si le serveur renvoie le jeton.
        var redacted = Redactor.MaskSecrets(Redactor.Apply(decision.RedactRule, TestedScript, script.ResultSets), credential);
        // resultsJson stays null when there are no result sets, rather than holding an empty JSON
        // array.
        var resultsJson = redacted.ResultSets.Count == 0
            ? null
            : System.Text.Json.JsonSerializer.Serialize(redacted.ResultSets, JsonDefaults.LogLine);
        SessionLogger.LogExec(session, name, decision.Decision, decision.MatchedRule?.Display(), once: false,
            decision.Statements, redacted.Sql, resultsJson,
            redacted.ResultSets.Sum(static s => s.RowCount), script.RowsAffected, script.Error,
            redacted.Redacted, script.DurationMs, script.TimedOut);
        SqlDebugLog.RecordCall(name, redacted, script.RowsAffected, script.Error, script.DurationMs, script.TimedOut);
        sessions.Touch(session);

        // A timeout is checked before an error, so a timed-out run returns Timeout even if Error
        // is also set.
        if (script.TimedOut)
        {
            Terminal.Out("réponse : (délai dépassé)");
            return ExitCodes.Timeout;
        }
        if (script.Error != null)
        {
            Terminal.Out($"réponse : erreur sql ({script.DurationMs} ms)");
            Terminal.Diagnostic("erreur sql : " + script.Error);
            return ExitCodes.SqlError;
        }
        Terminal.Out($"réponse : ok ({script.DurationMs} ms)");
        return ExitCodes.Success;
    }

    /// <summary>Texte du script exécuté par <c>database test</c>.</summary>
    private const string TestedScript = "SELECT 1";

    /// <summary>Lit un secret sur l'entrée standard (<c>--password-stdin</c>, <c>database add</c>) : le secret ne transite jamais par la ligne de commande.</summary>
    private static string ReadSecretFromStdin(string label)
    {
        // With no redirected input, this throws instead of prompting interactively.
        if (System.Console.IsInputRedirected)
        {
            // BOM initial et retours de ligne finaux retirés.
            var raw = System.Console.In.ReadToEnd().TrimStart('\uFEFF').TrimEnd('\r', '\n');
            if (raw.Length == 0)
            {
                throw new CliException(ExitCodes.UsageError, label + " vide reçu sur stdin.");
            }
            return raw;
        }
        throw new CliException(ExitCodes.UsageError, label + " attendu sur l'entrée standard (ex. `echo … | sql-client database add …`).");
    }

    /// <summary>
    /// Returns the argument after the option and advances index onto it, so the caller's loop skips
    /// the value. With ["--host"] at index 0, 1 &gt;= 1 throws. The value is not checked for a
    /// leading dash, so "--host --port" sets host to "--port".
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        }
        return args[++index];
    }
}
