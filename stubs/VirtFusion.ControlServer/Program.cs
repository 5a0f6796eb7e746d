// A plain stand-in for a VirtFusion Control Server (the real one commands hypervisors; none of that
// is rebuilt here). It answers the plug-in's REST calls under /api/v1/ and keeps everything in
// memory, so the plug-in's jobs can run on this machine. It is not part of the plug-in.
// Start: dotnet run --project stubs/VirtFusion.ControlServer -- --urls http://127.0.0.1:5080 --token TOKEN
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
string? token = builder.Configuration["token"];
if (string.IsNullOrWhiteSpace(token))
{
    Console.Error.WriteLine("Refusing to start without a token: pass --token TOKEN.");
    return 1;
}

var catalog = JsonSerializer.Deserialize<Catalog>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")), JsonSerializerOptions.Web)
    ?? throw new InvalidOperationException("catalog.json is empty.");

var gate = new Lock();
var users = new List<User>();
var servers = new List<Server>();
var keys = new List<SshKey>();
int nextUser = 1, nextServer = 1, nextKey = 1;

var app = builder.Build();

// Every request needs the bearer token; a refusal is 401 with an empty body.
byte[] expected = Encoding.UTF8.GetBytes("Bearer " + token);
app.Use(async (ctx, next) =>
{
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(ctx.Request.Headers.Authorization.ToString()), expected))
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

var api = app.MapGroup("/api/v1");

api.MapGet("connect", () => Data(new { status = "ok" }));

// Servers

api.MapGet("servers", (HttpRequest req) =>
{
    lock (gate) return Paged(req, servers.Select(s => ServerJson(s)).ToList());
});

api.MapGet("servers/{id:int}", (int id) =>
{
    lock (gate) return FindServer(id) is { } s ? Data(ServerJson(s)) : Err(404, $"Server {id} not found.");
});

api.MapGet("servers/user/{userId:int}", (int userId) =>
{
    lock (gate)
    {
        if (FindUser(userId) is null) return Err(404, $"User {userId} not found.");
        return Data(servers.Where(s => s.OwnerId == userId).Select(s => ServerJson(s)).ToList());
    }
});

api.MapPost("servers", async (HttpRequest req) =>
{
    var (b, bad) = await Body<CreateServerBody>(req);
    if (b is null) return bad!;
    if (b.PackageId is not { } packageId || b.UserId is not { } userId || b.HypervisorId is not { } groupId || b.Ipv4 is not { } count)
        return Err(422, "packageId, userId, hypervisorId and ipv4 are required.");
    lock (gate)
    {
        if (FindUser(userId) is null) return Err(404, $"User {userId} not found.");
        if (FindPackage(packageId) is not { } package) return Err(404, $"Package {packageId} not found.");
        if (!package.Enabled) return Err(422, $"Package {packageId} is disabled.");
        if (catalog.HypervisorGroups.FirstOrDefault(g => g.Id == groupId) is not { Enabled: true })
            return Err(422, $"Hypervisor group {groupId} is unknown or disabled.");
        if (count < 1) return Err(422, "ipv4 must be at least 1.");
        var used = servers.SelectMany(s => s.Ipv4).ToHashSet();
        var free = Enumerable.Range(10, 245).Select(i => $"192.0.2.{i}").Where(a => !used.Contains(a)).Take(count).ToList();
        if (free.Count < count) return Err(422, "Not enough free IPv4 addresses.");
        var server = new Server
        {
            Id = nextServer++, OwnerId = userId, HypervisorId = 10 * groupId + 1, GroupId = groupId, Ipv4 = free,
        };
        server.UsePackage(package);
        servers.Add(server);
        return Data(ServerJson(server), 201);
    }
});

api.MapPut("servers/{id:int}/modify/name", async (int id, HttpRequest req) =>
{
    var (b, bad) = await Body<NameBody>(req);
    if (b is null) return bad!;
    if (string.IsNullOrWhiteSpace(b.Name)) return Err(422, "name is required.");
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        s.Name = b.Name;
        return Results.NoContent();
    }
});

