/*
 * Lists every request the plug-in sends to a VirtFusion Control Server, each answered with a
 * VirtFusionResult; the non-generic form carries only the outcome. Servers, users, packages and
 * templates are named by VirtFusion's integer ids. The exceptions are FindUserAsync and
 * CreateLoginLinkAsync, which take a relation string of the kind VirtFusionUser keeps in its list
 * of relation strings.
 */
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;

/// <summary>The calls the plugin makes to a VirtFusion Control Server.</summary>
internal interface IVirtFusionApi
{
    Task<VirtFusionResult> ConnectAsync(CancellationToken ct);

    /// <summary>
    /// The returned page carries the current and last page numbers and the total, so a caller can
    /// ask for page after page until the last.
    /// </summary>
    Task<VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>>> ListServersAsync(int page, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionServer>> GetServerAsync(int serverId, CancellationToken ct);

    Task<VirtFusionResult<IReadOnlyList<VirtFusionServerSummary>>> ListUserServersAsync(int userId, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionServer>> CreateServerAsync(VirtFusionNewServer server, CancellationToken ct);

    Task<VirtFusionResult> RenameServerAsync(int serverId, string name, CancellationToken ct);

    /// <summary>
    /// serverId names an existing server, such as one returned by CreateServerAsync. The SSH key
    /// ids are VirtFusion's own, as given by ListSshKeysAsync or AddSshKeyAsync.
    /// </summary>
    Task<VirtFusionResult<VirtFusionBuiltServer>> BuildServerAsync(
        int serverId, int templateId, string name, IReadOnlyList<int> sshKeyIds, CancellationToken ct);

    Task<VirtFusionResult> DeleteServerAsync(int serverId, CancellationToken ct);

    Task<VirtFusionResult> PowerAsync(int serverId, VirtFusionPowerAction action, CancellationToken ct);

    Task<VirtFusionResult> SuspendServerAsync(int serverId, CancellationToken ct);

    Task<VirtFusionResult> UnsuspendServerAsync(int serverId, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionGeneratedPassword>> ResetRootPasswordAsync(int serverId, CancellationToken ct);

    Task<VirtFusionResult> ChangePackageAsync(int serverId, int packageId, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionTraffic>> GetTrafficAsync(int serverId, CancellationToken ct);

    /// <summary>
    /// Looks a user up by relation string; GetUserAsync does the same by id.
    /// </summary>
    Task<VirtFusionResult<VirtFusionUser>> FindUserAsync(string relation, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionUser>> GetUserAsync(int userId, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionUser>> CreateUserAsync(VirtFusionNewUser user, CancellationToken ct);

    Task<VirtFusionResult<IReadOnlyList<VirtFusionSshKey>>> ListSshKeysAsync(int userId, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionSshKey>> AddSshKeyAsync(int userId, string name, string publicKey, CancellationToken ct);

    Task<VirtFusionResult<VirtFusionConsoleLink>> CreateLoginLinkAsync(string relation, int serverId, CancellationToken ct);

    Task<VirtFusionResult<IReadOnlyList<VirtFusionPackage>>> ListPackagesAsync(CancellationToken ct);

    Task<VirtFusionResult<IReadOnlyList<VirtFusionTemplate>>> ListTemplatesAsync(CancellationToken ct);

    /// <summary>
    /// Gives only the ids of the templates a package offers; ListTemplatesAsync gives their names.
    /// </summary>
    Task<VirtFusionResult<IReadOnlyList<int>>> ListPackageTemplateIdsAsync(int packageId, CancellationToken ct);

    Task<VirtFusionResult<IReadOnlyList<VirtFusionHypervisorGroup>>> ListHypervisorGroupsAsync(CancellationToken ct);
}
