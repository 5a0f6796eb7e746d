/*
 * Answers the read requests a panel makes of VirtFusion: a service's usage and console link, the
 * catalogues of templates, packages and hypervisor groups, one page of servers, and a connection
 * test. The per-service paths first load the server through VirtFusionServerAccess.LoadAsync and
 * make further API calls only once that succeeds. Each VirtFusionFailure is turned into a
 * not-found or refusal outcome, either by VirtFusionServerAccess or by VirtFusionErrors.ToRefusal.
 * The API client is passed in on each call, and the class keeps only a clock and a logger, so no
 * state carries over between calls.
 */
using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>
/// The VirtFusion read paths: usage, the console sign-in link, the catalogue and the server
/// list. Mutating a server is not among them.
/// </summary>
internal sealed class VirtFusionReadOperations
{
    /// <summary>
    /// Gives the current time to UsageAsync, which uses it both to pick the traffic period and to
    /// stamp the reading.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Used only by ConsoleAsync, to log the refusal when the owner has no relation string of this
    /// plugin.
    /// </summary>
    private readonly ILogger _logger;

    public VirtFusionReadOperations(TimeProvider time, ILogger logger)
    {
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// How much a server has used: its power state where it is suspended or awaiting its build,
    /// its traffic in the current period against its allowance in bytes, and its configured memory
    /// and storage. No CPU figure is reported.
    /// </summary>
    public async Task<ValueResult<VirtualServerUsage, PanelRefusalReason>>
        UsageAsync(IVirtFusionApi api, PanelService service, CancellationToken ct)
    {
        // A provisioning reference that does not parse comes back as NotFound without any API
        // call.
        VirtFusionResult<VirtFusionServer> load =
            await VirtFusionServerAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } loadFailure)
        {
            // NotFound becomes a not-found result, and any other failure becomes a refusal through
            // VirtFusionErrors.ToRefusal.
            return VirtFusionServerAccess.ValueFor<VirtualServerUsage>(loadFailure);
        }

        // Failure was null, so the server is read as present from here on.
        VirtFusionServer server = load.Value!;
        VirtFusionResult<VirtFusionTraffic> traffic =
            await api.GetTrafficAsync(server.Id, ct);
        if (traffic.Failure is { } trafficFailure)
        {
            return VirtFusionServerAccess.ValueFor<VirtualServerUsage>(trafficFailure);
        }

        DateTimeOffset now = _time.GetUtcNow();
        // When no period covers now, this is null, and both the traffic total and the allowance
        // are reported as null.
        VirtFusionTrafficPeriod? period = traffic.Value!.CurrentAt(now);
        // Suspension wins over awaiting build. A built server that is not suspended gets a null
        // power state, not a running one.
        VirtualServerPowerState? power = server.Suspended
            ? VirtualServerPowerState.Suspended
            : server.IsAwaitingBuild ? VirtualServerPowerState.Creating : null;

