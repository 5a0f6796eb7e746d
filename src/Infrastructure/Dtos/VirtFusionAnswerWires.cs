/*
 * Holds the JSON shapes of VirtFusion's answers, bound by System.Text.Json through the name on
 * each property. Every property is nullable, so a field absent from an answer reads as null.
 * VirtFusionWireMapper then decides whether that null fails the call or stands for unknown.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;

internal sealed class VirtFusionUserWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    /// <summary>
    /// The mapper reads a missing list as no relation strings.
    /// </summary>
    [JsonPropertyName("relationStrings")] public List<string>? RelationStrings { get; init; }
}

internal sealed class VirtFusionSshKeyWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("publicKey")] public string? PublicKey { get; init; }
}

internal sealed class VirtFusionPasswordResetWire
{
    /// <summary>
    /// The mapper fails the reset when this is missing or empty.
    /// </summary>
    [JsonPropertyName("expectedPassword")] public string? ExpectedPassword { get; init; }
}

internal sealed class VirtFusionLoginTokensWire
{
    [JsonPropertyName("authentication")] public VirtFusionAuthenticationWire? Authentication { get; init; }
}

internal sealed class VirtFusionAuthenticationWire
{
    /// <summary>The sign-in path on the Control Server's own address.</summary>
    [JsonPropertyName("endpoint_complete")] public string? EndpointComplete { get; init; }

    /// <summary>
    /// Kept as text; the mapper gives the link no expiry when it cannot parse it.
    /// </summary>
    [JsonPropertyName("expiry")] public string? Expiry { get; init; }
}

internal sealed class VirtFusionTrafficWire
{
    [JsonPropertyName("settings")] public VirtFusionTrafficSettingsWire? Settings { get; init; }

    [JsonPropertyName("monthly")] public List<VirtFusionTrafficPeriodWire>? Monthly { get; init; }
}

internal sealed class VirtFusionTrafficSettingsWire
{
    /// <summary>
    /// Only a positive value is used; otherwise the mapper falls back to
    /// VirtFusionTraffic.DefaultBytesPerGb.
    /// </summary>
    [JsonPropertyName("bytesPerGb")] public long? BytesPerGb { get; init; }
}

/// <summary>One counting period: total in bytes, limit and blocks in gigabytes.</summary>
internal sealed class VirtFusionTrafficPeriodWire
{
    [JsonPropertyName("start")] public string? Start { get; init; }

    [JsonPropertyName("end")] public string? End { get; init; }

    /// <summary>
    /// The mapper turns a missing total, limit or block count into 0.
    /// </summary>
    [JsonPropertyName("total")] public long? Total { get; init; }

    [JsonPropertyName("limit")] public long? Limit { get; init; }

    [JsonPropertyName("blocks")] public long? Blocks { get; init; }
}

internal sealed class VirtFusionPackageWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("name")] public string? Name { get; init; }

    /// <summary>
    /// The mapper reads a missing flag as false, so such a package counts as disabled.
    /// </summary>
    [JsonPropertyName("enabled")] public bool? Enabled { get; init; }

    [JsonPropertyName("memory")] public int? Memory { get; init; }

    [JsonPropertyName("primaryStorage")] public int? PrimaryStorage { get; init; }

    [JsonPropertyName("cpuCores")] public int? CpuCores { get; init; }
}

internal sealed class VirtFusionTemplateWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("name")] public string? Name { get; init; }
}

/// <summary>The templates a package offers come grouped, by operating system.</summary>
internal sealed class VirtFusionTemplateGroupWire
{
    [JsonPropertyName("templates")] public List<VirtFusionTemplateWire>? Templates { get; init; }
}

internal sealed class VirtFusionHypervisorGroupWire
{
    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("name")] public string? Name { get; init; }

    /// <summary>
    /// The mapper reads both flags as false when the answer leaves them out.
    /// </summary>
    [JsonPropertyName("enabled")] public bool? Enabled { get; init; }

    [JsonPropertyName("default")] public bool? Default { get; init; }
}
