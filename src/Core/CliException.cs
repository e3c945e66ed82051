namespace SqlClient.Console.Core;

/// <summary>Erreur du CLI : message pour le terminal et code de sortie (<see cref="ExitCodes"/>).</summary>
public sealed class CliException(int exitCode, string message) : Exception(message)
{
    public int ExitCode { get; } = exitCode;
}
