using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// One page of what VirtFusion gave back for a question that spans several.
/// </summary>
public sealed record VirtFusionPage<T>(
    IReadOnlyList<T> Items,
    int CurrentPage,
    int LastPage,
    int? Total)
{
    /// <summary>Whether there is a page behind this one.</summary>
    public bool HasNext => CurrentPage < LastPage;
}
