/*
 * Each public To method takes one deserialised wire object, plus the name of the operation that
 * asked for it, and builds the matching Domain record. A required field that is null raises,
 * through Missing, a VirtFusionApiException of kind Unexpected that carries that operation name.
 * Server summaries go through ToServer first, so a list entry must have the same required fields
 * as a single server. Text times pass through ReadTime, which turns anything unreadable into null
 * and never throws.
 */
using System.Globalization;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Infrastructure;

/// <summary>
/// Turns VirtFusion's answers into the plugin's own records. A field the plugin cannot do without
/// is required, and an answer missing it is reported under the operation that asked; any other
/// field that is missing is read as unknown.
/// </summary>
internal static class VirtFusionWireMapper
{
    /// <summary>The payload of an answer that holds it in <c>data</c>.</summary>
    public static T Open<T>(VirtFusionEnvelopeWire<T> envelope, string operation) =>
        envelope.Data ?? throw Missing(operation, "data");

    /// <summary>
    /// A page with no data gives an empty list. One entry without an id, owner or state throws and
    /// fails the whole page. The paging numbers are passed on as they came.
    /// </summary>
    public static VirtFusionPage<VirtFusionServerSummary> ToServerPage(
        VirtFusionPageWire<VirtFusionServerSummaryWire> page, string operation) =>
        new((page.Data ?? []).Select(server => ToSummary(server, operation)).ToList(), page.CurrentPage, page.LastPage, page.Total);

    public static IReadOnlyList<VirtFusionServerSummary> ToUserServers(List<VirtFusionUserServerWire> servers, string operation) =>
        servers.Select(server => ToSummary(server, operation)).ToList();

    public static VirtFusionServer ToServer(VirtFusionServerWire server, string operation)
    {
        // With no settings or resources, memory, storage and CPU cores all stay null rather than
        // zero.
        VirtFusionResourcesWire? resources = server.Settings?.Resources;
        // The address is the first non-empty IPv4 across all interfaces in order. Interfaces
        // holding [] and ["", "a"] give "a", and none at all gives an empty string. The name may
        // also be empty, but id, owner and state are required.
        return new VirtFusionServer(
            server.Id ?? throw Missing(operation, "server id"),
            server.Name ?? string.Empty,
            server.OwnerId ?? throw Missing(operation, "server owner"),
            server.State ?? throw Missing(operation, "server state"),
            server.Suspended ?? false,
            server.Hypervisor?.GroupId,
            server.Network?.Interfaces?
                .SelectMany(face => face.Ipv4 ?? [])
                .Select(address => address.Address)
                .FirstOrDefault(address => !string.IsNullOrEmpty(address)) ?? string.Empty,
            resources?.Memory,
            resources?.Storage,
            resources?.CpuCores);
    }

    /// <summary>A built server, with the root password the build generated where the answer names one.</summary>
    public static VirtFusionBuiltServer ToBuiltServer(VirtFusionServerWire server, string operation) =>
        new(ToServer(server, operation),
            server.Settings?.DecryptedPassword is { Length: > 0 } password ? new VirtFusionGeneratedPassword(password) : null);

    /// <summary>
    /// ToBuiltServer gives no password when the answer has none, but here a reset without a
    /// non-empty password is an error.
    /// </summary>
    public static VirtFusionGeneratedPassword ToPassword(VirtFusionPasswordResetWire reset, string operation) =>
        reset.ExpectedPassword is { Length: > 0 } password
            ? new VirtFusionGeneratedPassword(password)
            : throw Missing(operation, "password");

