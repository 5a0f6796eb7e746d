using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>
/// How the numbers VirtFusion gives one thing are kept as the thing HostPanel
/// keeps.
/// </summary>
public static class VirtFusionReferences
{
    /// <summary>The one shape a reference takes.</summary>
    public static string Format(int id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a reference in its one shape, and nothing else: a zero, a sign,
    /// a blank, a leading zero, a fraction, a word and a number too large to
    /// be one are refused alike.
    /// </summary>
    public static bool TryParse(string? value, out int id)
    {
        // On every refusal id is 0, a value no accepted reference can have.
        id = 0;
        // NumberStyles.None takes bare digits only, and overflow fails the parse. The round trip
        // through Format then turns away leading zeros, such as "007".
        if (string.IsNullOrEmpty(value) ||
            !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var found) ||
            found <= 0 ||
            Format(found) != value)
        {
            return false;
        }
        id = found;
        return true;
    }
}
