/*
 * Loads the CLI settings from config.json in a given directory, or starts from a fresh AppConfig
 * with its built-in defaults when the file is missing, and writes them back only when Save is
 * called. Callers change Config in place, then call Save. GetDatabase resolves a declared database
 * by name and turns an unknown name into a configuration-error CliException.
 */
using System.Text.Json.Serialization;

namespace SqlClient.Console.Core;

/// <summary>Configuration du CLI (config.json) : défauts d'exécution et bases déclarées (sans identifiants).</summary>
public sealed class AppConfigStore
{
    public const string FileName = "config.json";

    private readonly string directory;

    public AppConfig Config { get; }

    /// <summary>
    /// Private, so instances come only from Load, which always supplies a non-null config.
    /// </summary>
    private AppConfigStore(string directory, AppConfig config)
    {
        this.directory = directory;
        Config = config;
    }

    public static AppConfigStore Load(string directory)
        => new(directory, JsonDefaults.ReadFile<AppConfig>(directory, FileName, "fichier de configuration") ?? new AppConfig());

    /// <summary>
    /// Matching uses the dictionary's default comparer, so database names are case-sensitive.
    /// </summary>
    public DatabaseConfig GetDatabase(string name)
        => Config.Databases.TryGetValue(name, out var database)
            ? database
            : throw new CliException(ExitCodes.ConfigurationError,
                $"base inconnue : {name} (voir `sql-client database list`).");

    public void Save() => JsonDefaults.WriteFile(directory, FileName, Config);
}

public sealed class AppConfig
{
    public DefaultsConfig Defaults { get; set; } = new();
    public Dictionary<string, DatabaseConfig> Databases { get; set; } = new();
}

/// <summary>Défauts d'exécution (minutes, secondes, lignes).</summary>
public sealed class DefaultsConfig
{
    /// <summary>
    /// The initializers apply whenever config.json omits a field or the whole defaults object, so a
    /// missing file yields 30, 30, 1000 and 15.
    /// </summary>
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
