/*
 * Creates a VirtFusion server for a panel service and, when a create is retried, resumes or adopts
 * the server left by an earlier attempt instead of making a second one. CreateAsync runs local
 * checks first, then looks up the VirtFusion user by its relation string and searches that user's
 * servers for one already carrying the requested name. One match is resumed, several are refused.
 * Otherwise CreateNewAsync checks the package, its templates and the hypervisor group. It then
 * creates the user if needed, adopts or creates a server, renames it, and has BuildAsync queue the
 * build. Most API failures become refusal reasons, but a create answered with a conflict and a
 * locked build on a still-unbuilt server are thrown.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Application;

/// <summary>
/// The Control Server's server-create orchestration.
/// </summary>
internal sealed class VirtFusionCreateOperations
{
    /// <summary>
    /// Joined with VirtFusionReferences.Format of the service id to name the SSH key that
    /// EnsureSshKeyAsync adds to the user.
    /// </summary>
    private const string SshKeyNamePrefix = "hostpanel-service-";

    /// <summary>
    /// Used for warnings on refusals that need an operator and for information on created, adopted,
    /// resumed and built servers.
    /// </summary>
    private readonly ILogger _logger;

    public VirtFusionCreateOperations(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns Done for a freshly built server and AlreadyDone when an earlier server is resumed.
    /// The local checks before the first API call refuse bad input without contacting the Control
    /// Server.
    /// </summary>
    public async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        string groupSetting,
        string ipv4Setting,
        CancellationToken ct
    )
    {
        // The checks run in a fixed order. A bad name gives InvalidInput, a plan name that is not
        // a reference gives PlanNotAvailable, and an image id that is not a reference gives
        // ImageNotAvailable.
        if (!VirtFusionNames.IsValid(context.Name))
        {
            return Refused(PanelRefusalReason.InvalidInput);
        }

        if (!VirtFusionReferences.TryParse(context.Plan.Name, out int packageId))
        {
            return Refused(PanelRefusalReason.PlanNotAvailable);
        }

        if (!VirtFusionReferences.TryParse(context.ImageId, out int templateId))
        {
            return Refused(PanelRefusalReason.ImageNotAvailable);
        }

        // The relation string is the key used both to find the VirtFusion user and to create one.
        // If it or the IPv4 count cannot be derived, the request is refused as
        // ConfigurationInvalid.
        string? relation = VirtFusionRelations.For(context.Client.ClientReference);
        int? ipv4 = VirtFusionSettingValues.Ipv4Addresses(ipv4Setting);
        if (relation is null || ipv4 is null)
        {
            _logger.LogWarning(
                "VirtFusion create for service {ServiceId} refused: the client reference or the IPv4 setting cannot be used.",
                context.Service.ServiceId
            );
            return Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        VirtFusionResult<VirtFusionUser?> user = await api.FindUserAsync(relation, ct);
        // NotFound is not an error here: it means the client has no VirtFusion user yet, and
        // CreateNewAsync creates one later. Any other lookup failure refuses the create.
        if (user.Failure is VirtFusionFailure failure && failure is not VirtFusionFailure.NotFound)
        {
            return Refused(VirtFusionErrors.ToRefusal(failure));
        }

        // When no user exists, owner stays null and owned stays empty, so neither name matching
        // nor adoption can find anything.
        VirtFusionUser? owner = user.Failure is null ? user.Value : null;
        IReadOnlyList<VirtFusionServerSummary> owned = [];
        if (owner is not null)
        {
            VirtFusionResult<IReadOnlyList<VirtFusionServerSummary>> servers = await api.ListUserServersAsync(owner.Id, ct);
            if (servers.Failure is VirtFusionFailure listFailure)
            {
                return Refused(VirtFusionErrors.ToRefusal(listFailure));
            }

            owned = servers.Value;
            // The match is ordinal and exact. The name is how a retry recognises its own earlier
            // server, because CreateNewAsync renames each new or adopted server to context.Name
            // before building.
            List<VirtFusionServerSummary> named = owned.Where(server => string.Equals(server.Name, context.Name, StringComparison.Ordinal)).ToList();
            // Two or more servers with the same name make the earlier attempt ambiguous, so the
            // create is refused rather than picking one.
            if (named.Count > 1)
            {
                _logger.LogWarning(
                    "VirtFusion create for service {ServiceId} refused: the user {UserId} holds the name on several servers.",
                    context.Service.ServiceId,
                    owner.Id
                );
                return Refused(PanelRefusalReason.InvalidInput);
            }

            if (named.Count == 1)
            {
                // Exactly one named server means an earlier attempt got at least as far as the
                // rename, so it is continued rather than duplicated.
                return await ResumeAsync(api, context, owner, named[0], templateId, ct);
            }
        }

        // ipv4 is not null here, because a null value was refused above.
        return await CreateNewAsync(api, context, owner, owned, packageId, templateId, relation, ipv4.Value, groupSetting, ct);
    }

    private static ValueResult<VirtualServerInstance, PanelRefusalReason> Refused(PanelRefusalReason reason) =>
        ValueResult<VirtualServerInstance, PanelRefusalReason>.Refused(reason);

    /// <summary>
    /// The package, template and group checks all come before the user or the server is created. A
    /// configuration problem is therefore refused without leaving a new user or server behind.
    /// </summary>
    private async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> CreateNewAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        VirtFusionUser? owner,
        IReadOnlyList<VirtFusionServerSummary> owned,
        int packageId,
        int templateId,
        string relation,
        int ipv4,
        string groupSetting,
        CancellationToken ct
    )
    {
        VirtFusionResult<IReadOnlyList<VirtFusionPackage>> packages = await api.ListPackagesAsync(ct);
        if (packages.Failure is VirtFusionFailure listFailure)
        {
            return Refused(VirtFusionErrors.ToRefusal(listFailure));
        }

        // The plan's package must both exist and be enabled, otherwise PlanNotAvailable.
        VirtFusionPackage? package = packages.Value.FirstOrDefault(candidate => candidate.Id == packageId && candidate.Enabled);
        if (package is null)
        {
            return Refused(PanelRefusalReason.PlanNotAvailable);
        }

        VirtFusionResult<IReadOnlyList<int>> templateIds = await api.ListPackageTemplateIdsAsync(packageId, ct);
        if (templateIds.Failure is VirtFusionFailure templatesFailure)
        {
            // NotFound on the template list means the package itself is missing, so it is reported
            // as PlanNotAvailable rather than as a generic failure.
            return templatesFailure == VirtFusionFailure.NotFound
                ? Refused(PanelRefusalReason.PlanNotAvailable)
                : Refused(VirtFusionErrors.ToRefusal(templatesFailure));
        }

        if (!templateIds.Value.Contains(templateId))
        {
            return Refused(PanelRefusalReason.ImageNotAvailable);
        }

        // ResolveGroupAsync logs its own refusals. ConfigurationInvalid is only a fallback for a
        // refusal that carries no reason.
        ValueResult<VirtFusionHypervisorGroup, PanelRefusalReason> chosen = await ResolveGroupAsync(api, context, groupSetting, ct);
        if (chosen.Value is null)
        {
            return Refused(chosen.Reason ?? PanelRefusalReason.ConfigurationInvalid);
        }

        // The user is created only after every configuration check has passed.
        if (owner is null)
        {
            ValueResult<VirtFusionUser, PanelRefusalReason> createdOwner = await CreateOwnerAsync(api, context, relation, ct);
            if (createdOwner.Value is null)
            {
                return Refused(createdOwner.Reason ?? PanelRefusalReason.ConfigurationInvalid);
            }

            owner = createdOwner.Value;
        }

        int groupId = chosen.Value.Id;
        // Adoption is tried before creating, so a server left unnamed by an interrupted attempt is
        // reused instead of creating a second resource.
        int? adopted = await AdoptAsync(api, context, owned, package, groupId, ct);
        int serverId;
        if (adopted is int adoptedId)
        {
            serverId = adoptedId;
        }
        else
        {
            VirtFusionResult<VirtFusionServer> created = await api.CreateServerAsync(
                new VirtFusionNewServer(packageId, owner.Id, groupId, ipv4),
                ct
            );
            // A conflict answer is thrown as Unsettled rather than refused, so the outcome is not
            // reported as a plain refusal.
            if (created.Failure is VirtFusionFailure.Conflict)
            {
                throw new VirtFusionApiException(VirtFusionApiFailureKind.Unsettled, "create server: the Control Server rolled the creation back");
            }

            // A rejected create (HTTP 422) points at the package or settings, so it is refused as
            // ConfigurationInvalid with a warning.
            if (created.Failure is VirtFusionFailure.Rejected)
            {
                _logger.LogWarning(
                    "VirtFusion refused to create a server for service {ServiceId} on package {PackageId} (HTTP 422).",
                    context.Service.ServiceId,
                    packageId
                );
                return Refused(PanelRefusalReason.ConfigurationInvalid);
            }

            if (created.Failure is VirtFusionFailure createFailure)
            {
                return Refused(VirtFusionErrors.ToRefusal(createFailure));
            }

            serverId = created.Value.Id;
            _logger.LogInformation(
                "VirtFusion server {ServerId} created for service {ServiceId} on package {PackageId}.",
                serverId,
                context.Service.ServiceId,
                packageId
            );
        }

        // The rename is what lets a later CreateAsync find this server by name. If the rename does
        // not happen, the server stays unnamed and a retry picks it up through AdoptAsync instead.
        // A rejected name maps to InvalidInput.
        VirtFusionResult renamed = await api.RenameServerAsync(serverId, context.Name, ct);
        if (renamed.Failure is VirtFusionFailure renameFailure)
        {
            return renameFailure == VirtFusionFailure.Rejected
                ? Refused(PanelRefusalReason.InvalidInput)
                : Refused(VirtFusionErrors.ToRefusal(renameFailure));
        }

        // earlierAttempt is false, so a successful build answers Done.
        return await BuildAsync(api, context, owner, serverId, templateId, false, ct);
    }

    /// <summary>
    /// An earlier server still awaiting its build is built now with earlierAttempt set. One already
    /// built is only reported, with no password.
    /// </summary>
    private async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> ResumeAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        VirtFusionUser owner,
        VirtFusionServerSummary earlier,
        int templateId,
        CancellationToken ct
    )
    {
        _logger.LogInformation(
            "VirtFusion create for service {ServiceId} found its earlier server {ServerId}.",
            context.Service.ServiceId,
            earlier.Id
        );
        return earlier.IsAwaitingBuild
            ? await BuildAsync(api, context, owner, earlier.Id, templateId, true, ct)
            : await AnswerBuiltAsync(api, earlier.Id, ct);
    }

    /// <summary>
    /// The password of an already built server cannot be recovered, so the instance carries none,
    /// is flagged PasswordUnknown and is answered as AlreadyDone.
    /// </summary>
    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> AnswerBuiltAsync(
        IVirtFusionApi api,
        int serverId,
        CancellationToken ct
    )
    {
        VirtFusionResult<VirtFusionServer> server = await api.GetServerAsync(serverId, ct);
        if (server.Failure is VirtFusionFailure failure)
        {
            return Refused(VirtFusionErrors.ToRefusal(failure));
        }

        return ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(
            new VirtualServerInstance(server.Value.Reference, server.Value.Ipv4Address, null, null) { PasswordUnknown = true }
        );
    }

    private async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> BuildAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        VirtFusionUser owner,
        int serverId,
        int templateId,
        bool earlierAttempt,
        CancellationToken ct
    )
    {
        // A null or whitespace public key means no key is attached, and the build gets an empty
        // key list.
        IReadOnlyList<int> sshKeyIds = [];
        if (!string.IsNullOrWhiteSpace(context.SshPublicKey))
        {
            VirtFusionResult<VirtFusionSshKey> key = await EnsureSshKeyAsync(api, context, owner, context.SshPublicKey, ct);
            if (key.Failure is VirtFusionFailure keyFailure)
            {
                return Refused(VirtFusionErrors.ToRefusal(keyFailure));
            }

            sshKeyIds = [key.Value.Id];
        }

        VirtFusionResult<VirtFusionBuiltServer> built = await api.BuildServerAsync(serverId, templateId, context.Name, sshKeyIds, ct);
        // A locked server is not refused directly; AfterBuildLockAsync decides between busy and
        // already built.
        if (built.Failure is VirtFusionFailure.Locked)
        {
            return await AfterBuildLockAsync(api, serverId, ct);
        }

        // HTTP 422 on the build points at the template or settings, so it is refused as
        // ConfigurationInvalid with a warning.
        if (built.Failure is VirtFusionFailure.Rejected)
        {
            _logger.LogWarning(
                "VirtFusion refused to build server {ServerId} of service {ServiceId} (HTTP 422).",
                serverId,
                context.Service.ServiceId
            );
            return Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        if (built.Failure is VirtFusionFailure failure)
        {
            return Refused(VirtFusionErrors.ToRefusal(failure));
        }

        _logger.LogInformation("VirtFusion build queued for server {ServerId} of service {ServiceId}.", serverId, context.Service.ServiceId);
        VirtFusionServer server = built.Value.Server;
        // The build may return no password. In that case the instance is flagged PasswordUnknown
        // instead of holding a null password silently.
        string? password = built.Value.Password?.Value;
        VirtualServerInstance instance =
            new(server.Reference, server.Ipv4Address, null, password) { PasswordUnknown = password is null };
        // earlierAttempt only changes the answer kind: a resumed build answers AlreadyDone, a
        // first build answers Done.
        return earlierAttempt ? ValueResult<VirtualServerInstance, PanelRefusalReason>.AlreadyDone(instance) : ValueResult<VirtualServerInstance, PanelRefusalReason>.Done(instance);
    }

    private static async Task<ValueResult<VirtualServerInstance, PanelRefusalReason>> AfterBuildLockAsync(
        IVirtFusionApi api,
        int serverId,
        CancellationToken ct
    )
    {
        // If the server is still awaiting its build, the lock means another build is in progress,
        // so the call is thrown as busy. A failed lookup or an already built server falls through
        // to AnswerBuiltAsync, which fetches again and refuses on failure.
        VirtFusionResult<VirtFusionServer> server = await api.GetServerAsync(serverId, ct);
        if (server.Failure is null && server.Value.IsAwaitingBuild)
        {
            throw VirtFusionServerAccess.Busy("build");
        }

        return await AnswerBuiltAsync(api, serverId, ct);
    }

    /// <summary>
    /// Only enabled groups can be chosen. A location id on the context takes precedence over the
    /// group setting.
    /// </summary>
    private async Task<ValueResult<VirtFusionHypervisorGroup, PanelRefusalReason>> ResolveGroupAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        string groupSetting,
        CancellationToken ct
    )
    {
        VirtFusionResult<IReadOnlyList<VirtFusionHypervisorGroup>> groups = await api.ListHypervisorGroupsAsync(ct);
        if (groups.Failure is VirtFusionFailure failure)
        {
            return ValueResult<VirtFusionHypervisorGroup, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(failure));
        }

        List<VirtFusionHypervisorGroup> enabled = groups.Value.Where(group => group.Enabled).ToList();
        int wanted;
        string? location = context.LocationId;
        if (location is not null)
        {
            // A location that does not parse leaves wanted at 0, which selects a group only if an
            // enabled group has Id 0. Otherwise the request is refused below.
            if (!VirtFusionReferences.TryParse(location.Trim(), out wanted))
            {
                wanted = 0;
            }
        }
        else
        {
            if (!VirtFusionSettingValues.TryReadGroup(groupSetting, out wanted))
            {
                wanted = 0;
            }
            else if (wanted == 0)
            {
                // A setting read as 0 means the enabled group marked default is used. With no
                // default group, wanted stays 0.
                wanted = enabled.FirstOrDefault(group => group.IsDefault)?.Id ?? 0;
            }
        }

        VirtFusionHypervisorGroup? chosen = enabled.FirstOrDefault(group => group.Id == wanted);
        if (chosen is null)
        {
            _logger.LogWarning(
                "VirtFusion create for service {ServiceId} refused: no enabled hypervisor group matches the location or the setting.",
                context.Service.ServiceId
            );
            return ValueResult<VirtFusionHypervisorGroup, PanelRefusalReason>.Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        return ValueResult<VirtFusionHypervisorGroup, PanelRefusalReason>.Done(chosen);
    }

    /// <summary>
    /// A missing or blank email is refused before any API call. A blank client name falls back to
    /// the client reference as the user's name.
    /// </summary>
    private async Task<ValueResult<VirtFusionUser, PanelRefusalReason>> CreateOwnerAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        string relation,
        CancellationToken ct
    )
    {
        PanelClientRef client = context.Client;
        if (string.IsNullOrWhiteSpace(client.Email))
        {
            _logger.LogWarning(
                "VirtFusion create for service {ServiceId} refused: the client has no email address for a VirtFusion user.",
                context.Service.ServiceId
            );
            return ValueResult<VirtFusionUser, PanelRefusalReason>.Refused(PanelRefusalReason.ConfigurationInvalid);
        }

        string name = string.IsNullOrWhiteSpace(client.Name) ? client.ClientReference : client.Name.Trim();
        VirtFusionResult<VirtFusionUser> created = await api.CreateUserAsync(new VirtFusionNewUser(name, client.Email.Trim(), relation), ct);
        switch (created.Failure)
        {
            case null:
                _logger.LogInformation("VirtFusion user {UserId} created for service {ServiceId}.", created.Value.Id, context.Service.ServiceId);
                return ValueResult<VirtFusionUser, PanelRefusalReason>.Done(created.Value);
            // Conflict or Rejected may mean a user with this relation already exists, so it is
            // looked up again. If that lookup succeeds, the found user is returned. Otherwise the
            // create is refused with a warning that asks for the existing user to be linked.
            case VirtFusionFailure.Conflict:
            case VirtFusionFailure.Rejected:
                VirtFusionResult<VirtFusionUser?> found = await api.FindUserAsync(relation, ct);
                if (found.Failure is null)
                {
                    return ValueResult<VirtFusionUser, PanelRefusalReason>.Done(found.Value);
                }

                _logger.LogWarning(
                    "VirtFusion create for service {ServiceId} refused: VirtFusion did not accept a user for the client (HTTP 409 or 422); link the existing user by its relation string.",
                    context.Service.ServiceId
                );
                return ValueResult<VirtFusionUser, PanelRefusalReason>.Refused(PanelRefusalReason.ConfigurationInvalid);
            default:
                // Any other failure is mapped through the shared refusal mapping.
                return ValueResult<VirtFusionUser, PanelRefusalReason>.Refused(VirtFusionErrors.ToRefusal(created.Failure.Value));
        }
    }

    /// <summary>
    /// Finds an unnamed, unbuilt server an earlier HostPanel invocation of this account created and was stopped from
    /// naming.
    /// </summary>
    /// <remarks>
    /// A creation that wrote its external reference back before stopping is told apart already, by that reference. The
    /// one left to adopt is the Control Server's visible record of a call that stopped in mid-flight, unnamed and free
    /// of a build: it carries the very plan and hypervisor group this one is about to send, so it is the same server
    /// and adopting it deploys it instead of charging a second resource for one the panel recorded.
    /// </remarks>
    /// <returns>The adopted server's identifier; <see langword="null"/> when there is nothing to adopt.</returns>
    private async Task<int?> AdoptAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        IReadOnlyList<VirtFusionServerSummary> owned,
        VirtFusionPackage package,
        int groupId,
        CancellationToken ct
    )
    {
        // Candidates are filtered from the summaries, then ordered by Id so the lowest matching
        // server is adopted first.
        IOrderedEnumerable<VirtFusionServerSummary> unnamed =
            owned
                .Where(server => server.Name.Length == 0 && server.IsAwaitingBuild && package.Fits(server))
                .OrderBy(server => server.Id);
        foreach (VirtFusionServerSummary candidate in unnamed)
        {
            // Each candidate is fetched again and must still be unnamed, unbuilt, not suspended
            // and in the chosen group. A fetch failure or a mismatch skips that candidate rather
            // than failing the create.
            VirtFusionResult<VirtFusionServer> server = await api.GetServerAsync(candidate.Id, ct);
            if (server.Failure is null && server.Value.Name.Length == 0 && server.Value.IsAwaitingBuild && !server.Value.Suspended
                    && server.Value.HypervisorGroupId == groupId)
            {
                _logger.LogInformation(
                    "VirtFusion create for service {ServiceId} adopts the unnamed server {ServerId} of an unfinished attempt.",
                    context.Service.ServiceId,
                    candidate.Id
                );
                return candidate.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Stores the shared SSH public key on the VirtFusion user once per key.
    /// </summary>
    private static async Task<VirtFusionResult<VirtFusionSshKey>> EnsureSshKeyAsync(
        IVirtFusionApi api,
        VirtualServerCreateContext context,
        VirtFusionUser owner,
        string publicKey,
        CancellationToken ct
    )
    {
        // A listing failure is passed back unchanged. A key the user already holds is reused, so
        // repeated builds do not add the same key again. Otherwise the trimmed key is added under
        // the prefixed name, and any failure from adding it is returned as is.
        VirtFusionResult<IReadOnlyList<VirtFusionSshKey>> keys = await api.ListSshKeysAsync(owner.Id, ct);
        if (keys.Failure is VirtFusionFailure failure)
        {
            return VirtFusionResult<VirtFusionSshKey>.Fail(failure);
        }

        VirtFusionSshKey? existing = keys.Value.FirstOrDefault(key => key.Holds(publicKey));
        return existing is not null
            ? VirtFusionResult<VirtFusionSshKey>.Accept(existing)
            : await api.AddSshKeyAsync(owner.Id, SshKeyNamePrefix + VirtFusionReferences.Format(context.Service.ServiceId), publicKey.Trim(), ct);
    }
}
