namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;

/// <summary>How long a call may take, and how large an answer the plugin reads.</summary>
internal sealed record VirtFusionLimits(TimeSpan Deadline, long MaxBodyBytes)
{
    /// <summary>30 seconds a step, and 8 MiB: room for a page of 200 full server objects.</summary>
    public static readonly VirtFusionLimits Default = new(TimeSpan.FromSeconds(30), 8 * 1024 * 1024);
}
