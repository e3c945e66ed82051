/*
 * Holds a session's id and timestamps and classifies it as ended, expired or active.
 */
namespace SqlClient.Console.Core;

/// <summary>
/// The session file as the host sees it.
/// </summary>
public sealed class SessionInfo
{
    public required string Id { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string? JournalFile { get; set; }

    /// <summary>
    /// With no journal file recorded, the name falls back to the id, so id "abc" gives "abc.jsonl".
    /// </summary>
    public string JournalFileName() => string.IsNullOrEmpty(JournalFile) ? Id + ".jsonl" : JournalFile;

    public SessionStateEnum State(int inactivityMinutes, DateTime now)
    {
        if (EndedAt is not null)
        {
            return SessionStateEnum.Ended;
        }
        // Idle time exactly equal to the limit still counts as Active, because only a strictly
        // greater gap expires the session.
        return now - LastActivityAt > TimeSpan.FromMinutes(inactivityMinutes)
            ? SessionStateEnum.Expired
            : SessionStateEnum.Active;
    }
}
