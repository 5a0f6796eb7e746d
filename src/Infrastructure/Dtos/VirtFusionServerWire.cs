using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;

/// <summary>A server as VirtFusion sends it, fetched, created or built.</summary>
internal class VirtFusionServerWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("ownerId")] public int? OwnerId { get; init; }

    [JsonPropertyName("name")] public string? Name { get; init; }

    [JsonPropertyName("state")] public string? State { get; init; }

    [JsonPropertyName("suspended")] public bool? Suspended { get; init; }

    [JsonPropertyName("hypervisor")] public VirtFusionHypervisorWire? Hypervisor { get; init; }

    [JsonPropertyName("settings")] public VirtFusionServerSettingsWire? Settings { get; init; }

    [JsonPropertyName("network")] public VirtFusionNetworkWire? Network { get; init; }
}

/// <summary>A row of the server listing, which has the shape of a fetched server.</summary>
internal sealed class VirtFusionServerSummaryWire : VirtFusionServerWire;

/// <summary>A row of a user's servers, which has the shape of a fetched server.</summary>
internal sealed class VirtFusionUserServerWire : VirtFusionServerWire;

internal sealed class VirtFusionHypervisorWire
{
    [JsonPropertyName("groupId")] public int? GroupId { get; init; }
}

internal sealed class VirtFusionServerSettingsWire
{
    [JsonPropertyName("resources")] public VirtFusionResourcesWire? Resources { get; init; }

    /// <summary>The root password a build generated; only the build's answer carries it.</summary>
    [JsonPropertyName("decryptedPassword")] public string? DecryptedPassword { get; init; }
}

internal sealed class VirtFusionResourcesWire
{
    [JsonPropertyName("memory")] public int? Memory { get; init; }

    [JsonPropertyName("storage")] public int? Storage { get; init; }

    [JsonPropertyName("cpuCores")] public int? CpuCores { get; init; }
}

internal sealed class VirtFusionNetworkWire
{
    [JsonPropertyName("interfaces")] public List<VirtFusionInterfaceWire>? Interfaces { get; init; }
}

internal sealed class VirtFusionInterfaceWire
{
    [JsonPropertyName("ipv4")] public List<VirtFusionAddressWire>? Ipv4 { get; init; }
}

internal sealed class VirtFusionAddressWire
{
    [JsonPropertyName("address")] public string? Address { get; init; }
}