        // Memory and storage are the configured sizes converted to bytes, not measured use. The
        // allowance is converted with the BytesPerGb that the traffic response carries. The same
        // now that chose the period is the reading time.
        return ValueResult<VirtualServerUsage, PanelRefusalReason>.Done(new VirtualServerUsage(
            power,
            null,
            null,
            VirtFusionSizes.MemoryBytes(server.MemoryMb),
            null,
            VirtFusionSizes.StorageBytes(server.StorageGb),
            period?.TotalBytes,
            period?.AllowanceBytes(traffic.Value.BytesPerGb),
            now));
    }

    /// <summary>
    /// A signed sign-in link a person can open to reach the server's own console, made under the
    /// relation string of this plugin that the server's owner carries. A suspended server is
    /// refused, and so is one whose owner carries no relation string of this plugin.
    /// </summary>
    public async Task<ValueResult<VirtualServerConsole, PanelRefusalReason>>
        ConsoleAsync(IVirtFusionApi api, PanelService service, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionServer> load =
            await VirtFusionServerAccess.LoadAsync(api, service, ct);
        if (load.Failure is { } loadFailure)
        {
            return VirtFusionServerAccess.ValueFor<VirtualServerConsole>(loadFailure);
        }

        VirtFusionServer server = load.Value!;
        // Checked before the owner is fetched, so a suspended server costs one API call only.
        if (server.Suspended)
        {
            return VirtFusionServerAccess.Suspended<VirtualServerConsole>();
        }

        VirtFusionResult<VirtFusionUser> owner =
            await api.GetUserAsync(server.OwnerId, ct);
        if (owner.Failure is { } ownerFailure)
        {
            // The server itself was found, so a missing owner is refused as an invalid request
            // rather than reported as a missing service.
            return ownerFailure == VirtFusionFailure.NotFound
                ? ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.InvalidRequest)
                : ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(ownerFailure));
        }

        // Picks out, from all the owner's relation strings, the one that belongs to this plugin.
        // The login link is made under that string.
        string? relationString = VirtFusionRelations.FindOwn(owner.Value!.RelationStrings);
        if (relationString is null)
        {
            _logger.LogWarning(
                "VirtFusion console for service {ServiceId} refused: the owner of server {ServerId} has no relation string of this plugin.",
                service.ServiceId,
                server.Id);
            return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.InvalidRequest);
        }

        VirtFusionResult<VirtFusionConsoleLink> link =
            await api.CreateLoginLinkAsync(relationString, server.Id, ct);
        if (link.Failure is { } linkFailure)
        {
            // Rejected means VirtFusion declined to issue a link, which is reported as not
            // supported rather than as a refusal.
            switch (linkFailure)
            {
                case VirtFusionFailure.NotFound:
                    return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(PanelRefusalReason.InvalidRequest);
                case VirtFusionFailure.Rejected:
                    return ValueResult<VirtualServerConsole, PanelRefusalReason>.NotSupported();
                default:
                    return ValueResult<VirtualServerConsole, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(linkFailure));
            }
        }

        // The link is handed back as its absolute URI, together with the expiry VirtFusion gave.
        return ValueResult<VirtualServerConsole, PanelRefusalReason>.Done(new VirtualServerConsole(
            link.Value!.Address.AbsoluteUri, link.Value.ExpiresAt));
    }

    /// <summary>The operating systems there are to build a server from, one per template.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>>
        ListImagesAsync(IVirtFusionApi api, CancellationToken ct)
    {
        VirtFusionResult<IReadOnlyList<VirtFusionTemplate>> templates =
            await api.ListTemplatesAsync(ct);
        if (templates.Failure is { } failure)
        {
            return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(failure));
        }

        // DistinctBy keeps the first template for each Id and keeps the order. The result is keyed
        // by ImageId, so two templates with different Ids and the same ImageId both appear.
        return ValueResult<IReadOnlyList<VirtualServerImage>, PanelRefusalReason>.Done(templates.Value!
            .DistinctBy(template => template.Id)
            .Select(template => new VirtualServerImage(template.ImageId, template.Name))
            .ToList());
    }

    /// <summary>The server packages there are to build one from, the enabled ones only.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>>
        ListPlansAsync(IVirtFusionApi api, CancellationToken ct)
    {
        VirtFusionResult<IReadOnlyList<VirtFusionPackage>> packages =
            await api.ListPackagesAsync(ct);
        if (packages.Failure is { } failure)
        {
            return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(failure));
        }

        // Filtering comes before DistinctBy, so a disabled duplicate that comes first cannot hide
        // an enabled package with the same Id. PlanName is the plan's identifier and Name is only
        // its display name.
        return ValueResult<IReadOnlyList<VirtualServerPlan>, PanelRefusalReason>.Done(packages.Value!
            .Where(package => package.Enabled)
            .DistinctBy(package => package.Id)
            .Select(package => new VirtualServerPlan(
                package.PlanName,
                package.CpuCores,
                VirtFusionSizes.MemoryBytes(package.MemoryMb),
                VirtFusionSizes.StorageBytes(package.StorageGb))
            {
                DisplayName = package.Name
            })
            .ToList());
    }

    /// <summary>The hypervisor groups there are to build a server on, the enabled ones only.</summary>
    public async Task<ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>>
        ListLocationsAsync(IVirtFusionApi api, CancellationToken ct)
    {
        VirtFusionResult<IReadOnlyList<VirtFusionHypervisorGroup>> groups =
            await api.ListHypervisorGroupsAsync(ct);
        if (groups.Failure is { } failure)
        {
            return ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(failure));
        }

        // Filtered and deduplicated in the same order as the plans. The location is identified by
        // LocationId, not by the group's Id.
        return ValueResult<IReadOnlyList<VirtualServerLocation>, PanelRefusalReason>.Done(groups.Value!
            .Where(group => group.Enabled)
            .DistinctBy(group => group.Id)
            .Select(group => new VirtualServerLocation(group.LocationId, group.Name))
            .ToList());
    }

    /// <summary>One page of the servers VirtFusion holds.</summary>
    public async Task<PanelAccountListResult> ListServersAsync(
        IVirtFusionApi api, string? cursor, CancellationToken ct)
    {
        // A cursor that cannot be read is refused as an invalid request before any call to
        // VirtFusion.
        if (!VirtFusionPaging.TryReadCursor(cursor, out int page))
        {
            return PanelAccountListResult.Refused(PanelRefusalReason.InvalidRequest);
        }

        VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>> result =
            await api.ListServersAsync(page, ct);
        if (result.Failure is { } failure)
        {
            return PanelAccountListResult.Refused(VirtFusionErrors.ToRefusal(failure));
        }

        // Only two statuses come out: Suspended, or otherwise Active. The next cursor is worked
        // out from the page that was just read.
        return PanelAccountListResult.Page(
            result.Value!.Items
                .Select(server => new PanelAccount(
                    server.Reference,
                    server.Name,
                    server.Suspended
                        ? PanelAccountStatus.Suspended
                        : PanelAccountStatus.Active))
                .ToList(),
            VirtFusionPaging.NextCursor(result.Value));
    }

    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        IVirtFusionApi api, CancellationToken ct)
    {
        // The outer catch turns a VirtFusionApiException thrown by ConnectAsync into Unreachable.
        try
        {
            // Only AccessDenied counts as an authentication failure. Every other failure is
            // reported as unreachable.
            if ((await api.ConnectAsync(ct)).Failure is { } failure)
            {
                return PanelConnectionTestResult.Failed(
                    failure == VirtFusionFailure.AccessDenied
                        ? PanelConnectionOutcome.AuthenticationFailed
                        : PanelConnectionOutcome.Unreachable);
            }

            // The listing only adds a count. If it fails or throws, the connection is still
            // reported as connected, with no count.
            VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>>? listed = null;
            try
            {
                listed = await api.ListServersAsync(VirtFusionPaging.FirstPage, ct);
            }
            catch (VirtFusionApiException)
            {
                // A listing that throws is a failed listing too.
            }
            // Total is preferred. When Total is null, the first page's items are counted instead,
            // so 25 items with no total gives 25 even if more pages exist.
            int? accountCount = listed is { Failure: null }
                ? listed.Value!.Total ?? listed.Value.Items.Count
                : null;
            return PanelConnectionTestResult.Connected(null, accountCount);
        }
        catch (VirtFusionApiException)
        {
            return PanelConnectionTestResult.Failed(
                PanelConnectionOutcome.Unreachable);
        }
    }
}
