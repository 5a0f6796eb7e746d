using System.Text.RegularExpressions;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>The names a server can be given. A server's name is its hostname, so the DNS hostname rules apply.</summary>
public static partial class VirtFusionNames
{
    /// <summary>The longest hostname DNS allows.</summary>
    public const int MaxLength = 253;

    /// <summary>
    /// Whether the name is a hostname: dot-separated labels of 1 to 63 ASCII letters, digits and
    /// hyphens, none starting or ending with a hyphen.
    /// </summary>
    public static bool IsValid(string? name) =>
        !string.IsNullOrEmpty(name) && name.Length <= MaxLength && Hostname().IsMatch(name);

    [GeneratedRegex(@"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)(\.(?!-)[A-Za-z0-9-]{1,63}(?<!-))*$")]
    private static partial Regex Hostname();
}
