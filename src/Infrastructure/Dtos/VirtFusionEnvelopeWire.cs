using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;

/// <summary>An answer that holds its payload in <c>data</c>.</summary>
internal sealed class VirtFusionEnvelopeWire<T>
{
    [JsonPropertyName("data")] public T? Data { get; init; }
}

/// <summary>One page of a listing VirtFusion pages through.</summary>
internal sealed class VirtFusionPageWire<T>
{
    [JsonPropertyName("data")] public List<T>? Data { get; init; }

    [JsonPropertyName("current_page")] public int CurrentPage { get; init; }

    [JsonPropertyName("last_page")] public int LastPage { get; init; }

    [JsonPropertyName("total")] public int? Total { get; init; }
}
