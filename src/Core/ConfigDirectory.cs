namespace SqlClient.Console.Core;

/// <summary>
/// Dossier de configuration de l'utilisateur (<c>sql-client</c> sous ApplicationData) et dossier de logs
/// (index et journaux de sessions, journal de debug sql).
/// </summary>
public static class ConfigDirectory
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "sql-client");

    public static string LogRoot => Path.Combine(Root, "logs");

    /// <summary>Chemin d'un fichier lu dans le dossier donné.</summary>
    public static string ResolveReadFile(string directory, string fileName) => Path.Combine(directory, fileName);
}
