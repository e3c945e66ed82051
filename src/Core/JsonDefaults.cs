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
}
