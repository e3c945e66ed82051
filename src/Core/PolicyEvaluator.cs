/*
 * Decides whether parsed SQL statements may run on a database. Each object is checked against
 * deny, then allow, and the highest decision value is folded up per statement and then per request
 * as the worst case. The first redact rule matching any object is carried along in the result.
 * EvaluateTriple feeds a bare database, type and object through the same path.
 */
namespace SqlClient.Console.Core;

/// <summary>Résultat d'une évaluation : décision globale, règle déterminante, règle redact, détail par énoncé.</summary>
public sealed record PolicyEvaluation(
    PolicyDecisionEnum Decision,
    PolicyRule? MatchedRule,
    PolicyRule? RedactRule,
    IReadOnlyList<StatementEvaluation> Statements);

/// <summary>Évaluation d'un énoncé : pire décision de ses objets et règle déterminante.</summary>
public sealed record StatementEvaluation(
    SqlStatement Statement,
    PolicyDecisionEnum Decision,
    PolicyRule? MatchedRule,
    IReadOnlyList<ObjectEvaluation> Objects);

/// <summary>Évaluation d'un objet d'un énoncé.</summary>
public sealed record ObjectEvaluation(string Object, PolicyDecisionEnum Decision, PolicyRule? MatchedRule);

/// <summary>
/// Moteur des politiques : évalue une requête (déjà analysée en énoncés) ou un triplet
/// base/type/objet contre Allow et Deny. Voir doc/security-overview.md §5.
/// </summary>
public static class PolicyEvaluator
{
    public static PolicyEvaluation Evaluate(
        PolicyStore policy, string database, IReadOnlyList<SqlStatement> statements)
    {
        // This also keeps the Max calls below off an empty sequence.
        if (statements.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError,
                "script sql vide (aucun énoncé).");
        }

        PolicyRule? redact = null;
        var evaluations = new List<StatementEvaluation>();

        // Through the ??= below, the first statement with a matching redact rule fixes that rule,
        // and later statements are not searched.
        foreach (var statement in statements)
        {
            // A statement without objects is evaluated once with an empty object name.
            var objects = statement.Objects.Count > 0 ? statement.Objects : new[] { "" };
            // Règle redact éventuelle applicable à cet énoncé (l'application est all-or-nothing).
            redact ??= policy.Redact.FirstOrDefault(
                rule => objects.Any(o => rule.Matches(database, statement.Type, o)));

            var objectEvaluations = objects
                .Select(o => EvaluateObject(policy, database, statement.Type, o)).ToList();
            // Max takes the highest PolicyDecisionEnum value. For Allow the first object's rule is
            // reported, for Deny the first denying object's rule, and otherwise none.
            var worst = objectEvaluations.Max(e => e.Decision);
            var matched = worst switch
            {
                PolicyDecisionEnum.Allow => objectEvaluations[0].MatchedRule,
                PolicyDecisionEnum.Deny => objectEvaluations.First(e => e.Decision == PolicyDecisionEnum.Deny).MatchedRule,
                _ => null,
            };

            evaluations.Add(new StatementEvaluation(statement, worst, matched, objectEvaluations));
        }

        // The same fold runs across statements, giving the request-level decision and rule.
        var decision = evaluations.Max(e => e.Decision);
        var rule = decision switch
        {
            PolicyDecisionEnum.Allow => evaluations[0].MatchedRule,
            PolicyDecisionEnum.Deny => evaluations.First(e => e.Decision == PolicyDecisionEnum.Deny).MatchedRule,
            _ => null,
        };

        return new PolicyEvaluation(decision, rule, redact, evaluations);
    }

    /// <summary>Évalue un triplet nu (base + type découvert + objet), sans script intermédiaire.</summary>
    public static PolicyEvaluation EvaluateTriple(
        PolicyStore policy, string database, string type, string objectName)
    {
        // With an empty object, Trim leaves just the type (SELECT with "" gives "SELECT") and no
        // objects are passed, so Evaluate uses the empty name.
        var statement = new SqlStatement(
            (type + " " + objectName).Trim(), type, objectName.Length > 0 ? new[] { objectName } : Array.Empty<string>());
        return Evaluate(policy, database, new[] { statement });
    }

    private static ObjectEvaluation EvaluateObject(
        PolicyStore policy, string database, string type, string objectName)
    {
        // Deny is checked first, so an object matched by both lists is denied. Within each list
        // the first matching rule wins.
        var deny = policy.Deny.FirstOrDefault(rule => rule.Matches(database, type, objectName));
        if (deny is not null)
        {
            return new ObjectEvaluation(objectName, PolicyDecisionEnum.Deny, deny);
        }

        var allow = policy.Allow.FirstOrDefault(rule => rule.Matches(database, type, objectName));
        if (allow is not null)
        {
            return new ObjectEvaluation(objectName, PolicyDecisionEnum.Allow, allow);
        }

        // When no rule matches in either list, the result is Unknown with no rule.
        return new ObjectEvaluation(objectName, PolicyDecisionEnum.Unknown, null);
    }
}
