namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

/// <summary>The reasons VirtFusion names when it refuses a request.</summary>
public enum VirtFusionFailure
{
    /// <summary>The record named in the path does not exist.</summary>
    NotFound,

    /// <summary>The token is refused, or lacks the permission.</summary>
    AccessDenied,

    /// <summary>The request conflicts with the record's current state.</summary>
    Conflict,

    /// <summary>The request did not pass validation.</summary>
    Rejected,

    /// <summary>The record is locked against changes.</summary>
    Locked,
}
