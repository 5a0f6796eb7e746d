namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A VirtFusion server as it appears in the lists it is read out in, which carry less than a fetched server does.</summary>
/// <param name="Id">The VirtFusion identifier; the server's reference is built from it.</param>
/// <param name="Name">The hostname the server was built with.</param>
/// <param name="State">The state VirtFusion reports, such as <c>allocated</c> or <c>running</c>.</param>
/// <param name="Suspended">Whether VirtFusion has suspended it.</param>
/// <param name="MemoryMb">The memory it was built with, in megabytes.</param>
/// <param name="StorageGb">The storage it was built with, in gigabytes.</param>
/// <param name="CpuCores">The cores it was built with.</param>
public sealed record VirtFusionServerSummary(
    int Id,
    string Name,
    string State,
    bool Suspended,
    int? MemoryMb,
    int? StorageGb,
    int? CpuCores)
{
    /// <summary>The reference the panel builds for it from its identifier.</summary>
    public string Reference => VirtFusionReferences.Format(Id);

    /// <summary>Whether it is accepted but not yet built.</summary>
    public bool IsAwaitingBuild => VirtFusionServerStates.IsAwaitingBuild(State);
}
