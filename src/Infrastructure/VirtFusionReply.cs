/*
 * Holds an answer's status and body text; ToString shows only the numeric status.
 */
using System.Net;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

internal sealed record VirtFusionReply(HttpStatusCode Status, string Text)
{
    public override string ToString()
        => $"VirtFusionReply {{ Status = {(int)Status}, Text = *** }}";
}
