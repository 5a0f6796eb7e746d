/*
 * Checks the rules the provider's jobs keep, each test scripting a FakeVirtFusion for one branch.
 * It covers refusals made before any request, the order of checks in create, and how create
 * resumes or adopts earlier work. It also covers how statuses, bodies and transport faults map to
 * refusals or VirtFusionApiException kinds, suspended and unbuilt servers, the list cursor and
 * which traffic period counts. Many tests assert on the fake's records as much as on results, so a
 * change that adds or drops a request shows up here.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Enums;
using Renrelia.Hostpanel.Plugins.VirtFusion.Domain.Exceptions;
using static Renrelia.Hostpanel.Plugins.VirtFusion.Tests.Panel;
using static Renrelia.Hostpanel.Plugins.VirtFusion.Tests.ProviderJobTests;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Tests;

/// <summary>The rules the jobs rest on: refusals, the create branches, the error mapping, states, paging and traffic.</summary>
public sealed class ProviderRuleTests
{
    private readonly FakeVirtFusion _fake = new();

    [Fact]
    public async Task Every_job_refuses_a_connection_without_a_token_and_sends_nothing()
    {
        var provider = Provider(_fake);
        // No port and a whitespace-only token; every job must refuse this as PluginNotConfigured.
        var none = new PanelServerConnection("vf.example.test", null, true, " ");
        var account = new PanelAccountContext(none, new PanelService(7, "12"));
        var catalog = new VirtualServerCatalogContext(none);

        PanelRefusalReason?[] reasons =
        [
            (await provider.CreateServerAsync(CreateContext() with { Server = none }, default)).Reason,
            (await provider.StartServerAsync(account, default)).Reason,
            (await provider.StopServerAsync(account, default)).Reason,
            (await provider.PowerOffServerAsync(account, default)).Reason,
            (await provider.RebootServerAsync(account, default)).Reason,
            (await provider.SuspendServerAsync(new PanelSuspendContext(none, account.Service), default)).Reason,
            (await provider.UnsuspendServerAsync(account, default)).Reason,
            (await provider.TerminateServerAsync(new PanelTerminateContext(none, account.Service), default)).Reason,
            (await provider.RebuildServerAsync(new VirtualServerRebuildContext(none, account.Service), default)).Reason,
            (await provider.ChangePlanAsync(new PanelChangePackageContext(none, account.Service, new PanelPackage("2")), default)).Reason,
            (await provider.ResetRootPasswordAsync(new PanelChangePasswordContext(none, account.Service), default)).Reason,
            (await provider.CreateConsoleSessionAsync(account, default)).Reason,
            (await provider.GetServerUsageAsync(account, default)).Reason,
            (await provider.ListImagesAsync(catalog, default)).Reason,
            (await provider.ListPlansAsync(catalog, default)).Reason,
            (await provider.ListLocationsAsync(catalog, default)).Reason,
            (await provider.ListServersAsync(new PanelListAccountsContext(null, null), default)).Reason,
        ];

        Assert.All(reasons, reason => Assert.Equal(PanelRefusalReason.PluginNotConfigured, reason));
        // The connection test reports AuthenticationFailed rather than a refusal reason.
        Assert.Equal(PanelConnectionOutcome.AuthenticationFailed,
            (await provider.TestServerConnectionAsync(new PanelTestConnectionContext(null), default)).Outcome);
        // Nothing reached the fake, so every refusal above came before any request.
        Assert.Empty(_fake.Sent);
    }

    [Fact]
    public async Task Create_refuses_a_name_that_is_no_hostname_before_any_request()
    {
        // The underscore and the label starting with a hyphen make this no hostname. It must be
        // refused as InvalidInput before anything is sent.
        var result = await Provider(_fake).CreateServerAsync(CreateContext("web_1.-bad"), default);

        Assert.Equal(PanelRefusalReason.InvalidInput, result.Reason);
        Assert.Empty(_fake.Sent);
    }

    /// <summary>
    /// Each row breaks one check while the others pass: a disabled package, a template list that
    /// offers 9 rather than the asked 2, or a disabled group. The reason tells which failed.
    /// </summary>
    [Theory]
    [InlineData(false, 2, true, PanelRefusalReason.PlanNotAvailable)]
    [InlineData(true, 9, true, PanelRefusalReason.ImageNotAvailable)]
    [InlineData(true, 2, false, PanelRefusalReason.ConfigurationInvalid)]
    public async Task Create_makes_no_user_until_package_template_and_group_pass(
        bool packageEnabled, int offered, bool groupEnabled, PanelRefusalReason reason)
    {
        _fake.On("GET users/hostpanel-c42/byExtRelation", 404, Errors)
            .On("GET packages", 200, Items(Package(1, packageEnabled)))
            .On("GET media/templates/fromServerPackageSpec/1", 200, $$"""{"data":[{"templates":[{"id":{{offered}}}]}]}""")
            .On("GET compute/hypervisors/groups", 200, Page(1, 1, Group(1, groupEnabled)));

        var result = await Provider(_fake).CreateServerAsync(CreateContext(), default);

        Assert.Equal(reason, result.Reason);
        // No user may be created while any of these checks fails.
        Assert.DoesNotContain("POST users", _fake.Calls);
    }

    [Fact]
    public async Task Create_resumes_the_built_server_of_an_earlier_attempt_without_a_second()
    {
        // The user exists and owns server 12, named web1 and complete, beside unrelated server 11.
        _fake.On("GET users/hostpanel-c42/byExtRelation", 200, Data(User("hostpanel-c42")))
            .On("GET servers/user/3", 200, Items(Server(id: 11, name: "other"), Server()))
            .On("GET servers/12", 200, Data(Server()));

        var result = await Provider(_fake).CreateServerAsync(CreateContext(), default);

        Assert.Equal(PanelOutcome.AlreadyDone, result.Outcome);
        // The build password is not given again, so the instance has a null password and
        // PasswordUnknown set.
        Assert.Equal(new VirtualServerInstance("12", "192.0.2.10", null, null) { PasswordUnknown = true }, result.Value);
        // Only three requests are sent: the user lookup, the user's servers and the server read,
        // with no package checks and no writes.
        Assert.Equal(3, _fake.Sent.Count);
    }

    [Fact]
    public async Task Create_adopts_an_unnamed_server_and_reuses_a_stored_key()
    {
        _fake.On("GET users/hostpanel-c42/byExtRelation", 200, Data(User("hostpanel-c42")))
            .On("GET servers/user/3", 200, Items(Server(id: 15, name: "", state: "allocated")))
            .On("GET packages", 200, Items(Package(1, true)))
            .On("GET media/templates/fromServerPackageSpec/1", 200, """{"data":[{"templates":[{"id":2}]}]}""")
            .On("GET compute/hypervisors/groups", 200, Page(1, 1, Group(1, true)))
            .On("GET servers/15", 200, Data(Server(id: 15, name: "", state: "allocated")))
            .On("PUT servers/15/modify/name", 204)
            .On("GET ssh_keys/user/3", 200, Items("""{"id":5,"publicKey":" ssh-ed25519 AAAA\n"}"""))
            .On("POST servers/15/build", 200, Data(Server(id: 15, password: "pw")));

        var result = await Provider(_fake).CreateServerAsync(CreateContext(), default);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // DoesNotContain compares whole entries, so this rules out a bare POST servers but not
        // POST servers/15/build.
        Assert.DoesNotContain("POST servers", _fake.Calls);
        Assert.DoesNotContain("POST ssh_keys", _fake.Calls);
        Assert.Equal("[5]", _fake.Body("POST servers/15/build").GetProperty("sshKeys").GetRawText());
    }

    /// <summary>
    /// A status with a body in VirtFusion's JSON form, or an empty one for 401, becomes an outcome,
    /// not an exception.
    /// </summary>
    [Theory]
    [InlineData(401, "", PanelOutcome.Refused, PanelRefusalReason.NotPermitted)]
    [InlineData(403, """{"msg":"no permission"}""", PanelOutcome.Refused, PanelRefusalReason.NotPermitted)]
    [InlineData(404, Errors, PanelOutcome.NotFound, null)]
    [InlineData(409, Errors, PanelOutcome.Refused, PanelRefusalReason.InvalidRequest)]
    [InlineData(422, Errors, PanelOutcome.Refused, PanelRefusalReason.InvalidInput)]
    [InlineData(423, Errors, PanelOutcome.Refused, PanelRefusalReason.Locked)]
    public async Task A_refusal_in_VirtFusions_own_form_reaches_the_panel(int status, string body, PanelOutcome outcome, PanelRefusalReason? reason)
    {
        _fake.On("GET servers/12", status, body);

        Assert.Equal(new PanelActionResult(outcome, reason), await Run(Provider(_fake), "start"));
    }

    /// <summary>
    /// A 404 with an HTML body is not read as NotFound. A 200 that is not JSON, or has no server
    /// id, is Unexpected. 503 and 504 map to Unreachable and TimedOut.
    /// </summary>
    [Theory]
    [InlineData(404, "<html>Not Found</html>", VirtFusionApiFailureKind.Unexpected)]
    [InlineData(500, Errors, VirtFusionApiFailureKind.Unexpected)]
    [InlineData(503, "", VirtFusionApiFailureKind.Unreachable)]
    [InlineData(504, "", VirtFusionApiFailureKind.TimedOut)]
    [InlineData(200, "<html>", VirtFusionApiFailureKind.Unexpected)]
    [InlineData(200, """{"data":{"name":"web1"}}""", VirtFusionApiFailureKind.Unexpected)]
    public async Task An_answer_that_names_no_refusal_is_thrown_by_its_kind(int status, string body, VirtFusionApiFailureKind kind)
    {
        _fake.On("GET servers/12", status, body);

        Assert.Equal(kind, (await Assert.ThrowsAsync<VirtFusionApiException>(() => Run(Provider(_fake), "start"))).Kind);
    }

    [Fact]
    public async Task Transport_faults_are_thrown_by_their_kind()
    {
        // Four answers are queued and each Run takes the next, in the order of the kinds listed
        // below.
        _fake.On("GET servers/12", (_, _) => throw new HttpRequestException("refused"))
            .On("GET servers/12", (request, _) => Task.FromResult(FakeVirtFusion.Answer(request, 200, new string(' ', 8 * 1024 * 1024 + 1))))
            .On("GET servers/12", (request, _) =>
            {
                var answer = FakeVirtFusion.Answer(request, 200, Data(Server()));
                // The answer claims a request to the host without port 8443, unlike the
                // connection, and is Unexpected despite a valid body.
                answer.RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://vf.example.test/api/v1/servers/12");
                return Task.FromResult(answer);
            })
            .On("GET servers/12", 302, "");

        foreach (var kind in new[] { VirtFusionApiFailureKind.Unreachable, VirtFusionApiFailureKind.Unexpected, VirtFusionApiFailureKind.Unexpected, VirtFusionApiFailureKind.Unexpected })
        {
            Assert.Equal(kind, (await Assert.ThrowsAsync<VirtFusionApiException>(() => Run(Provider(_fake), "start"))).Kind);
        }
    }

    [Fact]
    public async Task A_Control_Server_that_does_not_answer_within_the_deadline_times_out()
    {
        var time = new FakeTimeProvider();
        var asked = new TaskCompletionSource();
        // This answer never comes on its own; it ends only when the provider cancels ct.
        _fake.On("GET servers/12", async (request, ct) =>
        {
            // Signals that the request is in flight, so the clock moves only after the provider is
            // waiting on it.
            asked.SetResult();
            await Task.Delay(Timeout.Infinite, ct);
            return FakeVirtFusion.Answer(request, 200, "");
        });

        Task<PanelActionResult> start = Run(Provider(_fake, time), "start");
        await asked.Task;
        // 31 seconds on the fake clock must pass the provider's deadline, and the test expects
        // TimedOut rather than a plain cancellation.
        time.Advance(TimeSpan.FromSeconds(31));

        Assert.Equal(VirtFusionApiFailureKind.TimedOut, (await Assert.ThrowsAsync<VirtFusionApiException>(() => start)).Kind);
    }

    /// <summary>
    /// On a suspended server, stop and suspend are already done. Start, reboot and a plan change
    /// are refused as ServiceInactive. Each job stops after the read.
    /// </summary>
    [Theory]
    [InlineData("start", PanelOutcome.Refused)]
    [InlineData("stop", PanelOutcome.AlreadyDone)]
    [InlineData("reboot", PanelOutcome.Refused)]
    [InlineData("suspend", PanelOutcome.AlreadyDone)]
    [InlineData("2", PanelOutcome.Refused)]
    public async Task A_suspended_server_gets_no_power_or_plan_change(string job, PanelOutcome outcome)
    {
        _fake.On("GET servers/12", 200, Data(Server(suspended: true)));

        var result = await Run(Provider(_fake), job);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(outcome == PanelOutcome.Refused ? PanelRefusalReason.ServiceInactive : null, result.Reason);
        Assert.Equal(["GET servers/12"], _fake.Calls);
    }

    [Fact]
    public async Task An_unbuilt_server_is_unsettled_for_power_and_password_reset()
    {
        // An empty name and the allocated state mark a server not yet built.
        _fake.On("GET servers/12", 200, Data(Server(name: "", state: "allocated")));
        var provider = Provider(_fake);

        var start = await Assert.ThrowsAsync<VirtFusionApiException>(() => Run(provider, "start"));
        var reset = await Assert.ThrowsAsync<VirtFusionApiException>(
            () => provider.ResetRootPasswordAsync(new PanelChangePasswordContext(Connection, Account().Service), default));

        Assert.Equal([VirtFusionApiFailureKind.Unsettled, VirtFusionApiFailureKind.Unsettled], [start.Kind, reset.Kind]);
        // Every call is the read: neither job sends its action for an unbuilt server.
        Assert.All(_fake.Calls, call => Assert.Equal("GET servers/12", call));
    }

    [Fact]
    public async Task Unsuspend_settles_a_conflict_from_a_fresh_read()
    {
        // The first read shows the server suspended and the unsuspend gets 409. The second read,
        // the last queued answer, shows it running, so the conflict counts as already done.
        _fake.On("GET servers/12", 200, Data(Server(suspended: true)))
            .On("GET servers/12", 200, Data(Server()))
            .On("POST servers/12/unsuspend", 409, Errors);

        Assert.Equal(PanelActionResult.AlreadyDone(), await Run(Provider(_fake), "unsuspend"));
    }

    [Theory]
    [InlineData(404, PanelOutcome.AlreadyDone, null)]
    [InlineData(423, PanelOutcome.Refused, PanelRefusalReason.Locked)]
    public async Task Terminate_takes_a_missing_server_as_gone_and_a_locked_one_as_refused(int status, PanelOutcome outcome, PanelRefusalReason? reason)
    {
        // A 404 delete is taken as already gone, and a 423 as a Locked refusal.
        _fake.On("DELETE servers/12", status, Errors);

        Assert.Equal(new PanelActionResult(outcome, reason), await Run(Provider(_fake), "terminate"));
    }

    [Fact]
    public async Task The_list_cursor_is_read_in_its_one_spelling_and_ends_on_the_last_page()
    {
        _fake.On("GET servers", 200, Page(3, 3, Server()));
        var provider = Provider(_fake);

        // Cursor "03" is refused as InvalidRequest without a request, since only "3" is the
        // accepted spelling of page 3.
        var refused = await provider.ListServersAsync(new PanelListAccountsContext(Connection, "03"), default);
        var last = await provider.ListServersAsync(new PanelListAccountsContext(Connection, "3"), default);

        Assert.Equal(PanelRefusalReason.InvalidRequest, refused.Reason);
        // Page 3 of 3 is the last, so there is no next cursor.
        Assert.Equal((PanelOutcome.Done, null), (last.Outcome, last.NextCursor));
        Assert.Equal(["GET servers?results=200&page=3"], _fake.Calls);
    }

    [Fact]
    public async Task Traffic_counts_only_the_period_holding_now_with_zero_as_unlimited_and_decimal_gigabytes_by_default()
    {
        // The clock starts in the first period, then moves one period on, then past every listed
        // one.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 11, 15, 0, 0, 0, TimeSpan.Zero));
        // No bytesPerGb setting here, so gigabytes default to 10^9 bytes.
        _fake.On("GET servers/12", 200, Data(Server()))
            .On("GET servers/12/traffic", 200, Data("""
                {"monthly":[
                 {"start":"2026-11-01T00:00:00+00:00","end":"2026-11-30T23:59:59+00:00","total":7,"limit":10,"blocks":0},
                 {"start":"2026-12-01T00:00:00+00:00","end":"2026-12-31T23:59:59+00:00","total":9,"limit":0,"blocks":0}]}
                """));
        var provider = Provider(_fake, time);

        var november = (await provider.GetServerUsageAsync(Account(), default)).Value!;
        time.SetUtcNow(new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero));
        var december = (await provider.GetServerUsageAsync(Account(), default)).Value!;
        time.SetUtcNow(new DateTimeOffset(2027, 1, 15, 0, 0, 0, TimeSpan.Zero));
        var january = (await provider.GetServerUsageAsync(Account(), default)).Value!;

        // First period: used 7, allowance 10 × 10^9 = 10_000_000_000.
        Assert.Equal((7L, 10_000_000_000L), (november.TrafficUsedBytes, november.TrafficAllowanceBytes));
        // A limit of 0 means unlimited, so the allowance is null while used still counts.
        Assert.Equal((9L, null), (december.TrafficUsedBytes, december.TrafficAllowanceBytes));
        // No period holds the clock, so both are null, not zero or the last period's values.
        Assert.Equal((null, null), (january.TrafficUsedBytes, january.TrafficAllowanceBytes));
    }
}
