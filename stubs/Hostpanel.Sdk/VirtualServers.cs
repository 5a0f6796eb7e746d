// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.VirtualServers;

public sealed record VirtualServerPlan(string Name, int? CpuCores, long? MemoryBytes, long? StorageBytes)
{
    public string? DisplayName { get; init; }
}

public sealed record VirtualServerImage(string Id, string Name);

public sealed record VirtualServerLocation(string Id, string Name);

public sealed record VirtualServerInstance(string Reference, string? Ipv4Address, string? Ipv6Address, string? RootPassword)
{
    /// <summary>Whether the plug-in could not learn the root password.</summary>
    public bool PasswordUnknown { get; init; }
}

public sealed record VirtualServerRootPassword(string Password);

public sealed record VirtualServerConsole(string Url, DateTimeOffset? ExpiresAt);

public sealed record VirtualServerUsage(
    VirtualServerPowerState? PowerState,
    double? CpuPercent,
    long? MemoryUsedBytes,
    long? MemoryTotalBytes,
    long? StorageUsedBytes,
    long? StorageTotalBytes,
    long? TrafficUsedBytes,
    long? TrafficAllowanceBytes,
    DateTimeOffset MeasuredAt);

public sealed record VirtualServerCreateContext(
    PanelServerConnection? Server,
    PanelService Service,
    PanelClientRef Client,
    string Name,
    VirtualServerPlan Plan,
    string ImageId,
    string? LocationId,
    string? SshPublicKey);

public sealed record VirtualServerRebuildContext(PanelServerConnection? Server, PanelService Service);

public sealed record VirtualServerCatalogContext(PanelServerConnection? Server);

/// <summary>The operations of a plug-in that runs virtual servers.</summary>
public interface IVirtualServerPlugin
{
    Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(VirtualServerCreateContext context, CancellationToken ct);

    Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(VirtualServerRebuildContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(VirtualServerCatalogContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(VirtualServerCatalogContext context, CancellationToken ct);
}

/// <summary>A plug-in that can list the servers on the remote side.</summary>
public interface IVirtualServerListPlugin
{
    Task<PanelAccountListResult> ListServersAsync(PanelListAccountsContext context, CancellationToken ct);
}

/// <summary>A plug-in whose servers can be placed in a chosen location.</summary>
public interface IVirtualServerLocationPlugin
{
    Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(VirtualServerCatalogContext context, CancellationToken ct);
}

/// <summary>A plug-in that can cut a server's power without a clean shutdown.</summary>
public interface IVirtualServerPowerOffPlugin
{
    Task<PanelActionResult> PowerOffServerAsync(PanelAccountContext context, CancellationToken ct);
}
