namespace SqlClient.Console.Core;

/// <summary>
/// Inscription locale des sessions d'exploration.
/// </summary>
public enum SessionStateEnum
{
    /// <summary>Activité récente — le contexte nommé et les défauts s'appliquent.</summary>
    Active,

    /// <summary>Inactivité au-delà du seuil — un avertissement nomme le passage à ad-hoc.</summary>
    Expired,

    /// <summary>Terminée explicitement via <c>session end</c>.</summary>
    Ended,
}

/// <summary>Type d'entrée de l'historique local d'une session.</summary>
public enum SessionEventTypeEnum
{
    /// <summary>Démarrage de la session.</summary>
    SessionStarted,

    /// <summary>Fin explicite de la session.</summary>
    SessionEnded,

    /// <summary>Exécution d'un <c>exec</c> — l'entrée ne porte <c>exec</c> que s'il est inoffensif.</summary>
    Exec,
}
