using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>
/// What the read paths and the acting paths share: reading the stored VirtFusion server a service
/// is set up on, and turning a VirtFusion failure into the outcome a panel hands back. The two
/// statements of a failure differ only in the shape of the result they answer.
/// </summary>
internal static class VirtFusionServerAccess
{
    /// <summary>The stored server a service is set up on, read live from VirtFusion.</summary>
    public static Task<VirtFusionResult<VirtFusionServer>> LoadAsync(
        IVirtFusionApi api, PanelService service, CancellationToken ct)
    {
        // A ProvisioningRef that does not parse counts as NotFound without calling VirtFusion, so
        // callers treat it the same as a missing server.
        return VirtFusionReferences.TryParse(service.ProvisioningRef, out int id)
            ? api.GetServerAsync(id, ct)
            : Task.FromResult(VirtFusionResult<VirtFusionServer>.Fail(
                VirtFusionFailure.NotFound));
    }

    /// <summary>
    /// NotFound keeps its own outcome, distinct from a refusal. Every other failure goes through
    /// the shared refusal mapping.
    /// </summary>
    public static PanelActionResult ActionFor(VirtFusionFailure failure)
    {
        return failure == VirtFusionFailure.NotFound
            ? PanelActionResult.NotFound()
            : PanelActionResult.Refused(VirtFusionErrors.ToRefusal(failure));
    }

    /// <summary>The value- bearing counterpart of <see cref="ActionFor"/>.</summary>
    public static ValueResult<T, PanelRefusalReason> ValueFor<T>(
        VirtFusionFailure failure) where T : class
    {
        return failure == VirtFusionFailure.NotFound
            ? ValueResult<T, PanelRefusalReason>.NotFound()
            : ValueResult<T, PanelRefusalReason>
                .Refused(VirtFusionErrors.ToRefusal(failure));
    }

    /// <summary>A suspended server refused, for an action a suspended server is not due.</summary>
    public static PanelActionResult Suspended()
    {
        // A suspended server answers ServiceInactive in both result shapes.
        return PanelActionResult.Refused(PanelRefusalReason.ServiceInactive);
    }

    /// <summary>The value- bearing counterpart of <see cref="Suspended"/>.</summary>
    public static ValueResult<T, PanelRefusalReason> Suspended<T>() where T : class
    {
        return ValueResult<T, PanelRefusalReason>
            .Refused(PanelRefusalReason.ServiceInactive);
    }

    /// <summary>The failure for an operation refused while the server has tasks pending in its queue.</summary>
    public static VirtFusionApiException Busy(string operation)
    {
        // The exception is returned, not thrown, so the caller decides where to throw it. It uses
        // the same Unsettled kind as RequireBuilt.
        return new VirtFusionApiException(
            VirtFusionApiFailureKind.Unsettled,
            $"{operation}: the server has tasks pending in its queue");
    }

    /// <summary>Throws while the server's build has not run at all.</summary>
    public static void RequireBuilt(VirtFusionServer server)
    {
        // Only a server awaiting its build throws. A suspended server passes this check.
        if (server.IsAwaitingBuild)
        {
            throw new VirtFusionApiException(
                VirtFusionApiFailureKind.Unsettled,
                "the server has not been built yet");
        }
    }
}
