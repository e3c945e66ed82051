namespace SqlClient.Console.Core;

/// <summary>
/// Listes d'une politique d'accès, dans un ordre significatif : le premier motif qui
/// correspond l'emporte, ainsi un motif ciblé placé avant un motif générique réalise
/// l'exception (ex. <c>deny</c> avant <c>allow</c> pour exclure une table précise).
/// </summary>
public enum PolicyListEnum
{
    /// <summary>
    /// The values are implicit (0, 1, 2), so reordering the members changes them wherever they are
    /// stored as integers.
    /// </summary>
    Allow,
    Deny,
    Redact,
}

/// <summary>Décision rendue par une politique appliquée à un objet ou une opération.</summary>
public enum PolicyDecisionEnum
{
    /// <summary>Accès autorisé.</summary>
    Allow,

    /// <summary>
    /// Objet ou opération non reconnu — sous la politique « deny par défaut »
    /// (deny-by-default), la valeur est convertie en <see cref="Deny"/> en aval.
    /// </summary>
    Unknown,

    /// <summary>Accès refusé.</summary>
    Deny,
}
