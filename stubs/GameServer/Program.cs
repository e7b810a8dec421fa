// A stand-in for the game's server, not the real server: no game rule lives here; every rule runs in TowerDefense.Domain.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TowerDefense.Domain;

// Hosts one domain world over HTTP. A background loop passes the real time elapsed since its last
// pass to GameSimulation.Advance about every 100 ms. Endpoints found companies with a random
// bearer token, serve company and world state with SHA-256 ETags, run commands and trigger the
// collapse, touching shared state under the lock on gate.
var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
var world = GameSimulation.CreateWorld();
var tokens = new Dictionary<string, string>();
var gate = new object();

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls(url);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals);
var app = builder.Build();

_ = Task.Run(async () =>
{
    var clock = Stopwatch.StartNew();
    var last = TimeSpan.Zero;
    while (true)
    {
        await Task.Delay(100);
        var now = clock.Elapsed;
        lock (gate) GameSimulation.Advance(world, now - last);
        last = now;
    }
});

// Serializes under the lock (the state is mutable) and answers 304 when If-None-Match holds the body's hash.
IResult Reply(HttpContext http, Func<object> body)
{
    byte[] bytes;
    lock (gate) bytes = JsonSerializer.SerializeToUtf8Bytes(body(), json);
    var tag = "\"" + Convert.ToHexString(SHA256.HashData(bytes))[..32] + "\"";
    http.Response.Headers.ETag = tag;
    if (http.Request.Headers.IfNoneMatch.ToString() == tag) return Results.StatusCode(304);
    return Results.Bytes(bytes, "application/json");
}

bool Authorized(HttpContext http, string id)
{
    lock (gate) return tokens.TryGetValue(id, out var token) && http.Request.Headers.Authorization.ToString() == "Bearer " + token;
}

app.MapPost("/companies", (NameRequest request) =>
{
    var id = Guid.NewGuid().ToString("N");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    try
    {
        lock (gate)
        {
            GameSimulation.CreateCompany(world, id, request.Name ?? "");
            tokens[id] = token;
        }
    }
    catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
    return Results.Ok(new { companyId = id, token });
});

app.MapGet("/companies/{id}", (HttpContext http, string id) =>
    Authorized(http, id) ? Reply(http, () => new { ticks = world.ElapsedTicks, company = world.Companies[id] }) : Results.Unauthorized());

app.MapPost("/companies/{id}/commands", (HttpContext http, string id, GameCommand command) =>
{
    if (!Authorized(http, id)) return Results.Unauthorized();
    lock (gate) return Results.Ok(GameSimulation.Execute(world, id, command));
});

app.MapGet("/world", (HttpContext http) => Reply(http, () => new
{
    nation = world.Nation,
    nations = EvacuationSystem.PublicNations(world),
    events = NationalSystem.PublicEvents(world),
    market = world.Market,
    equipmentMarket = world.EquipmentMarket
}));

app.MapPost("/collapse", (CollapseRequest request) =>
{
    string? refusal;
    lock (gate) refusal = EvacuationSystem.Collapse(world, request.Destinations ?? []);
    return refusal is null ? Results.Ok(new { message = "The nation has fallen." }) : Results.BadRequest(new { message = refusal });
});

app.Run();

record NameRequest(string? Name);
record CollapseRequest(List<string>? Destinations);