    /// <summary>The counted periods; one whose start or end cannot be read is left out.</summary>
    public static VirtFusionTraffic ToTraffic(VirtFusionTrafficWire traffic) =>
        new(traffic.Settings?.BytesPerGb is > 0 and long bytesPerGb ? bytesPerGb : VirtFusionTraffic.DefaultBytesPerGb,
            (traffic.Monthly ?? [])
                .Select(period => (Period: period, Start: ReadTime(period.Start), End: ReadTime(period.End)))
                .Where(read => read.Start is not null && read.End is not null)
                .Select(read => new VirtFusionTrafficPeriod(
                    read.Start!.Value,
                    read.End!.Value,
                    read.Period.Total ?? 0,
                    read.Period.Limit ?? 0,
                    read.Period.Blocks ?? 0))
                .ToList());

    /// <summary>
    /// Only the id is required; missing relation strings become an empty list.
    /// </summary>
    public static VirtFusionUser ToUser(VirtFusionUserWire user, string operation) =>
        new(user.Id ?? throw Missing(operation, "user id"), user.RelationStrings ?? []);

    /// <summary>
    /// A key needs both its id and its public key text.
    /// </summary>
    public static VirtFusionSshKey ToSshKey(VirtFusionSshKeyWire key, string operation) =>
        new(key.Id ?? throw Missing(operation, "key id"), key.PublicKey ?? throw Missing(operation, "public key"));

    /// <summary>The sign-in link: the path VirtFusion gives, on the Control Server's own scheme, host and port.</summary>
    public static VirtFusionConsoleLink ToConsoleLink(VirtFusionLoginTokensWire tokens, VirtFusionEndpoint endpoint, string operation) =>
        new(new Uri(
                new Uri(endpoint.BaseAddress.GetLeftPart(UriPartial.Authority)),
                tokens.Authentication?.EndpointComplete ?? throw Missing(operation, "sign-in path")),
            ReadTime(tokens.Authentication.Expiry));

    /// <summary>
    /// Sizes stay null when missing, while a missing enabled flag is read as false.
    /// </summary>
    public static VirtFusionPackage ToPackage(VirtFusionPackageWire package, string operation) =>
        new(package.Id ?? throw Missing(operation, "package id"),
            package.Name ?? string.Empty,
            package.Enabled ?? false,
            package.Memory,
            package.PrimaryStorage,
            package.CpuCores);

    public static VirtFusionTemplate ToTemplate(VirtFusionTemplateWire template, string operation) =>
        new(template.Id ?? throw Missing(operation, "template id"), template.Name ?? string.Empty);

    /// <summary>The identifiers of every template in every group; an entry without one is left out.</summary>
    public static IReadOnlyList<int> ToTemplateIds(List<VirtFusionTemplateGroupWire> groups) =>
        groups.SelectMany(group => group.Templates ?? [])
            .Where(template => template.Id is not null)
            .Select(template => template.Id!.Value)
            .ToList();

    public static VirtFusionHypervisorGroup ToHypervisorGroup(VirtFusionHypervisorGroupWire group, string operation) =>
        new(group.Id ?? throw Missing(operation, "group id"),
            group.Name ?? string.Empty,
            group.Enabled ?? false,
            group.Default ?? false);

    /// <summary>
    /// Null or unparseable text gives null. Text without an offset is read as UTC, and text with an
    /// offset keeps it.
    /// </summary>
    private static DateTimeOffset? ReadTime(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset time)
            ? time
            : null;

    /// <summary>
    /// The message names only the field, with the operation carried separately: Missing("list",
    /// "user id") gives "the answer has no user id".
    /// </summary>
    private static VirtFusionApiException Missing(string operation, string what) =>
        new(VirtFusionApiFailureKind.Unexpected, operation, $"the answer has no {what}");

    /// <summary>
    /// Builds the full server first so the required checks apply, then keeps only id, name, state,
    /// suspension and sizes. The owner, hypervisor group and address are dropped.
    /// </summary>
    private static VirtFusionServerSummary ToSummary(VirtFusionServerWire server, string operation)
    {
        VirtFusionServer full = ToServer(server, operation);
        return new VirtFusionServerSummary(
            full.Id, full.Name, full.State, full.Suspended, full.MemoryMb, full.StorageGb, full.CpuCores);
    }
}
