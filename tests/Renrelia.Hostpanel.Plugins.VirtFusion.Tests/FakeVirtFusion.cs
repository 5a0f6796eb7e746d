/*
 * Stands in for a VirtFusion Control Server in the provider tests. Panel builds a provider whose
 * every HttpClient sends through one FakeVirtFusion. A test queues answers with On, runs a job,
 * then reads Sent, Calls or Body to check what went out. The transport never disposes the handler,
 * so one fake keeps its queues and records across every client and provider a test makes.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Tests;

/// <summary>
/// Answers the plug-in's requests as a Control Server would, from answers set per call
/// ("METHOD path", the query left out), and records every request with its body. Of several
/// answers set for one call, each is given once and the last one from then on.
/// </summary>
internal sealed class FakeVirtFusion : HttpMessageHandler
{
    /// <summary>
    /// SendAsync cuts this prefix off each absolute URI. A request to this base plus servers/12?x=1
    /// is recorded as "GET servers/12?x=1".
    /// </summary>
    public const string Base = "https://vf.example.test:8443/api/v1/";

    /// <summary>
    /// Keyed by the call with its query removed; each queue holds answers in the order On added
    /// them.
    /// </summary>
    private readonly Dictionary<string, Queue<Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>>>> _answers = [];

    /// <summary>
    /// Every request in arrival order, with its query kept and the body text, or null when the
    /// request had no content.
    /// </summary>
    public List<(string Call, string? Body)> Sent { get; } = [];

    public IEnumerable<string> Calls => Sent.Select(sent => sent.Call);

    public FakeVirtFusion On(string call, int status, string json = "") =>
        On(call, (request, _) => Task.FromResult(Answer(request, status, json)));

    public FakeVirtFusion On(string call, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
    {
        // The first answer for a call opens its queue and later ones join the back, so a test can
        // script a sequence of reads.
        if (!_answers.TryGetValue(call, out var queue))
        {
            _answers[call] = queue = new();
        }

        queue.Enqueue(answer);
        return this;
    }

    /// <summary>The JSON body of the first request to a call.</summary>
    public JsonElement Body(string call) =>
        JsonDocument.Parse(Sent.First(sent => sent.Call.Split('?')[0] == call).Body!).RootElement;

    /// <summary>
    /// RequestMessage is the request itself, so the answer appears to come from the address asked;
    /// one rule test swaps it to present another origin.
    /// </summary>
    public static HttpResponseMessage Answer(HttpRequestMessage request, int status, string json) =>
        new((HttpStatusCode)status) { RequestMessage = request, Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every request must carry the bearer token of Panel.Connection, or the test fails inside
        // the handler.
        Assert.Equal("Bearer secret", request.Headers.Authorization?.ToString());
        string call = request.Method + " " + request.RequestUri!.AbsoluteUri[Base.Length..];
        Sent.Add((call, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        // A call with no answer set throws, so an unexpected request fails the test; it is still
        // recorded in Sent first.
        var queue = _answers.GetValueOrDefault(call.Split('?')[0]) ?? throw new InvalidOperationException("No answer for " + call);
        // While two or more answers are left, the front one is used up; the last is only peeked
        // and repeats. With On(a) then On(b), the requests get a, b, b, b.
        return await (queue.Count > 1 ? queue.Dequeue() : queue.Peek())(request, ct);
    }
}

/// <summary>The provider as the panel joins it, over a <see cref="FakeVirtFusion"/>, and VirtFusion's JSON.</summary>
internal static class Panel
{
    /// <summary>
    /// A refusal body in VirtFusion's own JSON form, used where the provider should read the status
    /// as a refusal.
    /// </summary>
    public const string Errors = """{"errors":["refused"]}""";

    /// <summary>
    /// Host and port match FakeVirtFusion.Base, and the token is the one SendAsync checks for.
    /// </summary>
    public static readonly PanelServerConnection Connection = new("vf.example.test", 8443, true, "secret");

    /// <summary>
    /// Time defaults to the system clock; tests of deadlines and traffic periods pass a
    /// FakeTimeProvider.
    /// </summary>
    public static VirtFusionProvisioningProvider Provider(FakeVirtFusion fake, TimeProvider? time = null) =>
        new(new ConfigurationBuilder().Build(), NullLogger<VirtFusionProvisioningProvider>.Instance, new Transport(fake), time ?? TimeProvider.System);

    /// <summary>
    /// Service 7 with stored server "12", so account jobs address servers/12.
    /// </summary>
    public static PanelAccountContext Account() => new(Connection, new PanelService(7, "12"));

    /// <summary>
    /// The space before the last brace keeps it apart from the }} that closes the interpolation.
    /// </summary>
    public static string Data(string item) => $$"""{"data":{{item}} }""";

    public static string Items(params string[] items) => $$"""{"data":[{{string.Join(",", items)}}]}""";

    /// <summary>
    /// total is always 450, which the connection test reads back as the server count.
    /// </summary>
    public static string Page(int current, int last, params string[] items) =>
        $$"""{"current_page":{{current}},"last_page":{{last}},"total":450,"data":[{{string.Join(",", items)}}]}""";

    /// <summary>
    /// When password is given, it is added as settings.decryptedPassword; otherwise the JSON has no
    /// password at all.
    /// </summary>
    public static string Server(int id = 12, string name = "web1", string state = "complete", bool suspended = false, string? password = null) =>
        $$"""
        {"id":{{id}},"ownerId":3,"name":"{{name}}","state":"{{state}}","suspended":{{(suspended ? "true" : "false")}},
         "hypervisor":{"id":4,"groupId":1},
         "settings":{"resources":{"memory":1024,"storage":25,"cpuCores":1}{{(password is null ? "" : $",\"decryptedPassword\":\"{password}\"")}} },
         "network":{"interfaces":[{"ipv4":[{"address":"192.0.2.10"}]}]} }
        """;

    public static string Package(int id, bool enabled) =>
        $$"""{"id":{{id}},"name":"Small","enabled":{{(enabled ? "true" : "false")}},"memory":1024,"primaryStorage":25,"cpuCores":1}""";

    public static string Group(int id, bool enabled) =>
        $$"""{"id":{{id}},"name":"London","enabled":{{(enabled ? "true" : "false")}},"default":true}""";

    public static string User(params string[] relations) =>
        $$"""{"id":3,"name":"Ann","email":"ann@example.org","relationStrings":[{{string.Join(",", relations.Select(r => $"\"{r}\""))}}]}""";

    private sealed class Transport(FakeVirtFusion fake) : IPanelTransport
    {
        /// <summary>
        /// disposeHandler false keeps the shared fake alive when the provider disposes a client.
        /// </summary>
        public HttpClient CreateClient(PanelServerConnection connection) => new(fake, disposeHandler: false);
    }
}
