using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SqlClient.Console.Core;

// Persistance des sessions applicatives côté client (liste persistante, compteur
// d'inactivité, journal de session horodaté).
//
// Index : <répertoire de logs>/sessions/index.json. Chaque session référence un
// fichier journal <horodatage local>-<id>.jsonl.
// Paramètres (dossier) : voir ConfigDirectory.
public sealed partial class SessionStore
{
    public const string DirectoryName = "sessions";
    public const string IndexFileName = "index.json";
    public const string DisableEnvironmentVariable = "SQLCLIENT_NO_SESSIONS";

    private const string GeneratedIdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    // Définis par la couche CLI AVANT tout accès à l'état de session.
    public static bool Disabled { get; set; }

    [GeneratedRegex("^[a-zA-Z0-9_-]{1,64}$")]
    private static partial Regex ValidIdRegex();

    public List<SessionInfo> Sessions { get; }

    private SessionStore(List<SessionInfo> sessions) => Sessions = sessions;

    public static string SessionsDirectory => Path.Combine(ConfigDirectory.LogRoot, DirectoryName);

    public static string IndexFilePath => Path.Combine(SessionsDirectory, IndexFileName);

    /// <summary>
    /// Only "1" or "true" (any case) disable sessions. Any other value, such as "yes", leaves them
    /// on.
    /// </summary>
    public static bool DisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When disabled, or before the index has ever been saved, the store starts empty and nothing
    /// is read.
    /// </summary>
    public static SessionStore Load()
    {
        if (Disabled || !File.Exists(IndexFilePath))
            return new SessionStore([]);
        try
        {
            var file = JsonSerializer.Deserialize<IndexFile>(File.ReadAllText(IndexFilePath), JsonDefaults.Files);
            return new SessionStore(file?.Sessions ?? []);
        }
        catch (JsonException exception)
        {
            throw new CliException(ExitCodes.ConfigurationError,
                $"index de sessions invalide ({IndexFilePath}) : {exception.Message}");
        }
    }

    public SessionInfo? Find(string id) =>
        Sessions.FirstOrDefault(s => s.Id == id);

    // La session active est la plus récemment active des actives (état dérivé uniquement).
    public SessionInfo? FindActive(int inactivityMinutes)
    {
        var now = DateTime.UtcNow;
        // Ended and inactive sessions are skipped. Among active ones, the latest LastActivityAt
        // wins.
        return Sessions
            .Where(s => s.State(inactivityMinutes, now) == SessionStateEnum.Active)
            .OrderByDescending(s => s.LastActivityAt)
            .FirstOrDefault();
    }

    // Sans id et sans session active → nouvelle session implicite.
    // Une session active est reprise tant qu'elle n'est pas inactive : l'horloge
    // d'inactivité part de la dernière activité.
    public SessionInfo Resolve(string? explicitId, int inactivityMinutes)
    {
        // An explicit id bypasses the active session entirely.
        if (explicitId is not null)
            return ResolveExplicit(explicitId);

        var active = FindActive(inactivityMinutes);
        if (active is not null)
        {
            // Resuming refreshes LastActivityAt and rewrites the index, which restarts the
            // inactivity clock.
            Touch(active);
            return active;
        }
        return Create(null, explicitStart: false);
    }

    // Id fourni : reprise de la session si elle existe (et n'est pas terminée), sinon création.
    public SessionInfo ResolveExplicit(string id)
    {
        var existing = Find(id);
        // An unknown id creates a session under that id instead of failing.
        if (existing is null)
            return Create(id, explicitStart: false);
        // An ended session cannot be resumed, even by explicit id.
        if (existing.EndedAt is not null)
            throw new CliException(ExitCodes.UsageError,
                $"la session {id} est terminée et ne peut pas être réutilisée — choisir un autre identifiant.");
        Touch(existing);
        return existing;
    }

    // explicitStart = verbe `start` (échec => code 252 si l'id existe déjà).
    public SessionInfo Create(string? id, bool explicitStart)
    {
        if (id is not null)
        {
            // The pattern also keeps the id usable inside the journal file name built below.
            if (!ValidIdRegex().IsMatch(id))
                throw new CliException(ExitCodes.UsageError,
                    $"identifiant de session invalide : {id} (1 à 64 caractères parmi [a-zA-Z0-9_-]).");
            // Only the start verb rejects an existing id. ResolveExplicit reaches Create only
            // after Find returned null.
            if (explicitStart && Find(id) is not null)
                throw new CliException(ExitCodes.UsageError, $"la session {id} existe déjà.");
        }
        else
        {
            id = GenerateId();
        }

        var now = DateTime.UtcNow;
        var session = new SessionInfo
        {
            Id = id,
            StartedAt = now,
            LastActivityAt = now,
            // Heure locale d'affichage (fichier lu par l'opérateur). Le compteur d'inactivité
            // reste en UTC via l'index — le nom du fichier n'est qu'un libellé
            // d'affichage/tri.
            JournalFile = $"{now.ToLocalTime():yyyyMMddHHmmss}-{id}.jsonl",
        };
        // The index is saved before the start is logged.
        Sessions.Add(session);
        Save();
        SessionLogger.LogStarted(session, explicitStart);

        // The notice is shown only for implicit creation, and never when sessions are disabled.
        if (!explicitStart && !Disabled)
            Terminal.Diagnostic($"nouvelle session créée : {session.Id}");
        return session;
    }

    public void Touch(SessionInfo session)
    {
        // Stored in UTC, so the inactivity comparison with DateTime.UtcNow does not depend on the
        // time zone.
        session.LastActivityAt = DateTime.UtcNow;
        Save();
    }

    // Marque la session terminée : elle reste lue (list/logs) mais ne peut plus
    // recevoir de message.
    public void End(SessionInfo session)
    {
        session.EndedAt = DateTime.UtcNow;
        // After ending, LastActivityAt equals EndedAt.
        session.LastActivityAt = session.EndedAt.Value;
        Save();
        SessionLogger.LogEnded(session);
    }

    public void Save()
    {
        // Disabled means nothing is written, not even the directory.
        if (Disabled)
            return;
        Directory.CreateDirectory(SessionsDirectory);
        var file = new IndexFile { Sessions = Sessions };
        File.WriteAllText(IndexFilePath,
            JsonSerializer.Serialize(file, JsonDefaults.Files) + Environment.NewLine);
    }

    // Horodatage + 4 caractères alphanumériques minuscules.
    // Collision avec un id existant → nouveau tirage.
    private string GenerateId()
    {
        // There are 36^4 = 1,679,616 suffixes per second. The loop redraws until Find no longer
        // sees the id in the index.
        string id;
        do
        {
            var suffix = string.Concat(Enumerable.Range(0, 4)
                .Select(_ => GeneratedIdAlphabet[Random.Shared.Next(GeneratedIdAlphabet.Length)]));
            // UTC : le préfixe horodatage des id générés ne dépend pas du fuseau du client.
            id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{suffix}";
        } while (Find(id) is not null);
        return id;
    }

    private sealed class IndexFile
    {
        public List<SessionInfo> Sessions { get; set; } = [];
    }
}
