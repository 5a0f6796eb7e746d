using System;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// How an account in VirtFusion is marked as owned by HostPanel — and how, when
/// the account is read back, the mark is told apart from one that was never
/// HostPanel's to begin with.
/// </summary>
public static class VirtFusionRelations
{
    /// <summary>What every account HostPanel opens is marked with.</summary>
    public const string Prefix = "hostpanel-";

    /// <summary>
    /// How long a client reference may run, at most.
    /// </summary>
    public const int MaxReferenceLength = 100;

    /// <summary>
    /// What an account is marked with for a client reference: letters, digits,
    /// hyphens and underscores, up to <see cref="MaxReferenceLength"/>
    /// characters. For anything else there is no such mark.
    /// </summary>
    public static string? For(string? clientReference) =>
        !string.IsNullOrEmpty(clientReference) &&
        clientReference.Length <= MaxReferenceLength &&
        clientReference.All(IsAllowed)
            ? Prefix + clientReference
            : null;

    /// <summary>
    /// Only ASCII letters and digits count. FindOwn reuses For, so a bare "hostpanel-", a reference
    /// over 100 characters, or "HostPanel-x" (compared ordinally) is not taken as its own. With no
    /// match, FindOwn gives null.
    /// </summary>
    private static bool IsAllowed(char character) =>
        char.IsAsciiLetterOrDigit(character) || character is '-' or '_';

    /// <summary>
    /// The first of these marks that is exactly one HostPanel would have made
    /// for a client reference; one that only starts with the prefix but holds
    /// a character outside the allowed shape is not taken.
    /// </summary>
    public static string? FindOwn(IEnumerable<string> relations) =>
        relations.FirstOrDefault(relation =>
            relation.StartsWith(Prefix, StringComparison.Ordinal) &&
            For(relation[Prefix.Length..]) == relation);
}
