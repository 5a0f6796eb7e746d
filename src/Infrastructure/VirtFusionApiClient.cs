/*
 * Adapts the panel's VirtFusion operations to HTTP calls: each public method builds a
 * VirtFusionCall (a label, path, optional query and body) and hands it to one shared
 * VirtFusionSender. The typed methods then either pass the sender's failure through unchanged or
 * turn the decoded wire object into a domain value through VirtFusionWireMapper, giving the mapper
 * the same label used for the call. Actions that return nothing useful hand back the sender's
 * untyped result directly. Two listings are read page by page through ReadAllPagesAsync, which
 * stops at the panel's last page or throws after a fixed page cap.
 */
using System.Globalization;
using System.Net.Http;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

/// <summary>The live <see cref="IVirtFusionApi" />, built on the panel's <c>HttpClient</c>.</summary>
internal sealed class VirtFusionApiClient : IVirtFusionApi
{
    /// <summary>
    /// Password resets are sent only for this account name; no caller can choose another user.
    /// </summary>
    private const string RootUser = "root";
    /// <summary>
    /// Every request in this class goes through this one sender, and CreateLoginLinkAsync also
    /// reads its Endpoint when building the console link.
    /// </summary>
    private readonly VirtFusionSender _sender;

    /// <summary>
    /// The arguments are passed to the sender in a different order from this signature, so keep the
    /// two in step when either changes.
    /// </summary>
    public VirtFusionApiClient(HttpClient http, VirtFusionEndpoint endpoint, TimeProvider time, ILogger logger, VirtFusionLimits limits)
    {
        _sender = new VirtFusionSender(http, endpoint, logger, limits, time);
    }

    /// <summary>
    /// Uses the untyped SendAsync, so only success or failure comes back and no body is mapped.
    /// </summary>
    public Task<VirtFusionResult> ConnectAsync(CancellationToken ct) =>
        _sender.SendAsync(VirtFusionCall.Get("connect", "connect"), ct);

