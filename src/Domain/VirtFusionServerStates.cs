namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>The states VirtFusion gives a server, which here are asked of rather than held.</summary>
public static class VirtFusionServerStates
{
    /// <summary>Accepted by the order but not yet built.</summary>
    public const string Allocated = "allocated";

    /// <returns><c>true</c> when the server is still waiting to be built.</returns>
    public static bool IsAwaitingBuild(string state) =>
        string.Equals(state, Allocated, StringComparison.Ordinal);
}
