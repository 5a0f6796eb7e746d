/*
 * Runs each provider job once against a FakeVirtFusion scripted as a healthy Control Server would
 * answer, then checks the job's result and the exact requests and bodies it sent. CreateContext
 * and Run are also used by the rule tests for the failing paths. Each test gets a fresh fake
 * through _fake, so queues and records never carry between tests.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.VirtualServers;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.VirtFusion.Application;
using static Renrelia.Hostpanel.Plugins.VirtFusion.Tests.Panel;

namespace Renrelia.Hostpanel.Plugins.VirtFusion.Tests;

/// <summary>One test a job of the provider: what it sends to VirtFusion, and what it makes of the answer.</summary>
public sealed class ProviderJobTests
{
    private readonly FakeVirtFusion _fake = new();

    /// <summary>
    /// Service 7 with no stored server yet, client c42, plan "1", image "2" and an SSH key. The
    /// tests expect the client to become relation string hostpanel-c42 and the key to be named
    /// hostpanel-service-7.
    /// </summary>
    internal static VirtualServerCreateContext CreateContext(string name = "web1") =>
        new(Connection, new PanelService(7, null), new PanelClientRef("c42", "Ann", "ann@example.org"),
            name, new VirtualServerPlan("1", null, null, null), "2", null, "ssh-ed25519 AAAA");

    /// <summary>
    /// Any job name not listed is taken as a package id for a plan change, so Run(provider, "2")
    /// moves the server to package 2.
    /// </summary>
    internal static Task<PanelActionResult> Run(VirtFusionProvisioningProvider provider, string job) => job switch
    {
        "start" => provider.StartServerAsync(Account(), default),
        "stop" => provider.StopServerAsync(Account(), default),
        "poweroff" => provider.PowerOffServerAsync(Account(), default),
        "reboot" => provider.RebootServerAsync(Account(), default),
        "suspend" => provider.SuspendServerAsync(new PanelSuspendContext(Connection, Account().Service), default),
        "unsuspend" => provider.UnsuspendServerAsync(Account(), default),
        "terminate" => provider.TerminateServerAsync(new PanelTerminateContext(Connection, Account().Service), default),
        _ => provider.ChangePlanAsync(new PanelChangePackageContext(Connection, Account().Service, new PanelPackage(job)), default),
    };

    [Fact]
    public async Task Create_opens_a_user_then_creates_names_keys_and_builds_the_server()
    {
        // Scripts a first create. No user exists for the relation yet (a 404 in VirtFusion's error
        // form). Package 1 is enabled, template 2 is offered for it and group 1 is enabled. Then
        // each write follows.
        _fake.On("GET users/hostpanel-c42/byExtRelation", 404, Errors)
            .On("GET packages", 200, Items(Package(1, true), Package(2, true)))
            .On("GET media/templates/fromServerPackageSpec/1", 200, """{"data":[{"name":"Debian","templates":[{"id":2,"name":"Debian 12"}]}]}""")
            .On("GET compute/hypervisors/groups", 200, Page(1, 1, Group(1, true)))
            .On("POST users", 201, Data(User("hostpanel-c42")))
            .On("POST servers", 201, Data(Server(name: "", state: "allocated")))
            .On("PUT servers/12/modify/name", 204)
            .On("GET ssh_keys/user/3", 200, Items())
            .On("POST ssh_keys", 201, Data("""{"id":5,"userId":3,"name":"hostpanel-service-7","publicKey":"ssh-ed25519 AAAA"}"""))
            .On("POST servers/12/build", 200, Data(Server(password: "s3cret")));

        var result = await Provider(_fake).CreateServerAsync(CreateContext(), default);

        Assert.Equal(PanelOutcome.Done, result.Outcome);
        // The IP is the built server's first ipv4 address and the password its decryptedPassword.
        Assert.Equal(new VirtualServerInstance("12", "192.0.2.10", null, "s3cret"), result.Value);
        // Calls keeps queries, so the lookup's relStr=true flag must be there in full.
        Assert.Contains("GET users/hostpanel-c42/byExtRelation?relStr=true", _fake.Calls);
        Assert.Equal("hostpanel-c42", _fake.Body("POST users").GetProperty("relStr").GetString());
        // Raw text pins property order too: group 1's id goes out as hypervisorId, and one IPv4
        // address is asked.
        Assert.Equal("""{"packageId":1,"userId":3,"hypervisorId":1,"ipv4":1}""", _fake.Body("POST servers").GetRawText());
        Assert.Equal("web1", _fake.Body("PUT servers/12/modify/name").GetProperty("name").GetString());
        Assert.Equal("hostpanel-service-7", _fake.Body("POST ssh_keys").GetProperty("name").GetString());
        // The build carries template 2, key id 5 from POST ssh_keys, and email turned off.
        Assert.Equal("""{"operatingSystemId":2,"name":"web1","sshKeys":[5],"email":false}""", _fake.Body("POST servers/12/build").GetRawText());
    }

    [Theory]
    [InlineData("start", "power/boot")]
    [InlineData("stop", "power/shutdown")]
    [InlineData("poweroff", "power/poweroff")]
    [InlineData("reboot", "power/restart")]
    public async Task Power_jobs_queue_their_action_on_the_stored_server(string job, string action)
    {
        // Each power job reads the stored server first, so the calls must be exactly that read and
        // then the action.
        _fake.On("GET servers/12", 200, Data(Server())).On("POST servers/12/" + action, 204);

        Assert.Equal(PanelActionResult.Done(), await Run(Provider(_fake), job));
        Assert.Equal(["GET servers/12", "POST servers/12/" + action], _fake.Calls);
    }

    [Fact]
    public async Task Suspend_suspends_a_running_server()
    {
        _fake.On("GET servers/12", 200, Data(Server())).On("POST servers/12/suspend", 204);

        Assert.Equal(PanelActionResult.Done(), await Run(Provider(_fake), "suspend"));
        Assert.Contains("POST servers/12/suspend", _fake.Calls);
    }

    [Fact]
    public async Task Unsuspend_lifts_a_suspension()
    {
        // Unsuspend goes ahead only because the read shows the server suspended.
        _fake.On("GET servers/12", 200, Data(Server(suspended: true))).On("POST servers/12/unsuspend", 204);

        Assert.Equal(PanelActionResult.Done(), await Run(Provider(_fake), "unsuspend"));
        Assert.Contains("POST servers/12/unsuspend", _fake.Calls);
    }

    [Fact]
    public async Task Terminate_deletes_the_server()
    {
        // Termination needs no read: the delete is the only request.
        _fake.On("DELETE servers/12", 204);

        Assert.Equal(PanelActionResult.Done(), await Run(Provider(_fake), "terminate"));
        Assert.Equal(["DELETE servers/12"], _fake.Calls);
    }

    [Fact]
    public async Task Rebuild_looks_the_server_up_and_is_not_supported()
    {
        // Rebuild still reads the server first, but then reports NotSupported without a write.
        _fake.On("GET servers/12", 200, Data(Server()));

        var result = await Provider(_fake).RebuildServerAsync(new VirtualServerRebuildContext(Connection, Account().Service), default);

        Assert.Equal(PanelOutcome.NotSupported, result.Outcome);
        Assert.Equal(["GET servers/12"], _fake.Calls);
    }

    [Fact]
    public async Task Change_plan_moves_the_server_to_an_enabled_package()
    {
        // Package 2 must be among the enabled packages before the move is sent.
        _fake.On("GET servers/12", 200, Data(Server()))
            .On("GET packages", 200, Items(Package(1, true), Package(2, true)))
            .On("PUT servers/12/package/2", 204);

        Assert.Equal(PanelActionResult.Done(), await Run(Provider(_fake), "2"));
        Assert.Contains("PUT servers/12/package/2", _fake.Calls);
    }

    [Fact]
    public async Task Reset_root_password_gives_the_new_password()
    {
        _fake.On("GET servers/12", 200, Data(Server()))
            .On("POST servers/12/resetPassword", 200, Data("""{"expectedPassword":"n3w"}"""));

        var result = await Provider(_fake).ResetRootPasswordAsync(new PanelChangePasswordContext(Connection, Account().Service), default);

        Assert.Equal("n3w", result.Value!.Password);
        // The reset targets root with mail off; the new password comes from expectedPassword.
        Assert.Equal("""{"user":"root","sendMail":false}""", _fake.Body("POST servers/12/resetPassword").GetRawText());
    }

    [Fact]
    public async Task Console_signs_in_under_the_owners_own_relation_string()
    {
        // User 3 owns server 12 and holds two relation strings. The token must be asked under
        // hostpanel-c42, not the first one, billing-9.
        _fake.On("GET servers/12", 200, Data(Server()))
            .On("GET users/3", 200, Data(User("billing-9", "hostpanel-c42")))
            .On("POST users/hostpanel-c42/serverAuthenticationTokens/12", 200,
                Data("""{"authentication":{"endpoint_complete":"/token-login/abc","expiry":"2026-12-15T10:00:00+00:00"}}"""));

        var result = await Provider(_fake).CreateConsoleSessionAsync(Account(), default);

        // The relative endpoint_complete is joined to the connection's scheme, host and port, and
        // the expiry is read with its offset.
        Assert.Equal(new VirtualServerConsole("https://vf.example.test:8443/token-login/abc", new DateTimeOffset(2026, 12, 15, 10, 0, 0, TimeSpan.Zero)), result.Value);
        Assert.Contains("POST users/hostpanel-c42/serverAuthenticationTokens/12?relStr=true", _fake.Calls);
    }

    [Fact]
    public async Task Usage_reports_sizes_and_the_current_periods_traffic_against_its_allowance()
    {
        // The fake clock sits inside the second monthly period, so only that entry counts.
        var now = new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.Zero);
        _fake.On("GET servers/12", 200, Data(Server()))
            .On("GET servers/12/traffic", 200, Data("""
                {"settings":{"bytesPerGb":1073741824},"monthly":[
                 {"start":"2026-11-01T00:00:00+00:00","end":"2026-11-30T23:59:59+00:00","total":1,"limit":1000,"blocks":0},
                 {"start":"2026-12-01T00:00:00+00:00","end":"2026-12-31T23:59:59+00:00","total":52428800,"limit":1000,"blocks":24}]}
                """));

        var result = await Provider(_fake, new FakeTimeProvider(now)).GetServerUsageAsync(Account(), default);

        // Memory 1024 becomes 1L << 30 bytes and storage 25 becomes 25L << 30. Traffic used is
        // total as given, 52428800. The allowance is (limit + blocks) × bytesPerGb = (1000 + 24) ×
        // 2^30 = 1024L << 30. The last value is the clock's now.
        Assert.Equal(new VirtualServerUsage(null, null, null, 1L << 30, null, 25L << 30, 52428800, 1024L << 30, now), result.Value);
    }

    [Fact]
    public async Task Images_gather_every_page_of_enabled_templates_once()
    {
        // Two answers for one call: the first request gets page 1 of 2 and the next gets page 2.
        // Ubuntu is on both pages but appears once in the result.
        _fake.On("GET media/templates", 200, Page(1, 2, """{"id":2,"name":"Debian 12"}""", """{"id":3,"name":"Ubuntu"}"""))
            .On("GET media/templates", 200, Page(2, 2, """{"id":3,"name":"Ubuntu"}"""));

        var result = await Provider(_fake).ListImagesAsync(new VirtualServerCatalogContext(Connection), default);

        Assert.Equal([new("2", "Debian 12"), new("3", "Ubuntu")], result.Value!);
        // Templates are asked enabled only, 200 per page, page after page up to last_page.
        Assert.Equal(["GET media/templates?enabled=true&results=200&page=1", "GET media/templates?enabled=true&results=200&page=2"], _fake.Calls);
    }

    [Fact]
    public async Task Plans_are_the_enabled_packages()
    {
        _fake.On("GET packages", 200, Items(Package(1, true), Package(2, false)));

        var result = await Provider(_fake).ListPlansAsync(new VirtualServerCatalogContext(Connection), default);

        // Disabled package 2 is dropped. Small's memory 1024 and storage 25 become 1 GiB and 25
        // GiB in bytes, with one core.
        Assert.Equal([new VirtualServerPlan("1", 1, 1L << 30, 25L << 30) { DisplayName = "Small" }], result.Value!);
    }

    [Fact]
    public async Task Locations_are_the_enabled_hypervisor_groups()
    {
        _fake.On("GET compute/hypervisors/groups", 200, Page(1, 1, Group(1, true), Group(2, false)));

        var result = await Provider(_fake).ListLocationsAsync(new VirtualServerCatalogContext(Connection), default);

        // Disabled group 2 is left out; an enabled group's id and name become the location.
        Assert.Equal([new VirtualServerLocation("1", "London")], result.Value!);
    }

    [Fact]
    public async Task Connection_test_connects_and_counts_the_servers()
    {
        _fake.On("GET connect", 200, Data("{}")).On("GET servers", 200, Page(1, 3, Server()));

        var result = await Provider(_fake).TestServerConnectionAsync(new PanelTestConnectionContext(Connection), default);

        // The count is the page's total, 450, not the one server listed on it.
        Assert.Equal(PanelConnectionTestResult.Connected(null, 450), result);
    }

    [Fact]
    public async Task List_reads_the_page_the_cursor_names_and_points_to_the_next()
    {
        // Cursor "2" is sent as page=2. last_page is 3, so the next cursor is "3", and suspended
        // server 13 is listed as Suspended.
        _fake.On("GET servers", 200, Page(2, 3, Server(), Server(id: 13, name: "web2", suspended: true)));

        var result = await Provider(_fake).ListServersAsync(new PanelListAccountsContext(Connection, "2"), default);

        Assert.Equal(
            [new PanelAccount("12", "web1", PanelAccountStatus.Active), new PanelAccount("13", "web2", PanelAccountStatus.Suspended)],
            result.Accounts);
        Assert.Equal("3", result.NextCursor);
        Assert.Equal(["GET servers?results=200&page=2"], _fake.Calls);
    }
}