    /// <summary>
    /// Reads just the requested page; unlike templates and hypervisor groups, server listings are
    /// not gathered across pages here.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>>> ListServersAsync(int page, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionPageWire<VirtFusionServerSummaryWire>> result =
            await _sender.SendAsync<VirtFusionPageWire<VirtFusionServerSummaryWire>>(
                VirtFusionCall.Get("list servers", "servers", PageQuery(page)), ct);
        // The paged wire shape is mapped directly, without Open, because this response is not read
        // as an envelope; on success Value is taken as non-null.
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>>.Fail(failure)
            : VirtFusionResult<VirtFusionPage<VirtFusionServerSummary>>.Accept(
                VirtFusionWireMapper.ToServerPage(result.Value!, "list servers"));
    }

    /// <summary>
    /// The server id goes into the path, and the envelope is opened before mapping, with "get
    /// server" labelling any mapping error.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionServer>> GetServerAsync(int serverId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionServerWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionServerWire>>(
                VirtFusionCall.Get("get server", VirtFusionPaths.Server(serverId)), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionServer>.Fail(failure)
            : VirtFusionResult<VirtFusionServer>.Accept(
                VirtFusionWireMapper.ToServer(VirtFusionWireMapper.Open(result.Value!, "get server"), "get server"));
    }

    /// <summary>
    /// The user's servers arrive as a list inside an envelope and are reduced to the same summary
    /// type that ListServersAsync returns.
    /// </summary>
    public async Task<VirtFusionResult<IReadOnlyList<VirtFusionServerSummary>>> ListUserServersAsync(int userId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<List<VirtFusionUserServerWire>>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<List<VirtFusionUserServerWire>>>(
                VirtFusionCall.Get("list user servers", VirtFusionPaths.UserServers(userId)), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<IReadOnlyList<VirtFusionServerSummary>>.Fail(failure)
            : VirtFusionResult<IReadOnlyList<VirtFusionServerSummary>>.Accept(
                VirtFusionWireMapper.ToUserServers(VirtFusionWireMapper.Open(result.Value!, "list user servers"), "list user servers"));
    }

    public async Task<VirtFusionResult<VirtFusionServer>> CreateServerAsync(VirtFusionNewServer server, CancellationToken ct)
    {
        // The domain's hypervisor group id fills the wire field named HypervisorId, and the IPv4
        // addresses are passed on as given.
        var body = new VirtFusionCreateServerWire
        {
            PackageId = server.PackageId,
            UserId = server.UserId,
            HypervisorId = server.HypervisorGroupId,
            Ipv4 = server.Ipv4Addresses,
        };
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionServerWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionServerWire>>(
                VirtFusionCall.Post("create server", "servers", [], body), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionServer>.Fail(failure)
            : VirtFusionResult<VirtFusionServer>.Accept(
                VirtFusionWireMapper.ToServer(VirtFusionWireMapper.Open(result.Value!, "create server"), "create server"));
    }

    /// <summary>
    /// Renaming is a PUT to the server's modify/name action with only the new name in the body.
    /// </summary>
    public Task<VirtFusionResult> RenameServerAsync(int serverId, string name, CancellationToken ct) =>
        _sender.SendAsync(
            VirtFusionCall.Put("rename server", VirtFusionPaths.ServerAction(serverId, "modify/name"), new VirtFusionRenameWire { Name = name }), ct);

    public async Task<VirtFusionResult<VirtFusionBuiltServer>> BuildServerAsync(
        int serverId, int templateId, string name, IReadOnlyList<int> sshKeyIds, CancellationToken ct)
    {
        // Turns the caller's values into the build body, with mail switched off so the panel's own
        // email is not requested.
        var body = new VirtFusionBuildWire
        {
            OperatingSystemId = templateId,
            Name = name,
            SshKeys = sshKeyIds.Count == 0 ? null : sshKeyIds.ToList(),
            Email = false,
        };
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionServerWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionServerWire>>(
                VirtFusionCall.Post("build server", VirtFusionPaths.ServerAction(serverId, "build"), [], body), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionBuiltServer>.Fail(failure)
            : VirtFusionResult<VirtFusionBuiltServer>.Accept(
                VirtFusionWireMapper.ToBuiltServer(VirtFusionWireMapper.Open(result.Value!, "build server"), "build server"));
    }

    public Task<VirtFusionResult> DeleteServerAsync(int serverId, CancellationToken ct) =>
        _sender.SendAsync(VirtFusionCall.Delete("delete server", VirtFusionPaths.Server(serverId)), ct);

    /// <summary>
    /// The method is not async, so an unmapped action throws straight from the call, before any
    /// request is made and before a task exists.
    /// </summary>
    public Task<VirtFusionResult> PowerAsync(int serverId, VirtFusionPowerAction action, CancellationToken ct)
    {
        string segment = action switch
        {
            VirtFusionPowerAction.Boot => "power/boot",
            VirtFusionPowerAction.Shutdown => "power/shutdown",
            VirtFusionPowerAction.PowerOff => "power/poweroff",
            VirtFusionPowerAction.Restart => "power/restart",
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Unknown power action."),
        };
        // Power actions are POSTs with no query and no body; only the path segment picked above
        // differs.
        return _sender.SendAsync(VirtFusionCall.Post("power action", VirtFusionPaths.ServerAction(serverId, segment)), ct);
    }

    /// <summary>
    /// Suspend and unsuspend differ only in their label and action segment.
    /// </summary>
    public Task<VirtFusionResult> SuspendServerAsync(int serverId, CancellationToken ct) =>
        _sender.SendAsync(VirtFusionCall.Post("suspend server", VirtFusionPaths.ServerAction(serverId, "suspend")), ct);

    public Task<VirtFusionResult> UnsuspendServerAsync(int serverId, CancellationToken ct) =>
        _sender.SendAsync(VirtFusionCall.Post("unsuspend server", VirtFusionPaths.ServerAction(serverId, "unsuspend")), ct);

    /// <summary>
    /// The panel generates the new password, and the mapper returns it to the caller; SendMail
    /// false keeps it from being mailed as well.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionGeneratedPassword>> ResetRootPasswordAsync(int serverId, CancellationToken ct)
    {
        var body = new VirtFusionResetPasswordWire { User = RootUser, SendMail = false };
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionPasswordResetWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionPasswordResetWire>>(
                VirtFusionCall.Post("reset root password", VirtFusionPaths.ServerAction(serverId, "resetPassword"), [], body), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionGeneratedPassword>.Fail(failure)
            : VirtFusionResult<VirtFusionGeneratedPassword>.Accept(
                VirtFusionWireMapper.ToPassword(VirtFusionWireMapper.Open(result.Value!, "reset root password"), "reset root password"));
    }

    /// <summary>
    /// The package id sits in the path, so the body is an empty change-package object.
    /// </summary>
    public Task<VirtFusionResult> ChangePackageAsync(int serverId, int packageId, CancellationToken ct) =>
        _sender.SendAsync(
            VirtFusionCall.Put("change package", VirtFusionPaths.ServerPackage(serverId, packageId), new VirtFusionChangePackageWire()), ct);

    /// <summary>
    /// ToTraffic is the only mapper here called without an operation label.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionTraffic>> GetTrafficAsync(int serverId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionTrafficWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionTrafficWire>>(
                VirtFusionCall.Get("get traffic", VirtFusionPaths.ServerAction(serverId, "traffic")), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionTraffic>.Fail(failure)
            : VirtFusionResult<VirtFusionTraffic>.Accept(
                VirtFusionWireMapper.ToTraffic(VirtFusionWireMapper.Open(result.Value!, "get traffic")));
    }

    /// <summary>
    /// The relation string is put into the path, and relStr=true tells the panel to read it as a
    /// relation string rather than a numeric id.
    /// </summary>
    public Task<VirtFusionResult<VirtFusionUser>> FindUserAsync(string relation, CancellationToken ct) =>
        ReadUserAsync(VirtFusionCall.Get("find user", VirtFusionPaths.UserByRelation(relation), new[] { Pair("relStr", "true") }), ct);

    /// <summary>
    /// Find, get and create all go through ReadUserAsync, so a change there affects every user
    /// lookup.
    /// </summary>
    public Task<VirtFusionResult<VirtFusionUser>> GetUserAsync(int userId, CancellationToken ct) =>
        ReadUserAsync(VirtFusionCall.Get("get user", VirtFusionPaths.User(userId)), ct);

    public Task<VirtFusionResult<VirtFusionUser>> CreateUserAsync(VirtFusionNewUser user, CancellationToken ct)
    {
        // The caller's relation string is sent as RelStr, which FindUserAsync and
        // CreateLoginLinkAsync later use to locate this user.
        var body = new VirtFusionCreateUserWire
        {
            Name = user.Name,
            Email = user.Email,
            RelStr = user.RelationString,
            SendMail = false,
        };
        return ReadUserAsync(VirtFusionCall.Post("create user", "users", [], body), ct);
    }

    /// <summary>
    /// Each key is mapped on its own, with "list ssh keys" as the label, after the envelope is
    /// opened.
    /// </summary>
    public async Task<VirtFusionResult<IReadOnlyList<VirtFusionSshKey>>> ListSshKeysAsync(int userId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<List<VirtFusionSshKeyWire>>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<List<VirtFusionSshKeyWire>>>(
                VirtFusionCall.Get("list ssh keys", VirtFusionPaths.UserSshKeys(userId)), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<IReadOnlyList<VirtFusionSshKey>>.Fail(failure)
            : VirtFusionResult<IReadOnlyList<VirtFusionSshKey>>.Accept(
                VirtFusionWireMapper.Open(result.Value!, "list ssh keys").Select(key => VirtFusionWireMapper.ToSshKey(key, "list ssh keys")).ToList());
    }

    /// <summary>
    /// Keys are posted to the top-level ssh_keys path, and the owning user is named by UserId in
    /// the body rather than in the path.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionSshKey>> AddSshKeyAsync(int userId, string name, string publicKey, CancellationToken ct)
    {
        var body = new VirtFusionAddSshKeyWire { UserId = userId, Name = name, PublicKey = publicKey };
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionSshKeyWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionSshKeyWire>>(
                VirtFusionCall.Post("add ssh key", "ssh_keys", [], body), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionSshKey>.Fail(failure)
            : VirtFusionResult<VirtFusionSshKey>.Accept(
                VirtFusionWireMapper.ToSshKey(VirtFusionWireMapper.Open(result.Value!, "add ssh key"), "add ssh key"));
    }

    /// <summary>
    /// Both the relation string and the server id go into the path; relStr=true marks the first as
    /// a relation string, and the body is an empty wire object.
    /// </summary>
    public async Task<VirtFusionResult<VirtFusionConsoleLink>> CreateLoginLinkAsync(string relation, int serverId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionLoginTokensWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionLoginTokensWire>>(
                VirtFusionCall.Post(
                    "create login tokens",
                    VirtFusionPaths.ServerLoginTokens(relation, serverId),
                    [Pair("relStr", "true")],
                    new VirtFusionLoginTokensBodyWire()),
                ct);
        // Besides the opened tokens, the mapper is handed the sender's endpoint to build the
        // console link.
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionConsoleLink>.Fail(failure)
            : VirtFusionResult<VirtFusionConsoleLink>.Accept(
                VirtFusionWireMapper.ToConsoleLink(
                    VirtFusionWireMapper.Open(result.Value!, "create login tokens"),
                    _sender.Endpoint,
                    "create login tokens"));
    }

    /// <summary>
    /// Packages come back in one request inside an envelope, with no paging query.
    /// </summary>
    public async Task<VirtFusionResult<IReadOnlyList<VirtFusionPackage>>> ListPackagesAsync(CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<List<VirtFusionPackageWire>>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<List<VirtFusionPackageWire>>>(
                VirtFusionCall.Get("list packages", "packages"), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<IReadOnlyList<VirtFusionPackage>>.Fail(failure)
            : VirtFusionResult<IReadOnlyList<VirtFusionPackage>>.Accept(
                VirtFusionWireMapper.Open(result.Value!, "list packages").Select(package => VirtFusionWireMapper.ToPackage(package, "list packages")).ToList());
    }

    /// <summary>
    /// Only enabled templates are asked for, and every page is read before the list is returned.
    /// </summary>
    public Task<VirtFusionResult<IReadOnlyList<VirtFusionTemplate>>> ListTemplatesAsync(CancellationToken ct) =>
        ReadAllPagesAsync(
            "list templates",
            "media/templates",
            new[] { Pair("enabled", "true") },
            (VirtFusionTemplateWire template) => VirtFusionWireMapper.ToTemplate(template, "list templates"),
            ct);

    /// <summary>
    /// The package's template groups are reduced to a flat list of template ids by ToTemplateIds.
    /// </summary>
    public async Task<VirtFusionResult<IReadOnlyList<int>>> ListPackageTemplateIdsAsync(int packageId, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<List<VirtFusionTemplateGroupWire>>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<List<VirtFusionTemplateGroupWire>>>(
                VirtFusionCall.Get("list package templates", VirtFusionPaths.PackageTemplates(packageId)), ct);
        return result.Failure is { } failure
            ? VirtFusionResult<IReadOnlyList<int>>.Fail(failure)
            : VirtFusionResult<IReadOnlyList<int>>.Accept(
                VirtFusionWireMapper.ToTemplateIds(VirtFusionWireMapper.Open(result.Value!, "list package templates")));
    }

    /// <summary>
    /// No filter is sent, so the query on each page holds only the paging values.
    /// </summary>
    public Task<VirtFusionResult<IReadOnlyList<VirtFusionHypervisorGroup>>> ListHypervisorGroupsAsync(CancellationToken ct) =>
        ReadAllPagesAsync(
            "list hypervisor groups",
            "compute/hypervisors/groups",
            Array.Empty<KeyValuePair<string, string>>(),
            (VirtFusionHypervisorGroupWire group) => VirtFusionWireMapper.ToHypervisorGroup(group, "list hypervisor groups"),
            ct);

    private static KeyValuePair<string, string> Pair(string name, string value) => new(name, value);

    /// <summary>The query VirtFusion's paginators read for one page of a listing.</summary>
    private static IReadOnlyList<KeyValuePair<string, string>> PageQuery(int page) =>
        new[]
        {
            Pair("results", VirtFusionPaging.PageSize.ToString(CultureInfo.InvariantCulture)),
            Pair("page", page.ToString(CultureInfo.InvariantCulture)),
        };

    /// <summary>
    /// The call's own Operation string labels both Open and ToUser, so the label chosen by each
    /// caller shows up in any mapping error.
    /// </summary>
    private async Task<VirtFusionResult<VirtFusionUser>> ReadUserAsync(VirtFusionCall call, CancellationToken ct)
    {
        VirtFusionResult<VirtFusionEnvelopeWire<VirtFusionUserWire>> result =
            await _sender.SendAsync<VirtFusionEnvelopeWire<VirtFusionUserWire>>(call, ct);
        return result.Failure is { } failure
            ? VirtFusionResult<VirtFusionUser>.Fail(failure)
            : VirtFusionResult<VirtFusionUser>.Accept(
                VirtFusionWireMapper.ToUser(VirtFusionWireMapper.Open(result.Value!, call.Operation), call.Operation));
    }

    /// <summary>
    /// Gathers one listing across pages, mapping each wire item as it arrives; a failed page
    /// discards what was already read and returns that failure.
    /// </summary>
    private async Task<VirtFusionResult<IReadOnlyList<TItem>>> ReadAllPagesAsync<TWire, TItem>(
        string operation,
        string path,
        IReadOnlyList<KeyValuePair<string, string>> filter,
        Func<TWire, TItem> map,
        CancellationToken ct)
        where TWire : class
    {
        // Items from all pages collect here in page order.
        var items = new List<TItem>();
        // The cap bounds the number of requests even if the panel never reports reaching its last
        // page.
        for (int page = VirtFusionPaging.FirstPage; page <= VirtFusionPaging.MaxPages; page++)
        {
            // The filter entries come first and the page entries second in every page's query.
            IReadOnlyList<KeyValuePair<string, string>> query = [.. filter, .. PageQuery(page)];
            VirtFusionResult<VirtFusionPageWire<TWire>> result =
                await _sender.SendAsync<VirtFusionPageWire<TWire>>(
                    VirtFusionCall.Get(operation, path, query), ct);
            // Returns on the first failed page, so the caller never gets a partly filled list.
            if (result.Failure is { } failure)
            {
                return VirtFusionResult<IReadOnlyList<TItem>>.Fail(failure);
            }

            // A page with no Data counts as an empty page rather than an error.
            items.AddRange((result.Value!.Data ?? new List<TWire>()).Select(map));
            // For example, when the panel reports LastPage 3, the loop returns after the response
            // whose CurrentPage is 3, and a CurrentPage above LastPage also ends the loop.
            if (result.Value.CurrentPage >= result.Value.LastPage)
            {
                return VirtFusionResult<IReadOnlyList<TItem>>.Accept(items);
            }
        }

        // A list that still has pages left after the cap is a panel fault, not a
        // reason to show a truncated picker the operator would trust.
        throw new VirtFusionApiException(
            VirtFusionApiFailureKind.Unexpected,
            operation,
            "the list does not end within the pages the plugin reads");
    }
}
