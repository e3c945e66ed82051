/*
 * Holds one policy rule and tests a database, statement type and object against it. SameAs and
 * TypesKey give the identity used to find duplicates.
 */
namespace SqlClient.Console.Core;

/// <summary>Règle de politique : motif de base, types d'énoncés, motif d'objet et masques éventuels.</summary>
public sealed class PolicyRule
{
    public string Database { get; set; }
    public List<string> Types { get; set; }
    public string Object { get; set; }
    public List<RedactionSpec>? Redactions { get; set; }

    /// <summary>
    /// All three parts must match. A type of "*" matches any statement type, and other types
    /// compare case-insensitively.
    /// </summary>
    public bool Matches(string database, string type, string objectName)
        => GlobMatcher.IsMatch(Database, database, false)
           && Types.Any(t => t == "*" || string.Equals(t, type, StringComparison.OrdinalIgnoreCase))
           && GlobMatcher.IsMatch(Object, objectName, true);

    /// <summary>
    /// Database and object are compared exactly, and types through TypesKey: ["select","Insert"]
    /// and ["INSERT","SELECT"] both give "INSERT,SELECT".
    /// </summary>
    public bool SameAs(PolicyRule other)
        => Database == other.Database && Object == other.Object && TypesKey() == other.TypesKey();

    /// <summary>Clé des types, insensible à la casse et à l'ordre.</summary>
    public string TypesKey()
        => string.Join(",", Types.Select(t => t.ToUpperInvariant()).Order(StringComparer.Ordinal));

    public string Display()
        => $"{Database}  {string.Join(",", Types)}  {Object}";

    public string DisplayDetailed()
    {
        if (Redactions is not { Count: > 0 })
        {
            return Display();
        }

        return Display() + "  [masques : " + string.Join(", ", Redactions.Select(r => r.Display())) + "]";
    }
}