api.MapPost("servers/{id:int}/build", async (int id, HttpRequest req) =>
{
    var (b, bad) = await Body<BuildBody>(req);
    if (b is null) return bad!;
    if (b.OperatingSystemId is not { } templateId) return Err(422, "operatingSystemId is required.");
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        if (s.Suspended) return Err(423, $"Server {id} is suspended.");
        var template = catalog.Templates.FirstOrDefault(t => t.Id == templateId);
        bool offered = FindPackage(s.PackageId)?.TemplateGroups.Any(g => g.TemplateIds.Contains(templateId)) == true;
        if (template is not { Enabled: true } || !offered)
            return Err(422, $"Template {templateId} is unknown, disabled or not offered by the server's package.");
        if (b.SshKeys?.Any(k => !keys.Any(x => x.Id == k && x.UserId == s.OwnerId)) == true)
            return Err(422, "sshKeys holds an id that is not one of the owner's keys.");
        if (!string.IsNullOrWhiteSpace(b.Name)) s.Name = b.Name;
        // In this stub the build completes within the request, with state and power changed at
        // once. On a real VirtFusion Control Server, a hypervisor installs the template, which
        // takes time.
        s.State = "complete";
        s.Power = "running";
        return Data(ServerJson(s, NewPassword()));
    }
});

api.MapDelete("servers/{id:int}", (int id) =>
{
    lock (gate) return servers.RemoveAll(s => s.Id == id) > 0 ? Results.NoContent() : Err(404, $"Server {id} not found.");
});

api.MapPost("servers/{id:int}/power/{action}", (int id, string action) =>
{
    string? power = action switch
    {
        "boot" or "restart" => "running",
        "shutdown" or "poweroff" => "stopped",
        _ => null,
    };
    if (power is null) return Err(404, $"Unknown power action '{action}'.");
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        s.Power = power;
        return Results.NoContent();
    }
});

api.MapPost("servers/{id:int}/suspend", (int id) => SetSuspended(id, true));
api.MapPost("servers/{id:int}/unsuspend", (int id) => SetSuspended(id, false));

api.MapPost("servers/{id:int}/resetPassword", async (int id, HttpRequest req) =>
{
    var (b, bad) = await Body<ResetBody>(req);
    if (b is null) return bad!;
    if (string.IsNullOrWhiteSpace(b.User)) return Err(422, "user is required.");
    lock (gate)
    {
        // This stub only generates a password and returns it, and no server's password changes. A
        // real Control Server resets the root password on the server itself.
        return FindServer(id) is null ? Err(404, $"Server {id} not found.") : Data(new { expectedPassword = NewPassword() });
    }
});

api.MapPut("servers/{id:int}/package/{packageId:int}", (int id, int packageId) =>
{
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        if (FindPackage(packageId) is not { } package) return Err(404, $"Package {packageId} not found.");
        if (!package.Enabled) return Err(422, $"Package {packageId} is disabled.");
        s.UsePackage(package);
        return Results.NoContent();
    }
});

api.MapGet("servers/{id:int}/traffic", (int id) =>
{
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        var now = DateTimeOffset.UtcNow;
        var start = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        var end = start.AddMonths(1).AddSeconds(-1);
        // Made-up but repeatable use: 50 MB per server id per day of the month so far.
        long total = s.Id * 50_000_000L * now.Day;
        return Data(new
        {
            settings = new { bytesPerGb = 1_000_000_000 },
            monthly = new[] { new { start = Iso(start), end = Iso(end), total, limit = FindPackage(s.PackageId)?.Traffic ?? 0, blocks = 0 } },
        });
    }
});

// Users, SSH keys and login tokens

api.MapGet("users/{relation}/byExtRelation", (HttpContext ctx, string relation) =>
{
    if (ctx.Request.Query["relStr"] != "true") return Err(422, "This stand-in only finds users by relation string (relStr=true).");
    string rel = RawUserSegment(ctx, relation);
    lock (gate) return FindByRelation(rel) is { } u ? Data(u) : Err(404, "No user with that relation string.");
});

api.MapGet("users/{id:int}", (int id) =>
{
    lock (gate) return FindUser(id) is { } u ? Data(u) : Err(404, $"User {id} not found.");
});

