using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;

internal sealed class VirtFusionCreateServerWire
{
    [JsonPropertyName("packageId")] public int PackageId { get; init; }

    [JsonPropertyName("userId")] public int UserId { get; init; }

    [JsonPropertyName("hypervisorId")] public int HypervisorId { get; init; }

    [JsonPropertyName("ipv4")] public int Ipv4 { get; init; }
}

internal sealed class VirtFusionRenameWire
{
    [JsonPropertyName("name")] public required string Name { get; init; }
}

internal sealed class VirtFusionBuildWire
{
    [JsonPropertyName("operatingSystemId")] public int OperatingSystemId { get; init; }

    [JsonPropertyName("name")] public required string Name { get; init; }

    /// <summary>Key identifiers, not key text; left out when there are none.</summary>
    [JsonPropertyName("sshKeys")] public List<int>? SshKeys { get; init; }

    [JsonPropertyName("email")] public bool Email { get; init; }
}

internal sealed class VirtFusionResetPasswordWire
{
    [JsonPropertyName("user")] public required string User { get; init; }

    [JsonPropertyName("sendMail")] public bool SendMail { get; init; }
}

/// <summary>The package change names its package in the path and sends an empty object.</summary>
internal sealed class VirtFusionChangePackageWire;

internal sealed class VirtFusionCreateUserWire
{
    [JsonPropertyName("name")] public required string Name { get; init; }

    [JsonPropertyName("email")] public required string Email { get; init; }

    [JsonPropertyName("relStr")] public required string RelStr { get; init; }

    [JsonPropertyName("sendMail")] public bool SendMail { get; init; }
}

internal sealed class VirtFusionAddSshKeyWire
{
    [JsonPropertyName("userId")] public int UserId { get; init; }

    [JsonPropertyName("name")] public required string Name { get; init; }

    [JsonPropertyName("publicKey")] public required string PublicKey { get; init; }
}

/// <summary>The login tokens name user and server in the path and send an empty object.</summary>
internal sealed class VirtFusionLoginTokensBodyWire;
