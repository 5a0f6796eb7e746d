namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>Transfer as VirtFusion counts it: the periods it is counted in, and the size of the unit it counts them in.</summary>
/// <param name="BytesPerGb">How many bytes make up one gigabyte in this deployment, which its settings decide.</param>
/// <param name="Periods">The periods the API reported, each with the amount transferred in it.</param>
public sealed record VirtFusionTraffic(long BytesPerGb, IReadOnlyList<VirtFusionTrafficPeriod> Periods)
{
    /// <summary>The size of one gigabyte when the settings name no other, counted in powers of 1000.</summary>
    public const long DefaultBytesPerGb = 1000L * 1000 * 1000;

    /// <summary>The period the moment falls in, which is what the server's current transfer comes from.</summary>
    /// <param name="moment">When.</param>
    public VirtFusionTrafficPeriod? CurrentAt(DateTimeOffset moment) =>
        Periods.FirstOrDefault(period => period.Contains(moment));
}