api.MapPost("users", async (HttpRequest req) =>
{
    var (b, bad) = await Body<UserBody>(req);
    if (b is null) return bad!;
    if (string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.RelStr))
        return Err(422, "name, email and relStr are required.");
    lock (gate)
    {
        if (FindByRelation(b.RelStr) is not null) return Err(409, "The relation string is already taken.");
        var user = new User(nextUser++, b.Name, b.Email, [b.RelStr]);
        users.Add(user);
        return Data(user, 201);
    }
});

api.MapGet("ssh_keys/user/{userId:int}", (int userId) =>
{
    lock (gate)
    {
        return FindUser(userId) is null ? Err(404, $"User {userId} not found.") : Data(keys.Where(k => k.UserId == userId).ToList());
    }
});

api.MapPost("ssh_keys", async (HttpRequest req) =>
{
    var (b, bad) = await Body<KeyBody>(req);
    if (b is null) return bad!;
    if (b.UserId is not { } userId || string.IsNullOrWhiteSpace(b.Name) || string.IsNullOrWhiteSpace(b.PublicKey))
        return Err(422, "userId, name and publicKey are required.");
    lock (gate)
    {
        if (FindUser(userId) is null) return Err(404, $"User {userId} not found.");
        var key = new SshKey(nextKey++, userId, b.Name, b.PublicKey);
        keys.Add(key);
        return Data(key, 201);
    }
});

api.MapPost("users/{relation}/serverAuthenticationTokens/{serverId:int}", (HttpContext ctx, string relation, int serverId) =>
{
    if (ctx.Request.Query["relStr"] != "true") return Err(422, "This stand-in only finds users by relation string (relStr=true).");
    string rel = RawUserSegment(ctx, relation);
    lock (gate)
    {
        if (FindByRelation(rel) is not { } u) return Err(404, "No user with that relation string.");
        if (FindServer(serverId) is not { } s || s.OwnerId != u.Id) return Err(404, $"Server {serverId} not found for that user.");
        return Data(new
        {
            authentication = new
            {
                endpoint_complete = "/token-login/" + RandomNumberGenerator.GetHexString(48, lowercase: true),
                expiry = Iso(DateTimeOffset.UtcNow.AddMinutes(15)),
            },
        });
    }
});

// Catalogue (read-only)

api.MapGet("packages", () => Data(catalog.Packages.Select(p => new
{
    p.Id, p.Name, p.Enabled, p.Memory, p.PrimaryStorage, p.CpuCores, p.Traffic,
}).ToList()));

api.MapGet("media/templates", (HttpRequest req) => Paged(req, catalog.Templates
    .Where(t => req.Query["enabled"] != "true" || t.Enabled)
    .Select(t => new { t.Id, t.Name }).ToList()));

api.MapGet("media/templates/fromServerPackageSpec/{packageId:int}", (int packageId) =>
    FindPackage(packageId) is not { } p
        ? Err(404, $"Package {packageId} not found.")
        : Data(p.TemplateGroups.Select(g => new
        {
            g.Name,
            templates = catalog.Templates.Where(t => t.Enabled && g.TemplateIds.Contains(t.Id)).Select(t => new { t.Id, t.Name }).ToList(),
        }).ToList()));

api.MapGet("compute/hypervisors/groups", (HttpRequest req) => Paged(req, catalog.HypervisorGroups));

app.Run();
return 0;

// Helpers (called inside the lock where they touch state)

User? FindUser(int id) => users.FirstOrDefault(u => u.Id == id);
User? FindByRelation(string rel) => users.FirstOrDefault(u => u.RelationStrings.Contains(rel));
Server? FindServer(int id) => servers.FirstOrDefault(s => s.Id == id);
Package? FindPackage(int id) => catalog.Packages.FirstOrDefault(p => p.Id == id);

IResult SetSuspended(int id, bool suspend)
{
    lock (gate)
    {
        if (FindServer(id) is not { } s) return Err(404, $"Server {id} not found.");
        if (s.Suspended == suspend) return Err(409, suspend ? $"Server {id} is already suspended." : $"Server {id} is not suspended.");
        s.Suspended = suspend;
        return Results.NoContent();
    }
}

