/*
 * Each public operation resolves the service to a VirtFusion server through
 * VirtFusionServerAccess.LoadAsync, maps a lookup failure through ActionFor, and then checks the
 * server's Suspended flag before making any API call. Start, both stop variants and reboot share
 * QueueAsync, which checks that the server is built, sends one power action and maps the answer.
 * Suspend and unsuspend call their own endpoints and treat the requested state as already reached
 * when the flag already matches it. A Locked answer is thrown as the exception that Busy builds,
 * not returned as a refusal. An unsuspend Conflict is settled by reloading the server.
 */
using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>The VirtFusion power and suspend operations: boot, both stop variants, reboot, and the suspend pair.</summary>
internal sealed class VirtFusionPowerOperations
{
    /// <summary>
    /// Used only for the information entries written after VirtFusion accepts a request; refusals
    /// and failures are not logged here.
    /// </summary>
    private readonly ILogger _logger;

    public VirtFusionPowerOperations(ILogger logger)
    {
        _logger = logger;
    }

    public async Task<PanelActionResult> StartAsync(
        IVirtFusionApi api,
        PanelService service,
        CancellationToken ct)
    {
        // Any lookup failure becomes the panel result through ActionFor, so no power request is
        // sent for a server that could not be resolved.
        var resolution = await VirtFusionServerAccess.LoadAsync(api, service, ct);

        if (resolution.Failure is { } failure)
        {
            return VirtFusionServerAccess.ActionFor(failure);
        }

        var server = resolution.Value!;

        // A suspended server is not switched back on from here; the refusal is decided before
        // any power step.
        if (server.Suspended)
        {
            return VirtFusionServerAccess.Suspended();
        }

        // A Boot request reaches QueueAsync only for a server that is not suspended; QueueAsync
        // still checks that the server is built.
        return await QueueAsync(api, service, server, VirtFusionPowerAction.Boot, ct);
    }

    /// <summary>
    /// Shutdown and PowerOff share StopWithAsync, which differs from StartAsync only in returning
    /// AlreadyDone, not a suspension refusal, for a suspended server.
    /// </summary>
    public Task<PanelActionResult> StopAsync(IVirtFusionApi api, PanelService service, CancellationToken ct)
    {
        return StopWithAsync(api, service, VirtFusionPowerAction.Shutdown, ct);
    }

    public Task<PanelActionResult> PowerOffAsync(IVirtFusionApi api, PanelService service, CancellationToken ct)
    {
        return StopWithAsync(api, service, VirtFusionPowerAction.PowerOff, ct);
    }

    private async Task<PanelActionResult> StopWithAsync(
        IVirtFusionApi api,
        PanelService service,
        VirtFusionPowerAction action,
        CancellationToken ct)
    {
        var resolution = await VirtFusionServerAccess.LoadAsync(api, service, ct);

        if (resolution.Failure is { } failure)
        {
            return VirtFusionServerAccess.ActionFor(failure);
        }

        var server = resolution.Value!;

        // A suspended server is treated as already stopped.
        if (server.Suspended)
        {
            // No API call is made here, so repeating a stop on a suspended server keeps giving
            // AlreadyDone.
            return PanelActionResult.AlreadyDone();
        }

        return await QueueAsync(api, service, server, action, ct);
    }

    public async Task<PanelActionResult> RebootAsync(
        IVirtFusionApi api,
        PanelService service,
        CancellationToken ct)
    {
        var resolution = await VirtFusionServerAccess.LoadAsync(api, service, ct);

        if (resolution.Failure is { } failure)
        {
            return VirtFusionServerAccess.ActionFor(failure);
        }

        var server = resolution.Value!;

        // A suspended server is not rebooted; the suspension is reported instead.
        if (server.Suspended)
        {
            return VirtFusionServerAccess.Suspended();
        }

        return await QueueAsync(api, service, server, VirtFusionPowerAction.Restart, ct);
    }

