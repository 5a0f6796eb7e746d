// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a plug-in declined an operation.</summary>
public enum PanelRefusalReason
{
    PluginNotConfigured,
    ConfigurationInvalid,
    InvalidInput,
    InvalidRequest,
    NotPermitted,
    PlanNotAvailable,
    ImageNotAvailable,
    ServiceInactive,
    Locked,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    AuthenticationFailed,
    Unreachable,
}

/// <summary>A power state a plug-in reports beside a server's usage.</summary>
public enum VirtualServerPowerState
{
    Creating,
    Suspended,
}

/// <summary>The status of an account found on the remote side.</summary>
public enum PanelAccountStatus
{
    Active,
    Suspended,
}

/// <summary>How an operation ended, as the host reads it from every result.</summary>
public enum PanelOutcome
{
    Done,
    AlreadyDone,
    NotFound,
    Refused,
    NotSupported,
}
