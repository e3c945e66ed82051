namespace SqlClient.Console.Core;

/// <summary>
/// Codes de sortie du CLI, partagés avec toute commande future.
/// </summary>
public static class ExitCodes
{
    public const int Success = 0;
    public const int SqlError = 1;
    /// <summary>
    /// Failures other than SQL errors use 250–255, the top of the 0–255 exit status range.
    /// </summary>
    public const int ConfigurationError = 250;
    public const int Timeout = 251;
    public const int UsageError = 252;
    public const int ApprovalRequired = 253;
    public const int Denied = 254;
    public const int ConnectionError = 255;
}