    public async Task<PanelActionResult> SuspendAsync(
        IVirtFusionApi api,
        PanelService service,
        CancellationToken ct)
    {
        var resolution = await VirtFusionServerAccess.LoadAsync(api, service, ct);

        if (resolution.Failure is { } failure)
        {
            return VirtFusionServerAccess.ActionFor(failure);
        }

        var server = resolution.Value!;

        // With the flag already set, the request ends without an API call; repeated suspend
        // requests are idempotent.
        if (server.Suspended)
        {
            return PanelActionResult.AlreadyDone();
        }

        var result = await api.SuspendServerAsync(server.Id, ct);

        switch (result.Failure)
        {
            case VirtFusionFailure.Conflict:
                // The server is already suspended; the desired state is already in effect.
                return PanelActionResult.AlreadyDone();
            case VirtFusionFailure.Locked:
                // Busy labels the exception with the operation name, so the caller sees which step
                // VirtFusion held back.
                throw VirtFusionServerAccess.Busy("suspend");
            case null:
                _logger.LogInformation(
                    "VirtFusion server {ServerId} of service {ServiceId} suspended.",
                    server.Id,
                    service.ServiceId);
                return PanelActionResult.Done();
            default:
                return VirtFusionServerAccess.ActionFor(result.Failure.Value);
        }
    }

    public async Task<PanelActionResult> UnsuspendAsync(
        IVirtFusionApi api,
        PanelService service,
        CancellationToken ct)
    {
        var resolution = await VirtFusionServerAccess.LoadAsync(api, service, ct);

        if (resolution.Failure is { } failure)
        {
            return VirtFusionServerAccess.ActionFor(failure);
        }

        var server = resolution.Value!;

        // This mirrors the suspend check: a server that is not suspended needs no unsuspend call.
        if (!server.Suspended)
        {
            return PanelActionResult.AlreadyDone();
        }

        var result = await api.UnsuspendServerAsync(server.Id, ct);

        switch (result.Failure)
        {
            case VirtFusionFailure.Conflict:
                // A Conflict is not taken as success on trust; the server's current state is read
                // again to decide the outcome.
                return await AfterUnsuspendConflictAsync(api, server.Id, ct);
            case VirtFusionFailure.Locked:
                throw VirtFusionServerAccess.Busy("unsuspend");
            case null:
                _logger.LogInformation(
                    "VirtFusion server {ServerId} of service {ServiceId} unsuspended.",
                    server.Id,
                    service.ServiceId);
                return PanelActionResult.Done();
            default:
                return VirtFusionServerAccess.ActionFor(result.Failure.Value);
        }
    }

    /// <summary>
    /// Reloads the server by its id after an unsuspend Conflict. A failed reload is mapped through
    /// ActionFor. A cleared Suspended flag gives AlreadyDone: for example, Conflict followed by a
    /// reload showing Suspended false ends as AlreadyDone. A flag that is still set throws a
    /// VirtFusionApiException of kind Unsettled, because the server is still suspended and the
    /// outcome cannot be reported as done.
    /// </summary>
    private static async Task<PanelActionResult> AfterUnsuspendConflictAsync(
        IVirtFusionApi api,
        int serverId,
        CancellationToken ct)
    {
        var resolution = await api.GetServerAsync(serverId, ct);

        if (resolution.Failure is { } refresh)
        {
            return VirtFusionServerAccess.ActionFor(refresh);
        }

        if (!resolution.Value!.Suspended)
        {
            return PanelActionResult.AlreadyDone();
        }

        throw new VirtFusionApiException(
            VirtFusionApiFailureKind.Unsettled,
            "unsuspend: a suspension of the server is still scheduled");
    }

    /// <summary>
    /// Every caller has already ruled out a suspended server. A suspended server therefore gets its
    /// suspension result before RequireBuilt runs, whether or not it is built.
    /// </summary>
    private async Task<PanelActionResult> QueueAsync(
        IVirtFusionApi api,
        PanelService service,
        VirtFusionServer server,
        VirtFusionPowerAction action,
        CancellationToken ct)
    {
        VirtFusionServerAccess.RequireBuilt(server);

        var result = await api.PowerAsync(server.Id, action, ct);

        switch (result.Failure)
        {
            case VirtFusionFailure.Locked:
                // The same Busy exception covers all four power actions, so its label does not
                // tell boot from shutdown, power off or restart.
                throw VirtFusionServerAccess.Busy("power action");
            case null:
                // A successful answer is logged as queued, since the call returns once VirtFusion
                // has accepted the action.
                _logger.LogInformation(
                    "VirtFusion {Action} queued for server {ServerId} of service {ServiceId}.",
                    action,
                    server.Id,
                    service.ServiceId);
                return PanelActionResult.Done();
            default:
                return VirtFusionServerAccess.ActionFor(result.Failure.Value);
        }
    }
}
