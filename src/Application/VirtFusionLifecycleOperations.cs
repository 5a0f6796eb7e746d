using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>
/// The VirtFusion lifecycle operations: termination, rebuild, package change and root password reset.
/// </summary>
internal sealed class VirtFusionLifecycleOperations
{
    private readonly ILogger _logger;

    public VirtFusionLifecycleOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<PanelActionResult> TerminateAsync(
        IVirtFusionApi api,
        PanelService service,
        CancellationToken ct)
    {
        // The service may never have reached VirtFusion at all, if its provisioning failed part
        // way through. With nothing stored there is nothing on VirtFusion's side either, and
        // there is no call to make; the action is already in effect.
        if (!VirtFusionReferences.TryParse(service.ProvisioningRef, out var serverId))
        {
            return PanelActionResult.AlreadyDone();
        }

        // The server is not loaded first, so deletion is attempted whatever its suspended or built
        // state, and only VirtFusion's answer decides the result.
        var result = await api.DeleteServerAsync(serverId, ct);

        switch (result.Failure)
        {
            case VirtFusionFailure.NotFound:
                // Already gone from VirtFusion; the desired state is already reached.
                return PanelActionResult.AlreadyDone();
            case VirtFusionFailure.Locked:
                // The deletion did not go through. Do Not Disturb mode is switched on in
                // VirtFusion's own panel and cannot be switched off from here. Retrying can never
                // succeed before VirtFusion's own panel switches it off; say that up front instead
                // of retrying.
                _logger.LogWarning(
                    "VirtFusion refused to delete server {ServerId} of service {ServiceId}: Do Not Disturb mode is on.",
                    serverId,
                    service.ServiceId);
                return PanelActionResult.Refused(PanelRefusalReason.Locked);
            case null:
                _logger.LogInformation(
                    "VirtFusion server {ServerId} of service {ServiceId} deleted.",
                    serverId,
                    service.ServiceId);
                return PanelActionResult.Done();
            // Any other failure of the delete call becomes a refusal through the shared mapping.
            default:
                return PanelActionResult.Refused(VirtFusionErrors.ToRefusal(result.Failure.Value));
        }
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> RebuildAsync(
        IVirtFusionApi api,
        VirtualServerRebuildContext context,
        CancellationToken ct)
    {
        // Rebuild is not offered through VirtFusion. The server is still looked up first, so a
        // missing or unreachable server is reported as such.
        var server = await VirtFusionServerAccess.LoadAsync(api, context.Service, ct);

        return server.Failure != null
            ? VirtFusionServerAccess.ValueFor<VirtualServerRootPassword>(server.Failure.Value)
            : ValueResult<VirtualServerRootPassword, PanelRefusalReason>.NotSupported();
    }

    public async Task<PanelActionResult> ChangePlanAsync(
        IVirtFusionApi api,
        PanelChangePackageContext context,
        CancellationToken ct)
    {
        // The checks run in this order: load failure, suspension, the built check, package checks,
        // then the change call. A suspended server is therefore answered as suspended before the
        // package is validated.
        var loaded = await VirtFusionServerAccess.LoadAsync(api, context.Service, ct);

        if (loaded.Failure is { } loadFailure)
        {
            return VirtFusionServerAccess.ActionFor(loadFailure);
        }

        // This is non-null here because a load failure has already returned.
        var server = loaded.Value!;

        // A package change on a suspended server is answered here with a message that names
        // the real state.
        if (server.Suspended)
        {
            return VirtFusionServerAccess.Suspended();
        }

        VirtFusionServerAccess.RequireBuilt(server);

        // The package names VirtFusion's own package by its numeric identifier, so it is read
        // back as a number here.
        if (!VirtFusionReferences.TryParse(context.Package.Name, out var packageId))
        {
            // A package name that is not a number is refused as not permitted before VirtFusion's
            // package list is fetched.
            return PanelActionResult.Refused(PanelRefusalReason.NotPermitted);
        }

        // Only a package that exists and is enabled is accepted as a target.
        var packages = await api.ListPackagesAsync(ct);

        if (packages.Failure is { } packageFailure)
        {
            return PanelActionResult.Refused(VirtFusionErrors.ToRefusal(packageFailure));
        }

        // An empty list, or a match that is disabled, leaves no target, so the change is refused
        // rather than sent.
        var targetExists = packages.Value!.Any(package => package.Id == packageId && package.Enabled);

        if (!targetExists)
        {
            return PanelActionResult.Refused(PanelRefusalReason.NotPermitted);
        }

        var result = await api.ChangePackageAsync(server.Id, packageId, ct);

        switch (result.Failure)
        {
            // A Locked answer to the change call (Do Not Disturb mode on) is a Locked refusal, as
            // for termination; the server is not suspended.
            case VirtFusionFailure.Locked:
                return PanelActionResult.Refused(PanelRefusalReason.Locked);
            case null:
                _logger.LogInformation(
                    "VirtFusion server {ServerId} of service {ServiceId} moved to package {PackageId}.",
                    server.Id,
                    context.Service.ServiceId,
                    packageId);
                return PanelActionResult.Done();
            default:
                return VirtFusionServerAccess.ActionFor(result.Failure.Value);
        }
    }

    public async Task<ValueResult<VirtualServerRootPassword, PanelRefusalReason>> ResetRootPasswordAsync(
        IVirtFusionApi api,
        PanelChangePasswordContext context,
        CancellationToken ct)
    {
        // This uses the same order as the package change: load failure, suspension, the built
        // check, then the reset call.
        var loaded = await VirtFusionServerAccess.LoadAsync(api, context.Service, ct);

        if (loaded.Failure is { } loadFailure)
        {
            return VirtFusionServerAccess.ValueFor<VirtualServerRootPassword>(loadFailure);
        }

        var server = loaded.Value!;

        if (server.Suspended)
        {
            return VirtFusionServerAccess.Suspended<VirtualServerRootPassword>();
        }

        VirtFusionServerAccess.RequireBuilt(server);

        var result = await api.ResetRootPasswordAsync(server.Id, ct);

        switch (result.Failure)
        {
            case VirtFusionFailure.Locked:
                // A Locked answer is thrown as a busy error, so it leaves this method as an
                // exception instead of a result.
                throw VirtFusionServerAccess.Busy("root password reset");
            case null:
                _logger.LogInformation(
                    "VirtFusion root password reset queued for server {ServerId} of service {ServiceId}.",
                    server.Id,
                    context.Service.ServiceId);
                // The returned value is passed back as the root password. The log line above
                // records only identifiers, never the password.
                return ValueResult<VirtualServerRootPassword, PanelRefusalReason>
                    .Done(new VirtualServerRootPassword(result.Value!.Value));
            default:
                return VirtFusionServerAccess.ValueFor<VirtualServerRootPassword>(result.Failure.Value);
        }
    }
}
