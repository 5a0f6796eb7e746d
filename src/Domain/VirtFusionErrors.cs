using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>How VirtFusion's failing answers are read, and what the panel is told of them.</summary>
public static class VirtFusionErrors
{
    /// <summary>
    /// The refusal a failing status names. 401 always does, since VirtFusion sends it with an empty
    /// body; the others only in VirtFusion's own error form, so that a proxy's 404 page never
    /// passes for a missing server.
    /// </summary>
    public static VirtFusionFailure? Classify(HttpStatusCode status, bool vendorError) =>
        status == HttpStatusCode.Unauthorized
            ? VirtFusionFailure.AccessDenied
            : !vendorError
                ? null
                : status switch
                {
                    HttpStatusCode.Forbidden => VirtFusionFailure.AccessDenied,
                    HttpStatusCode.NotFound => VirtFusionFailure.NotFound,
                    HttpStatusCode.Conflict => VirtFusionFailure.Conflict,
                    HttpStatusCode.UnprocessableEntity => VirtFusionFailure.Rejected,
                    HttpStatusCode.Locked => VirtFusionFailure.Locked,
                    _ => null,
                };

    /// <summary>The kind of problem a failing status is, where it names no refusal.</summary>
    public static VirtFusionApiFailureKind KindOf(HttpStatusCode status) => status switch
    {
        HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => VirtFusionApiFailureKind.TimedOut,
        HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable => VirtFusionApiFailureKind.Unreachable,
        _ => VirtFusionApiFailureKind.Unexpected,
    };

    /// <summary>What the panel is told of a refusal.</summary>
    public static PanelRefusalReason ToRefusal(VirtFusionFailure failure) => failure switch
    {
        VirtFusionFailure.AccessDenied => PanelRefusalReason.NotPermitted,
        VirtFusionFailure.NotFound or VirtFusionFailure.Conflict => PanelRefusalReason.InvalidRequest,
        VirtFusionFailure.Rejected => PanelRefusalReason.InvalidInput,
        VirtFusionFailure.Locked => PanelRefusalReason.Locked,
        _ => throw new ArgumentOutOfRangeException(nameof(failure), failure, "Unknown failure."),
    };
}
