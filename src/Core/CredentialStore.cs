using System.Text.Json;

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
    {
        var path = ConfigDirectory.ResolveReadFile(directory, FileName);
        if (!File.Exists(path))
        {
            return new CredentialStore(directory, new Dictionary<string, DatabaseCredential>());
        }

        try
        {
            return new CredentialStore(directory,
                JsonSerializer.Deserialize<Dictionary<string, DatabaseCredential>>(File.ReadAllText(path), JsonDefaults.Files)
                ?? new Dictionary<string, DatabaseCredential>());
        }
        catch (JsonException exception)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                $"fichier d'identifiants invalide ({path}) : {exception.Message}");
        }
    }

    public DatabaseCredential Require(string name)
        => credentials.TryGetValue(name, out var credential)
            ? credential
            : throw new CliException(ExitCodes.ConfigurationError,
                $"aucun identifiant pour la base {name} — la redéclarer avec `sql-client database add {name} … --password-stdin`.");

    public void Set(string name, DatabaseCredential credential)
    {
        credentials[name] = credential;
        Save();
    }

    public void Remove(string name)
    {
        if (credentials.Remove(name))
        {
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, FileName),
            JsonSerializer.Serialize(credentials, JsonDefaults.Files) + Environment.NewLine);
    }
}
