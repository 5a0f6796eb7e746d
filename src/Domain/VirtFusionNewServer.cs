namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// What is asked of VirtFusion to create a new server.
/// </summary>
public sealed record VirtFusionNewServer(
    int PackageId,
    int UserId,
    int HypervisorGroupId,
    int Ipv4Addresses);
