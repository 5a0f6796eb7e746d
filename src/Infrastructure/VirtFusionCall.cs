using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

/// <summary>
/// One call to the Control Server's API: the HTTP method, the operation the
/// plugin performs with it, the resource path, the query string and, for
/// the calls that send one, the JSON body.
/// </summary>
internal sealed record VirtFusionCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    string? Body)
{
    public static VirtFusionCall Get(string operation, string path)
        => new(HttpMethod.Get, operation, path, [], null);

    public static VirtFusionCall Get(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> query)
        => new(HttpMethod.Get, operation, path, query, null);

    public static VirtFusionCall Post(string operation, string path)
        => new(HttpMethod.Post, operation, path, [], null);

    /// <summary>
    /// The body is serialized once, here; the record keeps only the JSON text, and properties
    /// holding null are left out of it.
    /// </summary>
    public static VirtFusionCall Post<TBody>(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> query,
        TBody body) where TBody : class
        => new(HttpMethod.Post, operation, path, query, Serialize(body));

    /// <summary>
    /// PUT never sends a query string, so every PUT is built with an empty one.
    /// </summary>
    public static VirtFusionCall Put<TBody>(string operation, string path, TBody body) where TBody : class
        => new(HttpMethod.Put, operation, path, [], Serialize(body));

    public static VirtFusionCall Delete(string operation, string path)
        => new(HttpMethod.Delete, operation, path, [], null);

    /// <summary>Never names the secret the request carries or the body that has it.</summary>
    public override string ToString()
        => $"VirtFusionCall {{ Method = {Method}, Operation = {Operation}, Body = {(Body is null ? "none" : "***")} }}";

    /// <summary>
    /// Uses the same options as the answer reads, so what is written and what is read follow one
    /// rule.
    /// </summary>
    private static string Serialize<TBody>(TBody body) where TBody : class
        => JsonSerializer.Serialize(body, VirtFusionJson.Options);
}
