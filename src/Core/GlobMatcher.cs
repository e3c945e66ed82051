using System.Text.RegularExpressions;

namespace SqlClient.Console.Core;

/// <summary>Motifs <c>*</c> (toute suite) et <c>?</c> (un caractère), appliqués à la valeur entière.</summary>
public static class GlobMatcher
{
    public static bool IsMatch(string pattern, string value, bool ignoreCase)
    {
        var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        var options = RegexOptions.Singleline | RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        return Regex.IsMatch(value, regex, options);
    }
}
