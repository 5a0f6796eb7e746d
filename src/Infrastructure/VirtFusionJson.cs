/*
 * Supplies the JSON options that serialize call bodies and deserialize answers, leaving null
 * properties unwritten.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

internal static class VirtFusionJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