// A snapshot of the server, so the answer is written from copies after the lock is released.
static object ServerJson(Server s, string? password = null)
{
    var resources = new { memory = s.Memory, storage = s.Storage, cpuCores = s.CpuCores };
    return new
    {
        id = s.Id, ownerId = s.OwnerId, name = s.Name, state = s.State, suspended = s.Suspended,
        hypervisor = new { id = s.HypervisorId, groupId = s.GroupId },
        settings = password is null ? (object)new { resources } : new { resources, decryptedPassword = password },
        network = new { interfaces = new[] { new { ipv4 = s.Ipv4.Select(a => new { address = a }).ToList() } } },
    };
}

// The relation as the client escaped it: taken from the raw request target and unescaped once,
// since the routed value leaves %2F encoded.
static string RawUserSegment(HttpContext ctx, string routed)
{
    string raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? "";
    string[] parts = raw.Split('?')[0].Split('/');
    int i = Array.FindIndex(parts, p => p.Equals("users", StringComparison.OrdinalIgnoreCase));
    return i >= 0 && i + 1 < parts.Length ? Uri.UnescapeDataString(parts[i + 1]) : routed;
}

static IResult Data(object value, int status = 200) => Results.Json(new { data = value }, statusCode: status);

static IResult Err(int status, string message) => Results.Json(new { errors = new[] { message } }, statusCode: status);

static IResult Paged<T>(HttpRequest req, IReadOnlyList<T> all)
{
    int Query(string name, int fallback) =>
        !req.Query.ContainsKey(name) ? fallback : int.TryParse(req.Query[name], NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : -1;
    int perPage = Query("results", 20), page = Query("page", 1);
    if (perPage is < 1 or > 200 || page < 1) return Err(422, "results must be 1..200 and page at least 1.");
    int lastPage = Math.Max(1, (all.Count + perPage - 1) / perPage);
    List<T> data = page > lastPage ? [] : all.Skip((page - 1) * perPage).Take(perPage).ToList();
    return Results.Json(new { current_page = page, last_page = lastPage, per_page = perPage, total = all.Count, data });
}

static async Task<(T? Value, IResult? Error)> Body<T>(HttpRequest req) where T : class
{
    try
    {
        return await req.ReadFromJsonAsync<T>() is { } value ? (value, null) : (null, Err(422, "The body must be a JSON object."));
    }
    catch (Exception e) when (e is JsonException or InvalidOperationException or BadHttpRequestException)
    {
        return (null, Err(422, "The body is not readable JSON."));
    }
}

static string NewPassword() =>
    RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 20);

static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

record TemplateGroup(string Name, List<int> TemplateIds);
record Package(int Id, string Name, bool Enabled, int Memory, int PrimaryStorage, int CpuCores, int Traffic, List<TemplateGroup> TemplateGroups);
record Template(int Id, string Name, bool Enabled);
record HypervisorGroup(int Id, string Name, bool Enabled, bool Default);
record Catalog(List<Package> Packages, List<Template> Templates, List<HypervisorGroup> HypervisorGroups);
record User(int Id, string Name, string Email, List<string> RelationStrings);
record SshKey(int Id, int UserId, string Name, string PublicKey);

record CreateServerBody(int? PackageId, int? UserId, int? HypervisorId, int? Ipv4);
record NameBody(string? Name);
record BuildBody(int? OperatingSystemId, string? Name, List<int>? SshKeys, bool? Email);
record ResetBody(string? User, bool? SendMail);
record UserBody(string? Name, string? Email, string? RelStr, bool? SendMail);
record KeyBody(int? UserId, string? Name, string? PublicKey);

class Server
{
    public int Id, OwnerId, HypervisorId, GroupId, PackageId, Memory, Storage, CpuCores;
    public string Name = "", State = "allocated", Power = "stopped";
    public bool Suspended;
    public List<string> Ipv4 = [];

    public void UsePackage(Package p) => (PackageId, Memory, Storage, CpuCores) = (p.Id, p.Memory, p.PrimaryStorage, p.CpuCores);
}
