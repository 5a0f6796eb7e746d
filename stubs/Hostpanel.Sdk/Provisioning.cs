// Stand-in for the panel's SDK (not served by any registry): only the members the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The remote server a service lives on, as the panel owner entered it.</summary>
public sealed record PanelServerConnection(string? Host, int? Port, bool Secure, string? ApiToken);

/// <summary>The panel's service and what the plug-in stored for it after it was created.</summary>
public sealed record PanelService(int ServiceId, string? ProvisioningRef);

/// <summary>The client a service belongs to.</summary>
public sealed record PanelClientRef(string ClientReference, string? Name, string? Email);

/// <summary>A product package of the panel.</summary>
public sealed record PanelPackage(string Name);

/// <summary>One account found on the remote side.</summary>
public sealed record PanelAccount(string Reference, string Name, PanelAccountStatus Status);

public sealed record PanelAccountContext(PanelServerConnection? Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection? Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection? Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection? Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection? Server, PanelService Service);

public sealed record PanelTestConnectionContext(PanelServerConnection? Server);

public sealed record PanelListAccountsContext(PanelServerConnection? Server, string? Cursor);

/// <summary>The end of an operation that hands nothing back.</summary>
public sealed record PanelActionResult(PanelOutcome Outcome, PanelRefusalReason? Reason)
{
    public static PanelActionResult Done() => new(PanelOutcome.Done, null);

    public static PanelActionResult AlreadyDone() => new(PanelOutcome.AlreadyDone, null);

    public static PanelActionResult NotFound() => new(PanelOutcome.NotFound, null);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, reason);
}

/// <summary>What a connection test found.</summary>
public sealed record PanelConnectionTestResult(PanelConnectionOutcome Outcome, string? Version, int? AccountCount)
{
    public static PanelConnectionTestResult Connected(string? version, int? accountCount) =>
        new(PanelConnectionOutcome.Connected, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}

/// <summary>One page of the accounts on the remote side, with the cursor of the next.</summary>
public sealed record PanelAccountListResult(
    PanelOutcome Outcome, IReadOnlyList<PanelAccount> Accounts, string? NextCursor, PanelRefusalReason? Reason)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) =>
        new(PanelOutcome.Done, accounts, nextCursor, null);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(PanelOutcome.Refused, [], null, reason);
}

/// <summary>How the panel hands a plug-in its HTTP client for one remote server.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection connection);
}

/// <summary>The account operations every provisioning plug-in offers.</summary>
public interface IProvisioningPlugin
{
    Task<PanelConnectionTestResult> TestServerConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendServerAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendServerAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateServerAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePlanAsync(PanelChangePackageContext context, CancellationToken ct);
}
