using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlClient.Console.Core;

/// <summary>Configuration du CLI (config.json) : défauts d'exécution et bases déclarées (sans identifiants).</summary>
public sealed class AppConfigStore
{
    public const string FileName = "config.json";

    public string Directory { get; }
    public AppConfig Config { get; }

    private AppConfigStore(string directory, AppConfig config)
    {
        Directory = directory;
        Config = config;
    }

    public string FilePath => Path.Combine(Directory, FileName);

    public static AppConfigStore Load(string directory)
    {
        var path = ConfigDirectory.ResolveReadFile(directory, FileName);
        if (!File.Exists(path))
        {
            return new AppConfigStore(directory, new AppConfig());
        }

        try
        {
            return new AppConfigStore(directory,
                JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonDefaults.Files) ?? new AppConfig());
        }
        catch (JsonException exception)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                $"fichier de configuration invalide ({path}) : {exception.Message}");
        }
    }

    public DatabaseConfig GetDatabase(string name)
        => Config.Databases.TryGetValue(name, out var database)
            ? database
            : throw new CliException(ExitCodes.ConfigurationError,
                $"base inconnue : {name} (voir `sql-client database list`).");

    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Config, JsonDefaults.Files) + Environment.NewLine);
    }
}

public sealed class AppConfig
{
    public DefaultsConfig Defaults { get; set; } = new();
    public Dictionary<string, DatabaseConfig> Databases { get; set; } = new();
}

/// <summary>Défauts d'exécution (minutes, secondes, lignes).</summary>
public sealed class DefaultsConfig
{
    public int SessionInactivityMinutes { get; set; } = 30;
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxRows { get; set; } = 1000;
    public int ConnectTimeoutSeconds { get; set; } = 15;
}

/// <summary>Base déclarée : provider, serveur, port, base et chiffrement.</summary>
public sealed class DatabaseConfig
{
    public DatabaseProviderEnum Provider { get; set; }
    public string Host { get; set; } = "";
    public int? Port { get; set; }
    public string Database { get; set; } = "";
    public bool? Encrypt { get; set; }
    public bool TrustServerCertificate { get; set; }

    /// <summary>Port donné, sinon le port usuel du provider.</summary>
    [JsonIgnore]
    public int EffectivePort => Port ?? Provider switch
    {
        DatabaseProviderEnum.SqlServer => 1433,
        DatabaseProviderEnum.MySql => 3306,
        _ => 5432,
    };
}
