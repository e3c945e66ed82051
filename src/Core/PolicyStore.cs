/*
 * Reads policies.json into three in-memory rule lists (allow, deny, redact) and writes them back
 * whole after each change. Load falls back to empty lists when the file or a list is missing, and
 * reports malformed JSON as a configuration error. Add validates a rule, refuses one whose key
 * already sits in the opposite allow/deny list, and updates redact masks in place. Remove deletes
 * a key from every list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlClient.Console.Core;

/// <summary>
/// Référentiel des politiques (policies.json : listes allow, deny et redact).
/// Voir doc/security-overview.md §5.
/// </summary>
public sealed class PolicyStore
{
    public const string FileName = "policies.json";

    public string Directory { get; }
    public List<PolicyRule> Allow { get; }
    public List<PolicyRule> Deny { get; }
    public List<PolicyRule> Redact { get; }

    private PolicyStore(string directory, List<PolicyRule> allow, List<PolicyRule> deny, List<PolicyRule> redact)
    {
        Directory = directory;
        Allow = allow;
        Deny = deny;
        Redact = redact;
    }

    /// <summary>
    /// Save always writes here. The path is built from Directory as given, not from the path
    /// resolved by Load.
    /// </summary>
    public string FilePath => Path.Combine(Directory, FileName);

    public static PolicyStore Load(string directory)
    {
        var path = ConfigDirectory.ResolveReadFile(directory, FileName);
        if (!File.Exists(path))
        {
            // A missing file yields an empty policy without creating anything on disk.
            return new PolicyStore(directory, new List<PolicyRule>(), new List<PolicyRule>(), new List<PolicyRule>());
        }

        try
        {
            // A null document, or a list given as null, falls back to an empty list.
            var file = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(path), JsonDefaults.Files);
            return new PolicyStore(
                directory,
                file?.Allow ?? new List<PolicyRule>(),
                file?.Deny ?? new List<PolicyRule>(),
                file?.Redact ?? new List<PolicyRule>());
        }
        catch (JsonException exception)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                $"fichier de politique invalide ({path}) : {exception.Message}");
        }
    }

    /// <summary>Ajoute une règle ; refus non silencieux si elle figure déjà comme opposée.</summary>
    public void Add(PolicyRule rule, PolicyListEnum list)
    {
        // Database and object pattern must both be non-empty.
        if (rule.Database.Length == 0 || rule.Object.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError,
                "règle refusée : base et motif d'objet sont requis.");
        }

        // Une allow universelle viderait la politique allow de son sens (allow permissif).
        if (list == PolicyListEnum.Allow && rule.Database == "*" && rule.Object == "*" &&
            rule.Types?.Count == 1 && rule.Types[0] == "*")
        {
            throw new CliException(ExitCodes.UsageError,
                "règle refusée : une autorisation universelle (* * *) viderait la politique de son sens.");
        }

        var target = ListFor(list);
        var listName = list.ToString().ToLowerInvariant();
        // Only allow and deny exclude each other. A rule with the same key (SameAs) in the
        // opposite list is refused, with the command to remove it first, while redact can coexist
        // with either list.
        if (list is PolicyListEnum.Allow or PolicyListEnum.Deny)
        {
            var opposed = list == PolicyListEnum.Deny ? Allow : Deny;
            var opposedName = list == PolicyListEnum.Deny ? "allow" : "deny";
            if (opposed.Any(rule.SameAs))
            {
                throw new CliException(ExitCodes.UsageError,
                    $"la règle figure déjà dans la liste {opposedName} — retirer d'abord avec `sql-client policy remove {rule.Database} "
                    + $"\"{string.Join(',', rule.Types)}\" \"{rule.Object}\"`.");
            }
        }

        // Redact : une règle de même clé peut être mise à jour sans erreur (regex différent).
        if (list == PolicyListEnum.Redact)
        {
            // For redact, an existing rule with the same key has its masks replaced and the file
            // saved, instead of being reported as a duplicate.
            var existing = target.FirstOrDefault(rule.SameAs);
            if (existing is not null)
            {
                existing.Redactions = rule.Redactions;
                Save();
                Terminal.Diagnostic("règle redact mise à jour : " + rule.DisplayDetailed());
                return;
            }
        }

        // For allow and deny, an identical key is a no-op: nothing is added and nothing is saved.
        if (target.Any(rule.SameAs))
        {
            Terminal.Diagnostic($"règle déjà présente dans la liste {listName} : " + rule.Display());
            return;
        }

        target.Add(rule);
        Save();
        Terminal.Diagnostic($"règle ajoutée à la liste {listName} : " + rule.DisplayDetailed());
    }

    public void Remove(PolicyRule rule)
    {
        // The key is removed from all three lists at once, and Save runs only when at least one
        // entry was removed.
        var removed = Allow.RemoveAll(rule.SameAs) + Deny.RemoveAll(rule.SameAs) + Redact.RemoveAll(rule.SameAs);
        if (removed == 0)
        {
            Terminal.Diagnostic("règle absente de la politique : " + rule.Display());
            return;
        }

        Save();
        Terminal.Diagnostic("règle retirée : " + rule.Display());
    }

    /// <summary>
    /// Any value other than Allow or Deny maps to the redact list.
    /// </summary>
    public List<PolicyRule> ListFor(PolicyListEnum list) => list switch
    {
        PolicyListEnum.Allow => Allow,
        PolicyListEnum.Deny => Deny,
        _ => Redact,
    };

    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        // Serializes the current list instances, including in-memory edits not yet saved.
        var file = new PolicyFile { Allow = Allow, Deny = Deny, Redact = Redact };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonDefaults.Files) + Environment.NewLine);
    }

    private sealed class PolicyFile
    {
        public List<PolicyRule> Allow { get; set; } = new();
        public List<PolicyRule> Deny { get; set; } = new();
        public List<PolicyRule> Redact { get; set; } = new();
    }
}
