using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlClient.Console.Core;

/// <summary>Options JSON : sortie (stdout), fichiers (configuration, politique, index de sessions), ligne NDJSON.</summary>
public static class JsonDefaults
{
    public static readonly JsonSerializerOptions Output = Create(indented: true);
    public static readonly JsonSerializerOptions Files = Create(indented: true);
    public static readonly JsonSerializerOptions LogLine = Create(indented: false);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = indented,
    };

    /// <summary>Lit un fichier JSON du dossier (<c>default</c> s'il n'existe pas) ; invalide : erreur de configuration.</summary>
    public static T? ReadFile<T>(string directory, string fileName, string label)
    {
        var path = ConfigDirectory.ResolveReadFile(directory, fileName);
        if (!File.Exists(path))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Files);
        }
        catch (JsonException exception)
        {
            throw new CliException(ExitCodes.ConfigurationError, $"{label} invalide ({path}) : {exception.Message}");
        }
    }

    /// <summary>Écrit un fichier JSON dans le dossier, créé au besoin.</summary>
    public static void WriteFile<T>(string directory, string fileName, T value)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, fileName), JsonSerializer.Serialize(value, Files) + Environment.NewLine);
    }
}
