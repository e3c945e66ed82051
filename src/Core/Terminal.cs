namespace SqlClient.Console.Core;

/// <summary>
/// Terminal — les seules écritures consoles du programme. <see cref="Out"/> = la réponse utile (stdout) ;
/// <see cref="Diagnostic"/> = tout le reste (notices, erreurs : stderr).
/// </summary>
public static class Terminal
{
    /// <summary>
    /// Only the useful answer goes to stdout, so piped output carries results and never notices or
    /// errors.
    /// </summary>
    public static void Out(string text) => System.Console.Out.WriteLine(text);

    /// <summary>
    /// Goes to stderr like Diagnostic, but without the program-name prefix.
    /// </summary>
    public static void Error(string text) => System.Console.Error.WriteLine(text);

    /// <summary>Notice sur le terminal (jamais sur stdout), préfixée du nom du programme.</summary>
    public static void Diagnostic(string message) => System.Console.Error.WriteLine("sql-client: " + message);
}
