/*
 * Handles the policy subcommands: checks a decision, adds allow, deny or redact rules, removes
 * rules, and lists them. The policy store is loaded once, and the first argument picks the
 * subcommand. The remaining arguments are parsed into a PolicyRule (three positionals, plus --mask
 * specs for redact) or into check arguments. Checks run through PolicyEvaluator and turn the
 * decision into an exit code, so scripts can test a decision without reading output. Listings sort
 * each rule list the same way for text and JSON.
 */
using System.Text.Json;
using SqlClient.Console.Core;

namespace SqlClient.Console.Commands;

/// <summary>
/// Commandes <c>policy</c> : <c>check</c>, <c>allow</c>, <c>deny</c>, <c>redact</c>, <c>remove</c>, <c>list</c>.
/// </summary>
public static class PolicyCommand
{
    public static int Run(IReadOnlyList<string> args, string configDirectory)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande policy manquante (check, allow, deny, redact, remove, list).");
        }

        // The policy is loaded before the subcommand name is checked, so even an unknown
        // subcommand reads the policy files first.
        PolicyStore policy = PolicyStore.Load(configDirectory);
        string command = args[0];
        List<string> rest = args.Skip(1).ToList();

        switch (command)
        {
            case "check":
                return Check(policy, configDirectory, rest);

            case "allow":
                policy.Add(ParseRule(rest, "policy allow <base> <types> <motif-objet>"), PolicyListEnum.Allow);
                return ExitCodes.Success;

            case "deny":
                policy.Add(ParseRule(rest, "policy deny <base> <types> <motif-objet>"), PolicyListEnum.Deny);
                return ExitCodes.Success;

            case "redact":
                policy.Add(ParseRedactRule(rest), PolicyListEnum.Redact);
                return ExitCodes.Success;

            case "remove":
                // Remove takes the same three positionals as allow/deny but no list, so which
                // lists are searched is up to PolicyStore.Remove.
                policy.Remove(ParseRule(rest, "policy remove <base> <types> <motif-objet>"));
                return ExitCodes.Success;

            case "list":
                // Only the presence of "--json" anywhere after "list" is checked; other arguments
                // are ignored.
                return List(policy, rest.Contains("--json"));

            default:
                throw new CliException(ExitCodes.UsageError, $"sous-commande policy inconnue : {command}");
        }
    }

    private static PolicyRule ParseRule(IReadOnlyList<string> args, string usage)
    {
        // Exactly three positionals are needed. The database and object pattern are trimmed, and
        // the types argument is parsed as a list by SqlStatementTypes.ParseList.
        if (args.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, $"usage : {usage}");
        }

        return new PolicyRule
        {
            Database = args[0].Trim(),
            Types = SqlStatementTypes.ParseList(args[1]),
            Object = args[2].Trim()
        };
    }

    /// <summary>
    /// <c>policy redact &lt;base&gt; &lt;types&gt; &lt;motif-objet&gt; [--mask &lt;champ&gt;[:&lt;regex&gt;]]…</c>
    /// <para>Sans <c>--mask</c>, la règle est la forme complète ;
    /// avec <c>--mask</c>, elle porte les masquages ponctuels donnés.</para>
    /// </summary>
    private static PolicyRule ParseRedactRule(IReadOnlyList<string> args)
    {
        List<string> positional = [];
        List<RedactionSpec> masks = [];
        // --mask may appear anywhere and more than once. For example, db select "t" --mask email
        // --mask phone gives three positionals and two masks.
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i] == "--mask")
            {
                if (i + 1 >= args.Count)
                {
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --mask.");
                }

                masks.Add(RedactionSpec.Parse(args[++i]));
            }
            else
            {
                positional.Add(args[i]);
            }
        }

        PolicyRule rule = ParseRule(positional, "policy redact <base> <types> <motif-objet> [--mask <champ>[:<regex>]]…");
        // No masks gives null rather than an empty list; the summary above treats that as the full
        // form of redaction.
        rule.Redactions = masks.Count > 0 ? masks : null;
        return rule;
    }

    private static int Check(PolicyStore policy, string configDirectory, IReadOnlyList<string> args)
    {
        string? sql = null;
        List<string> positional = [];
        for (int i = 0; i < args.Count; i++)
        {
            // A --sql value switches to script mode, which takes one positional (the database)
            // instead of three.
            if (args[i] == "--sql")
            {
                if (i + 1 >= args.Count)
                {
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --sql.");
                }

                sql = args[++i];
            }
            else
            {
                positional.Add(args[i]);
            }
        }

        if (sql != null)
        {
            if (positional.Count != 1)
            {
                throw new CliException(ExitCodes.UsageError, "usage : policy check <base> --sql <texte>");
            }

            return CheckScript(policy, configDirectory, positional[0], sql);
        }

        if (positional.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, "usage : policy check <base> <type> <objet>  |  policy check <base> --sql <texte>");
        }

        string databaseName = positional[0];
        // Only the type is normalized; the database and object are used exactly as typed.
        string type = SqlStatementTypes.Normalize(positional[1]);
        string objectName = positional[2];

        PolicyEvaluation evaluation = PolicyEvaluator.EvaluateTriple(policy, databaseName, type, objectName);
        string matched = evaluation.MatchedRule == null ? "" : $"  (règle : {evaluation.MatchedRule.Display()})";
        // The lowercase decision is left-aligned in 8 characters, so for example "allow" is
        // followed by four spaces before the database name.
        Terminal.Out($"{evaluation.Decision.ToString().ToLowerInvariant(),-8} {databaseName} {type} {objectName}{matched}");

        if (evaluation.RedactRule != null)
        {
            Terminal.Out($"redact   (règle : {evaluation.RedactRule.DisplayDetailed()})");
        }

        return ToExitCode(evaluation.Decision);
    }

    /// <summary>
    /// The app config is loaded here only to get the database's provider, which the script analyzer
    /// needs to parse the SQL.
    /// </summary>
    private static int CheckScript(PolicyStore policy, string configDirectory, string databaseName, string sql)
    {
        AppConfigStore appConfig = AppConfigStore.Load(configDirectory);
        DatabaseConfig database = appConfig.GetDatabase(databaseName);

        IReadOnlyList<SqlStatement> statements = SqlScriptAnalyzer.Analyze(sql, database.Provider);
        PolicyEvaluation evaluation = PolicyEvaluator.Evaluate(policy, databaseName, statements);

        for (int i = 0; i < evaluation.Statements.Count; i++)
        {
            StatementEvaluation statement = evaluation.Statements[i];
            string objects = statement.Statement.Objects.Count == 0
                ? "(aucun objet)"
                : string.Join(", ", statement.Statement.Objects);
            string matched = statement.MatchedRule == null ? "" : $"  (règle : {statement.MatchedRule.Display()})";
            // Statements are numbered from 1 in evaluation order, each with its own decision and
            // matching rule, before the overall decision is printed.
            Terminal.Out($"énoncé {i + 1} [{statement.Statement.Type}] {objects} → {statement.Decision.ToString().ToLowerInvariant()}{matched}");
        }

        string overall = evaluation.MatchedRule == null ? "" : $"  (règle : {evaluation.MatchedRule.Display()})";
        Terminal.Out($"décision : {evaluation.Decision.ToString().ToLowerInvariant()}{overall}");
        if (evaluation.RedactRule != null)
        {
            Terminal.Out($"redact   (règle : {evaluation.RedactRule.DisplayDetailed()})");
        }

        return ToExitCode(evaluation.Decision);
    }

    /// <summary>
    /// Any decision other than Allow or Deny, Unknown included, maps to ApprovalRequired.
    /// </summary>
    private static int ToExitCode(PolicyDecisionEnum decision)
        => decision switch
        {
            PolicyDecisionEnum.Allow => ExitCodes.Success,
            PolicyDecisionEnum.Deny => ExitCodes.Denied,
            _ => ExitCodes.ApprovalRequired
        };

    private static int List(PolicyStore policy, bool json)
    {
        if (json)
        {
            // The JSON form carries the three lists under Allow, Deny and Redact, each sorted as
            // in the text form.
            var payload = new { Allow = Sorted(policy.Allow), Deny = Sorted(policy.Deny), Redact = Sorted(policy.Redact) };
            Terminal.Out(JsonSerializer.Serialize(payload, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        PrintSection("allow", policy.Allow);
        PrintSection("deny", policy.Deny);
        PrintSection("redact", policy.Redact);
        return ExitCodes.Success;
    }

    /// <summary>
    /// Ordinal comparison gives the same order on every machine, with uppercase before lowercase.
    /// Ties on database and object are broken by TypesKey.
    /// </summary>
    private static List<PolicyRule> Sorted(IEnumerable<PolicyRule> rules)
        => rules
            .OrderBy(r => r.Database, StringComparer.Ordinal)
            .ThenBy(r => r.Object, StringComparer.Ordinal)
            .ThenBy(r => r.TypesKey(), StringComparer.Ordinal)
            .ToList();

    private static void PrintSection(string name, IReadOnlyCollection<PolicyRule> rules)
    {
        Terminal.Out($"{name}:");
        // An empty list still prints its header followed by "(vide)", so all three sections always
        // appear.
        if (rules.Count == 0)
        {
            Terminal.Out("  (vide)");
            return;
        }

        foreach (PolicyRule rule in Sorted(rules))
        {
            Terminal.Out("  " + rule.DisplayDetailed());
        }
    }
}
