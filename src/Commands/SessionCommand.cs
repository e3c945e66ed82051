/*
 * Runs the session subcommands (start, end, current, list) against a SessionStore loaded once per
 * process. The inactivity threshold comes from the app config defaults and is passed to each
 * handler that judges whether a session is still active. Start creates a session and prints its
 * id. End ends a named session or the active one, once. Current and List print text, or JSON views
 * built by ToView.
 */
namespace SqlClient.Console.Commands;

using System.Text.Json;
using System.Text.Json.Serialization;
using SqlClient.Console.Core;

/// <summary>
/// Commande <c>sql-client session start | end | current | list</c> — session d'exploration.
/// Chaque exécution étant un processus distinct, la continuité passe par un identifiant
/// porté en <c>SQLCLIENT_SESSION</c>. Écarte le cousinage SQL (<c>USE</c>), sans équivalent
/// du côté des contextes nommés.
/// </summary>
public static class SessionCommand
{
    /// <summary>Exécute <c>session</c>.</summary>
    public static int Run(IReadOnlyList<string> args, string configDirectory)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande session manquante (start, end, current, list).");
        }

        // This only warns: the store is still loaded and the subcommand still runs.
        if (SessionStore.Disabled)
        {
            Terminal.Diagnostic(
                "inscription locale des sessions désactivée (--no-sessions ou SQLCLIENT_NO_SESSIONS=1) — aucune donnée n'est persistée.");
        }

        // Config and store are loaded before the subcommand name is checked, so an unknown
        // subcommand still loads both.
        var configStore = AppConfigStore.Load(configDirectory);
        var store = SessionStore.Load();
        var inactivityMinutes = configStore.Config.Defaults.SessionInactivityMinutes;

        // Current and list only look for --json among the remaining arguments and ignore anything
        // else.
        return args[0] switch
        {
            "start" => Start(store, args.Skip(1).ToList()),
            "end" => End(store, args.Skip(1).ToList(), inactivityMinutes),
            "current" => Current(store, args.Skip(1).Contains("--json"), inactivityMinutes),
            "list" => List(store, args.Skip(1).Contains("--json"), inactivityMinutes),
            _ => throw new CliException(ExitCodes.UsageError, $"sous-commande session inconnue : {args[0]}")
        };
    }

    private static int Start(SessionStore store, IReadOnlyList<string> args)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session start [<id>]");
        }

        // With one argument it becomes the requested id; with none, null is passed and the id is
        // read from the returned session.
        var session = store.Create(args.Count == 1 ? args[0] : null, explicitStart: true);

        // Sur stdout, l'identifiant seul : `export SQLCLIENT_SESSION=$(sql-client session start)`.
        Terminal.Out(session.Id);
        // The confirmation goes through Diagnostic rather than Out, so Out carries only the id.
        Terminal.Diagnostic($"session démarrée : {session.Id}");
        return ExitCodes.Success;
    }

    private static int End(SessionStore store, IReadOnlyList<string> args, int inactivityMinutes)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session end [<id>]");
        }

        SessionInfo? session;
        // An explicit id goes through Find, which takes no inactivity threshold, while the default
        // path relies on FindActive with that threshold.
        if (args.Count == 1)
        {
            session = store.Find(args[0]);
            if (session is null)
            {
                // A missing target is reported but still exits with Success, so scripts need not
                // check before ending.
                Terminal.Diagnostic($"session inconnue : {args[0]} — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        else
        {
            session = store.FindActive(inactivityMinutes);
            if (session is null)
            {
                Terminal.Diagnostic("aucune session active — rien à terminer.");
                return ExitCodes.Success;
            }
        }

        if (session.EndedAt is not null)
        {
            // Idempotent : terminer deux fois n'est pas une erreur.
            Terminal.Diagnostic($"la session {session.Id} est déjà terminée.");
            return ExitCodes.Success;
        }

        store.End(session);
        Terminal.Diagnostic($"session terminée : {session.Id}");
        return ExitCodes.Success;
    }

    private static int Current(SessionStore store, bool json, int inactivityMinutes)
    {
        var session = store.FindActive(inactivityMinutes);

        if (json)
        {
            // With no active session the literal null is printed, so the output stays valid JSON
            // either way.
            Terminal.Out(session is null ? "null" : JsonSerializer.Serialize(ToView(session, inactivityMinutes), JsonDefaults.Output));
            return ExitCodes.Success;
        }

        if (session is null)
        {
            Terminal.Out("(aucune session active)");
        }
        else
        {
            // For example, last activity at 10:00, a 30-minute threshold and now 10:12:30 leave
            // 17.5 minutes, shown as 18. A passed deadline gives a negative span that is clamped
            // to 0.
            var expiresIn = session.LastActivityAt.AddMinutes(inactivityMinutes) - DateTime.UtcNow;
            Terminal.Out($"session    : {session.Id}");
            Terminal.Out($"début      : {session.StartedAt:yyyy-MM-ddTHH:mm:ssZ}");
            Terminal.Out($"activité   : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
            Terminal.Out($"expiration : dans {Math.Max(0, (int)Math.Ceiling(expiresIn.TotalMinutes))} min");
        }

        return ExitCodes.Success;
    }

    private static int List(SessionStore store, bool json, int inactivityMinutes)
    {
        // Newest activity comes first, and ended and expired sessions stay in the list.
        var sessions = store.Sessions.OrderByDescending(s => s.LastActivityAt).ToList();

        if (json)
        {
            Terminal.Out(JsonSerializer.Serialize(sessions.Select(s => ToView(s, inactivityMinutes)).ToList(), JsonDefaults.Output));
            return ExitCodes.Success;
        }

        if (sessions.Count == 0)
        {
            Terminal.Out("(aucune session)");
        }
        else
        {
            // One timestamp serves the whole listing, so every row's state is judged at the same
            // instant.
            var now = DateTime.UtcNow;
            foreach (var session in sessions)
            {
                var state = session.State(inactivityMinutes, now).ToString().ToLowerInvariant();
                // Padding to 7 characters, the length of "expired", keeps the activity column
                // aligned.
                Terminal.Out($"{session.Id}  {state,-7}  activité : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
            }
        }

        return ExitCodes.Success;
    }

    /// <summary>
    /// The JSON field names come from these anonymous properties. State is lowercased and judged
    /// against the UTC time of each call.
    /// </summary>
    private static object ToView(SessionInfo session, int inactivityMinutes)
        => new
        {
            session = session.Id,
            startedAt = session.StartedAt,
            lastActivityAt = session.LastActivityAt,
            endedAt = session.EndedAt,
            state = session.State(inactivityMinutes, DateTime.UtcNow).ToString().ToLowerInvariant()
        };
}
