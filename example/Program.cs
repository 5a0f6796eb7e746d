// The panel's part, and no more: creates the VirtFusion provider as the panel does, builds the
// context of one job from key=value arguments, runs the job through the SDK interface that
// declares it and prints the result as JSON on stdout. Logs go to stderr.
// Usage: dotnet run --project example -- JOB key=value...
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application;

// Turns a command line into one call on the provider. The first argument names the job. Every
// later key=value pair fills both the lookup used for the context records and the configuration
// the provider reads. One PanelServerConnection and one PanelService are shared by all contexts,
// and a single provider object serves every job, seen through whichever interface declares it. The
// exit code is 2 when no job is named and 0 once a result is printed; an unknown job throws
// ArgumentException instead.
if (args.Length == 0)
{
    Console.Error.WriteLine(
        "usage: JOB key=value...  (JOB: create start stop poweroff reboot suspend unsuspend terminate rebuild " +
        "change-plan reset-password console usage images plans locations test-connection list)");
    return 2;
}

// Skip(1) leaves out the job name. Splitting at the first '=' keeps any later ones in the value,
// so token=a=b gives the key token the value a=b. A word with no '=' maps to an empty string, and
// a key given twice makes ToDictionary throw.
Dictionary<string, string?> values = args.Skip(1)
    .Select(pair => pair.Split('=', 2))
    .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
// Null means the key was not passed at all, while a bare key gives an empty string.
string? Get(string key) => values.GetValueOrDefault(key);

// The plug-in's own settings (hypervisorGroup, ipv4Addresses) reach it through this configuration.
IConfiguration configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
using ILoggerFactory logs = LoggerFactory.Create(
    logging => logging.AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace));
var provider = new VirtFusionProvisioningProvider(
    configuration, logs.CreateLogger<VirtFusionProvisioningProvider>(), new ExampleTransport());

// A port that is not a whole number throws FormatException here. Secure stays true unless its
// value is exactly false or 0, so both secure=False and no secure argument give a secure
// connection.
var server = new PanelServerConnection(
    Get("host"),
    Get("port") is { } port ? int.Parse(port, CultureInfo.InvariantCulture) : null,
    Get("secure") is not ("false" or "0"),
    Get("token"));
// With no service argument the service id is 1.
var service = new PanelService(int.Parse(Get("service") ?? "1", CultureInfo.InvariantCulture), Get("ref"));
var account = new PanelAccountContext(server, service);
var catalog = new VirtualServerCatalogContext(server);
IVirtualServerPlugin servers = provider;
IProvisioningPlugin accounts = provider;
CancellationToken ct = CancellationToken.None;

// The optional jobs cast the provider to their own interface, which throws InvalidCastException if
// the provider lacks it. For create, a missing client, name, plan or image becomes an empty
// string, and the plan carries only its name with no sizes.
object result = args[0] switch
{
    "create" => await servers.CreateServerAsync(
        new VirtualServerCreateContext(
            server,
            service,
            new PanelClientRef(Get("client") ?? "", Get("clientname"), Get("email")),
            Get("name") ?? "",
            new VirtualServerPlan(Get("plan") ?? "", null, null, null),
            Get("image") ?? "",
            Get("location"),
            Get("sshkey")),
        ct),
    "start" => await servers.StartServerAsync(account, ct),
    "stop" => await servers.StopServerAsync(account, ct),
    "poweroff" => await ((IVirtualServerPowerOffPlugin)provider).PowerOffServerAsync(account, ct),
    "reboot" => await servers.RebootServerAsync(account, ct),
    "suspend" => await accounts.SuspendServerAsync(new PanelSuspendContext(server, service), ct),
    "unsuspend" => await accounts.UnsuspendServerAsync(account, ct),
    "terminate" => await accounts.TerminateServerAsync(new PanelTerminateContext(server, service), ct),
    "rebuild" => await servers.RebuildServerAsync(new VirtualServerRebuildContext(server, service), ct),
    "change-plan" => await accounts.ChangePlanAsync(
        new PanelChangePackageContext(server, service, new PanelPackage(Get("package") ?? "")), ct),
    "reset-password" => await servers.ResetRootPasswordAsync(new PanelChangePasswordContext(server, service), ct),
    "console" => await servers.CreateConsoleSessionAsync(account, ct),
    "usage" => await servers.GetServerUsageAsync(account, ct),
    "images" => await servers.ListImagesAsync(catalog, ct),
    "plans" => await servers.ListPlansAsync(catalog, ct),
    "locations" => await ((IVirtualServerLocationPlugin)provider).ListLocationsAsync(catalog, ct),
    "test-connection" => await accounts.TestServerConnectionAsync(new PanelTestConnectionContext(server), ct),
    "list" => await ((IVirtualServerListPlugin)provider).ListServersAsync(new PanelListAccountsContext(server, Get("cursor")), ct),
    _ => throw new ArgumentException($"Unknown job '{args[0]}'."),
};

// The converter writes enum members by name rather than by number.
Console.WriteLine(JsonSerializer.Serialize(
    result, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } }));
return 0;

/// <summary>The panel's transport: one plain HttpClient per connection.</summary>
internal sealed class ExampleTransport : IPanelTransport
{
    /// <summary>
    /// The connection argument is not read: each call returns a new HttpClient with default
    /// settings.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection connection) => new();
}
