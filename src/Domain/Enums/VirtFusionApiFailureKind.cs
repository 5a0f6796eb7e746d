namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

/// <summary>What kind of problem kept a call from an answer the plugin can act on.</summary>
public enum VirtFusionApiFailureKind
{
    /// <summary>An answer the plugin does not understand.</summary>
    Unexpected,

    /// <summary>No answer within the deadline.</summary>
    TimedOut,

    /// <summary>The Control Server could not be reached.</summary>
    Unreachable,

    /// <summary>The server is between states, so the outcome is not known yet.</summary>
    Unsettled,
}
