namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>A group of hypervisors a server can be placed in, which HostPanel offers as a location.</summary>
/// <param name="Id">VirtFusion's own identifier.</param>
/// <param name="Name">What the group is called.</param>
/// <param name="Enabled">Whether servers can be placed in it.</param>
/// <param name="IsDefault">Whether VirtFusion places servers in it when no other is named.</param>
public sealed record VirtFusionHypervisorGroup(int Id, string Name, bool Enabled, bool IsDefault)
{
    /// <summary>The location HostPanel records for it.</summary>
    public string LocationId => VirtFusionReferences.Format(Id);
}
