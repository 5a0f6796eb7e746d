using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

internal sealed partial class VirtFusionSender
{
    /// <summary>
    /// Whether a failing answer's body is VirtFusion's own error form: a JSON object holding an
    /// <c>errors</c> array, or a <c>msg</c> text on the older calls.
    /// </summary>
    private static bool IsVendorError(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object &&
                ((root.TryGetProperty("errors", out JsonElement errors) && errors.ValueKind == JsonValueKind.Array) ||
                 (root.TryGetProperty("msg", out JsonElement message) && message.ValueKind == JsonValueKind.String));
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
