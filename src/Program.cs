/*
 * Strips an optional leading --no-sessions flag, sets the session store's disabled state, and
 * reads the current session id from SQLCLIENT_SESSION. It then hands the remaining arguments to
 * the command named first. Any CliException raised while dispatching becomes a terminal diagnostic
 * and the process exit code.
 */
using SqlClient.Console.Commands;
using SqlClient.Console.Core;

namespace SqlClient.Console;

/// <summary>Point d'entrée : options globales, session courante, aiguillage vers les commandes.</summary>
public static class Program
{
    public const string SessionEnvironmentVariable = "SQLCLIENT_SESSION";

    public static int Main(string[] args)
    {
        // The flag counts only as the very first argument, so ["exec", "--no-sessions"] keeps it
        // as a command argument.
        var noSessions = args.Length > 0 && args[0] == "--no-sessions";
        var rest = (noSessions ? args[1..] : args).ToList();
        // Avant tout accès à l'état de session.
        SessionStore.Disabled = noSessions || SessionStore.DisabledByEnvironment();
        var sessionId = Environment.GetEnvironmentVariable(SessionEnvironmentVariable);
        // An empty variable is treated like an unset one, so the handlers get null.
        if (string.IsNullOrEmpty(sessionId))
        {
            sessionId = null;
        }

        var configDirectory = ConfigDirectory.Root;
        try
        {
            if (rest.Count == 0)
            {
                throw new CliException(ExitCodes.UsageError,
                    "usage : sql-client [--no-sessions] <exec|policy|database|session> …");
            }

            // For ["database", "list"], the handler receives ["list"].
            var commandArgs = rest.Skip(1).ToList();
            return rest[0] switch
            {
                "exec" => ExecCommand.Run(commandArgs, configDirectory, sessionId!),
                "policy" => PolicyCommand.Run(commandArgs, configDirectory),
                "database" => DatabaseCommand.Run(commandArgs, configDirectory, sessionId),
                "session" => SessionCommand.Run(commandArgs, configDirectory),
                _ => throw new CliException(ExitCodes.UsageError,
                    $"commande inconnue : {rest[0]} (exec, policy, database, session)."),
            };
        }
        catch (CliException exception)
        {
            Terminal.Diagnostic(exception.Message);
            return exception.ExitCode;
        }
    }
}
