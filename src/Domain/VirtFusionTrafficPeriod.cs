/*
 * Describes one traffic period by its bounds, the bytes used and a gigabyte allowance.
 */
using System;

#nullable enable

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

public sealed record VirtFusionTrafficPeriod(
    DateTimeOffset Start,
    DateTimeOffset End,
    long TotalBytes,
    long LimitGb,
    long BlocksGb)
{
    public bool Contains(DateTimeOffset moment) => moment >= Start && moment <= End;

    /// <summary>
    /// A LimitGb of zero yields null; otherwise limit 100 plus blocks 20 at 1073741824 gives
    /// 128849018880, and overflow throws.
    /// </summary>
    public long? AllowanceBytes(long bytesPerGb) => LimitGb == 0
        ? null
        : checked((LimitGb + BlocksGb) * bytesPerGb);
}
