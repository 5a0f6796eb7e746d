using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

/// <summary>
/// The resource paths of the Control Server's API, relative to its <c>api/v1/</c> base. A relation
/// string travels as one escaped path segment, so no character of it can reach another path.
/// </summary>
internal static class VirtFusionPaths
{
    public static string Server(int serverId) => "servers/" + VirtFusionReferences.Format(serverId);

    public static string ServerAction(int serverId, string action) => Server(serverId) + "/" + action;

    public static string ServerPackage(int serverId, int packageId) =>
        ServerAction(serverId, "package/" + VirtFusionReferences.Format(packageId));

    public static string UserServers(int userId) => "servers/user/" + VirtFusionReferences.Format(userId);

    public static string User(int userId) => "users/" + VirtFusionReferences.Format(userId);

    public static string UserByRelation(string relation) => "users/" + Uri.EscapeDataString(relation) + "/byExtRelation";

    public static string ServerLoginTokens(string relation, int serverId) =>
        "users/" + Uri.EscapeDataString(relation) + "/serverAuthenticationTokens/" + VirtFusionReferences.Format(serverId);

    public static string UserSshKeys(int userId) => "ssh_keys/user/" + VirtFusionReferences.Format(userId);

    public static string PackageTemplates(int packageId) =>
        "media/templates/fromServerPackageSpec/" + VirtFusionReferences.Format(packageId);
}
