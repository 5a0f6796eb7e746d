using System.Net.Http.Headers;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;

/// <summary>The one Control Server a call goes to, and the token it is sent with.</summary>
internal sealed class VirtFusionEndpoint
{
    private readonly string _token;

    private VirtFusionEndpoint(Uri baseAddress, string token)
    {
        BaseAddress = baseAddress;
        _token = token;
    }

    /// <summary>The API's base, <c>{https or http}://host[:port]/api/v1/</c>.</summary>
    public Uri BaseAddress { get; }

    /// <summary>The endpoint of a connection; <c>null</c> when the connection, its host or its token is missing.</summary>
    public static VirtFusionEndpoint? TryCreate(PanelServerConnection? connection)
    {
        if (connection is null || string.IsNullOrWhiteSpace(connection.Host) || string.IsNullOrWhiteSpace(connection.ApiToken))
        {
            return null;
        }

        var address = new UriBuilder(connection.Secure ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, connection.Host.Trim())
        {
            Port = connection.Port ?? -1,
            Path = "api/v1/",
        };
        return new VirtFusionEndpoint(address.Uri, connection.ApiToken.Trim());
    }

    /// <summary>The address of a path below the base, with the query's values escaped.</summary>
    public Uri Resolve(string path, IReadOnlyList<KeyValuePair<string, string>> query)
    {
        string search = string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return new Uri(BaseAddress, search.Length == 0 ? path : path + "?" + search);
    }

    /// <summary>The header every call carries.</summary>
    public AuthenticationHeaderValue Authorization() => new("Bearer", _token);
}
