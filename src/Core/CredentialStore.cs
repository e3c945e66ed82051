/*
 * Holds each database's user name and password in credentials.json, apart from config.json, keyed
 * by the database name. Load reads the whole file into memory, or starts empty when it is missing.
 * Set and Remove rewrite the file at once, so there is no separate save step. Require turns a
 * missing entry into a configuration-error CliException telling the user to redeclare the
 * database.
 */
namespace SqlClient.Console.Core;

/// <summary>Identifiants d'une base : jamais dans la configuration ni sur une sortie.</summary>
public sealed class DatabaseCredential
{
    public string UserName { get; set; } = "";
    public string? Password { get; set; }
}

/// <summary>Identifiants des bases, dans un fichier à part (credentials.json).</summary>
public sealed class CredentialStore
{
    public const string FileName = "credentials.json";

    private readonly string directory;
    private readonly Dictionary<string, DatabaseCredential> credentials;

    private CredentialStore(string directory, Dictionary<string, DatabaseCredential> credentials)
    {
        this.directory = directory;
        this.credentials = credentials;
    }

    public static CredentialStore Load(string directory)
        => new(directory,
            JsonDefaults.ReadFile<Dictionary<string, DatabaseCredential>>(directory, FileName, "fichier d'identifiants")
            ?? new Dictionary<string, DatabaseCredential>());

    public DatabaseCredential Require(string name)
        => credentials.TryGetValue(name, out var credential)
            ? credential
            : throw new CliException(ExitCodes.ConfigurationError,
                $"aucun identifiant pour la base {name} — la redéclarer avec `sql-client database add {name} … --password-stdin`.");

    public void Set(string name, DatabaseCredential credential)
    {
        // Replaces any existing entry with the same name.
        credentials[name] = credential;
        Save();
    }

    public void Remove(string name)
    {
        // The file is rewritten only when an entry was actually removed, so removing an unknown
        // name never creates or touches it.
        if (credentials.Remove(name))
        {
            Save();
        }
    }

    private void Save() => JsonDefaults.WriteFile(directory, FileName, credentials);
}
