namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// One of the ready-made server shapes the panel owner keeps in VirtFusion.
/// Only what is needed to choose between them is read out here;
/// the rest of what VirtFusion holds is not passed along.
/// </summary>
public sealed record VirtFusionPackage(
    int Id,
    string Name,
    bool Enabled,
    int? MemoryMb,
    int? StorageGb,
    int? CpuCores)
{
    /// <summary>How HostPanel names this package — its identifier and nothing else.</summary>
    public string PlanName => VirtFusionReferences.Format(Id);

    /// <summary>
    /// Whether a server matches exactly what this package sets.
    /// A package that leaves any of its limits unset fits no server.
    /// </summary>
    public bool Fits(VirtFusionServerSummary server) =>
        MemoryMb is not null &&
        StorageGb is not null &&
        CpuCores is not null &&
        server.MemoryMb == MemoryMb &&
        server.StorageGb == StorageGb &&
        server.CpuCores == CpuCores;
}
