/*
 * Exposes VirtFusion virtual-server operations (create, power, lifecycle, reads, catalogs and
 * account listing) through the host's provisioning interfaces, funnelling every call through one
 * private helper. Each public method passes the context's server connection, a fallback result and
 * a lambda to OnServerAsync. That helper builds an endpoint from the connection and, if one is
 * produced, creates a fresh HTTP client and API client for that call. The four operation objects
 * are built once in the constructor and shared by all calls; they get the per-call API client as
 * an argument and hold no endpoint themselves.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>
///     VirtFusion adapter behind the typed host provisioning operations.
///     Every operation resolves the single server attached to the supplied context, builds
///     an isolated API client, and runs one typed round-trip. Strictly per-server: there is
///     no process-global endpoint or credential — it all comes from the per-server
///     configuration of the supplied connection. A missing or incomplete endpoint surfaces
///     an explicit denied result without any request being sent.
/// </summary>
public sealed class VirtFusionProvisioningProvider : ProvisioningProviderBase,
    IVirtualServerListPlugin,
    IVirtualServerPlugin,
    IProvisioningPlugin,
    IVirtualServerLocationPlugin,
    IVirtualServerPowerOffPlugin
{
    /// <summary>Stable provider identifier.</summary>
    public const string PluginId = "virtfusion";

    /// <summary>
    /// Clock handed to the read operations and to every API client built in OnServerAsync; the host
    /// constructor supplies TimeProvider.System.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Produces one HttpClient per operation from the server connection, and only after an endpoint
    /// has been resolved.
    /// </summary>
    private readonly IPanelTransport _transport;
    private readonly VirtFusionCreateOperations _create;
    private readonly VirtFusionPowerOperations _power;
    private readonly VirtFusionLifecycleOperations _lifecycle;
    private readonly VirtFusionReadOperations _reads;

    /// <summary>Host constructor.</summary>
    public VirtFusionProvisioningProvider(
        IConfiguration configuration,
        ILogger<VirtFusionProvisioningProvider> logger,
        IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>Test seam: pins the tracking-deadline clock to a virtual source.</summary>
    internal VirtFusionProvisioningProvider(
        IConfiguration configuration,
        ILogger<VirtFusionProvisioningProvider> logger,
        IPanelTransport transport,
        TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
        // Power and lifecycle operations receive only the logger, and reads also receive the
        // clock, so they can be shared across servers; the target server comes solely from the API
        // client passed to each call.
        _create = new VirtFusionCreateOperations(logger);
        _power = new VirtFusionPowerOperations(logger);
        _lifecycle = new VirtFusionLifecycleOperations(logger);
        _reads = new VirtFusionReadOperations(time, logger);
    }

    /// <summary>
    /// The hypervisor group and IPv4 address settings are read from the provider configuration on
    /// every create call, not from the server connection, and go to the create step with the full
    /// context.
    /// </summary>
    public Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateServerAsync(
        VirtualServerCreateContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<VirtualServerInstance>(),
            api => _create.CreateAsync(api, context,
                GetConfig("hypervisorGroup"),
                GetConfig("ipv4Addresses"), ct));

    /// <summary>
    /// Start, stop, power-off, reboot, suspend and unsuspend forward only context.Service to the
    /// power operations, along with the per-call API client.
    /// </summary>
    public Task<PanelActionResult> StartServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.StartAsync(api, context.Service, ct));

    public Task<PanelActionResult> StopServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.StopAsync(api, context.Service, ct));

    public Task<PanelActionResult> PowerOffServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.PowerOffAsync(api, context.Service, ct));

    public Task<PanelActionResult> RebootServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.RebootAsync(api, context.Service, ct));

    /// <summary>
    /// Although this takes a PanelSuspendContext, only its Service is passed on, the same as the
    /// plain power actions.
    /// </summary>
    public Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.SuspendAsync(api, context.Service, ct));

    public Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _power.UnsuspendAsync(api, context.Service, ct));

    /// <summary>
    /// Termination goes to the lifecycle group rather than the power group and, like the power
    /// actions, forwards only the service.
    /// </summary>
    public Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _lifecycle.TerminateAsync(api, context.Service, ct));

    /// <summary>
    /// Rebuild and root-password reset pass the whole context to the lifecycle group and return the
    /// resulting root password as a value result.
    /// </summary>
    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildServerAsync(
        VirtualServerRebuildContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.RebuildAsync(api, context, ct));

    public Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct)
        => OnServerAsync(context.Server, DeniedAction(),
            api => _lifecycle.ChangePlanAsync(api, context, ct));

    public Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        PanelChangePasswordContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<VirtualServerRootPassword>(),
            api => _lifecycle.ResetRootPasswordAsync(api, context, ct));

    /// <summary>
    /// Console session and usage are read through the reads group, which is the one built with the
    /// clock.
    /// </summary>
    public Task<ValueResult<VirtualServerConsole, PanelRefusalReason>> CreateConsoleSessionAsync(
        PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<VirtualServerConsole>(),
            api => _reads.ConsoleAsync(api, context.Service, ct));

    public Task<ValueResult<VirtualServerUsage, PanelRefusalReason>> GetServerUsageAsync(
        PanelAccountContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<VirtualServerUsage>(),
            api => _reads.UsageAsync(api, context.Service, ct));

    /// <summary>
    /// Image, plan and location catalogs use the context only to pick the server; nothing else from
    /// it reaches the API call.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>> ListImagesAsync(
        VirtualServerCatalogContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<IReadOnlyList<VirtualServerImage>>(),
            api => _reads.ListImagesAsync(api, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>> ListPlansAsync(
        VirtualServerCatalogContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<IReadOnlyList<VirtualServerPlan>>(),
            api => _reads.ListPlansAsync(api, ct));

    public Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>> ListLocationsAsync(
        VirtualServerCatalogContext context, CancellationToken ct)
        => OnServerAsync(context.Server, Denied<IReadOnlyList<VirtualServerLocation>>(),
            api => _reads.ListLocationsAsync(api, ct));

    /// <summary>
    /// When no endpoint can be built, the connection test reports AuthenticationFailed instead of
    /// the PluginNotConfigured refusal the other operations use.
    /// </summary>
    public Task<PanelConnectionTestResult> TestServerConnectionAsync(
        PanelTestConnectionContext context, CancellationToken ct)
        => OnServerAsync(context.Server,
            PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed),
            api => _reads.TestConnectionAsync(api, ct));

    /// <summary>
    /// The context's cursor is forwarded for paging; with no usable endpoint the list result is
    /// refused with PluginNotConfigured.
    /// </summary>
    public Task<PanelAccountListResult> ListServersAsync(
        PanelListAccountsContext context, CancellationToken ct)
        => OnServerAsync(context.Server,
            PanelAccountListResult.Refused(PanelRefusalReason.PluginNotConfigured),
            api => _reads.ListServersAsync(api, context.Cursor, ct));

    /// <summary>
    /// Shared fallback for every operation that returns a plain action result.
    /// </summary>
    private static PanelActionResult DeniedAction()
        => PanelActionResult.Refused(PanelRefusalReason.PluginNotConfigured);

    /// <summary>
    /// Generic fallback for value-returning operations; T is limited to reference types here.
    /// </summary>
    private static ValueResult<T, PanelRefusalReason> Denied<T>() where T : class
        => ValueResult<T, PanelRefusalReason>.Refused(PanelRefusalReason.PluginNotConfigured);

    /// <summary>
    ///     Resolves the endpoint attached to the supplied connection and runs the
    ///     operation against an isolated HTTP client for that single round-trip. A
    ///     missing or incomplete endpoint yields the refusal sentinel without any
    ///     network call.
    /// </summary>
    private Task<TResult> OnServerAsync<TResult>(
        PanelServerConnection? server,
        TResult unusable,
        Func<IVirtFusionApi, Task<TResult>> run)
    {
        // A null endpoint marks the connection as unusable and is the only check made before any
        // network work.
        VirtFusionEndpoint? endpoint = VirtFusionEndpoint.TryCreate(server);
        if (endpoint == null)
        {
            // Returns an already-completed task holding the fallback, so neither the transport nor
            // an API client is touched.
            return Task.FromResult(unusable);
        }

        // The client is created per call, so no HTTP client or credentials are kept between
        // operations or servers.
        HttpClient client = _transport.CreateClient(server);
        // The operation's task is returned without awaiting and with no try/catch, so exceptions
        // from the transport, the client constructor or the start of run reach the caller directly
        // rather than becoming a refusal.
        return run(new VirtFusionApiClient(client, endpoint, _time, Logger, VirtFusionLimits.Default));
    }
}
