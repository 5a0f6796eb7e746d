using System.Globalization;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

/// <summary>What a product's settings read to when they are left empty, which several parts of the plugin follow alike.</summary>
public static class VirtFusionSettingValues
{
    /// <summary>How many IPv4 addresses a server is given when the settings name no other number.</summary>
    public const int DefaultIpv4Addresses = 1;

    /// <summary>The most IPv4 addresses a server can be built with.</summary>
    public const int MaxIpv4Addresses = 16;

    /// <summary>Reads the IPv4 addresses setting, which defaults to one when it is left empty and to none when it names none the API accepts.</summary>
    /// <param name="value">What the setting holds.</param>
    /// <returns>How many addresses to build the server with, or <c>null</c> when it names a number the API does not accept.</returns>
    public static int? Ipv4Addresses(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return DefaultIpv4Addresses;
        }

        // NumberStyles.None rejects signs, so "-1" gives null, while "0" parses and is kept. It
        // also rejects surrounding spaces, which is why the value is trimmed first: " 4 " gives 4,
        // "17" gives null.
        return int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count <= MaxIpv4Addresses
            ? count
            : null;
    }

    /// <summary>Reads the hypervisor group setting, which is optional.</summary>
    /// <param name="value">What the setting holds.</param>
    /// <param name="groupId">Receives the identifier, which is zero when the setting is empty.</param>
    /// <returns><c>false</c> when the setting names a group the panel cannot read.</returns>
    public static bool TryReadGroup(string? value, out int groupId)
    {
        // Set before the check so an empty setting leaves zero.
        groupId = 0;
        // An empty setting returns true without parsing.
        return string.IsNullOrWhiteSpace(value) || VirtFusionReferences.TryParse(value.Trim(), out groupId);
    }
}
