namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>The compute server as VirtFusion records it, reduced to what provisioning relies on.</summary>
/// <param name="Id">The VirtFusion identifier; the server's reference is built from it.</param>
/// <param name="Name">The hostname the server was built with.</param>
/// <param name="OwnerId">The user the server is assigned to.</param>
/// <param name="State">The state VirtFusion reports, such as <c>allocated</c> or <c>running</c>.</param>
/// <param name="Suspended">Whether VirtFusion has suspended it.</param>
/// <param name="HypervisorGroupId">The hypervisor group it was allocated from.</param>
/// <param name="Ipv4Address">The IPv4 address it was given.</param>
/// <param name="MemoryMb">The memory it was built with, in megabytes.</param>
/// <param name="StorageGb">The storage it was built with, in gigabytes.</param>
/// <param name="CpuCores">The cores it was built with.</param>
public sealed record VirtFusionServer(
    int Id,
    string Name,
    int OwnerId,
    string State,
    bool Suspended,
    int? HypervisorGroupId,
    string Ipv4Address,
    int? MemoryMb,
    int? StorageGb,
    int? CpuCores)
{
    /// <summary>The reference the panel builds for it from its identifier.</summary>
    public string Reference => VirtFusionReferences.Format(Id);

    /// <summary>Whether it is accepted by the order but not yet built, which <c>Allocated</c> is.</summary>
    public bool IsAwaitingBuild => VirtFusionServerStates.IsAwaitingBuild(State);
}
