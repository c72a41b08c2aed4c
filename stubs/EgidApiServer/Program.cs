// Stands in for the remote game-info API that EgidProxyApi calls: "ServiceEndPoint" (the master game list,
// under /mgl-api) and "EgmtEndPoint" (game info, under /egmt-api), with the paths of Egid.EgidApi.
// Usage: dotnet run --project stubs/EgidApiServer -- --urls http://127.0.0.1:5180 [--MglPath <file.gz>]
//        [--Username <name>] [--Password <password>]; the options may also be given as environment variables
// (ASPNETCORE_URLS, MglPath, Username, Password). The master game list is read from MglPath on each request
// (404 while the file is missing); games are kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Ixtelin.GameManagerServiceLib.Egid;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var mglPath = app.Configuration["MglPath"];
var username = app.Configuration["Username"] ?? "admin";
var password = app.Configuration["Password"] ?? "admin";
var staging = new List<JsonObject>();
var production = new List<JsonObject>();
var gate = new object();
var nextId = 1;

bool Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Basic "))
        return false;
    var pair = Encoding.Latin1.GetString(Convert.FromBase64String(header.Substring(6)));
    return pair == username + ":" + password;
}

JsonObject Find(List<JsonObject> games, Guid entryGuid) =>
    games.FirstOrDefault(g => Guid.TryParse((string)g["entry_guid"], out var guid) && guid == entryGuid);

IResult List(HttpContext context, List<JsonObject> games, int? limit, int? offset, string filter)
{
    if (!Authorized(context.Request))
        return Results.Unauthorized();
    lock (gate)
    {
        var matching = games.Where(g => string.IsNullOrEmpty(filter)
            || ((string)g["game_title"] ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)
            || ((string)g["display_name32_bit"] ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        context.Response.Headers["X-Total-Count"] = matching.Count.ToString();
        var page = new JsonArray(matching.Skip(offset ?? 0).Take(limit ?? 20).Select(g => g.DeepClone()).ToArray());
        return Results.Text(page.ToJsonString(), "application/json");
    }
}

var mgl = app.MapGroup("/mgl-api");
mgl.MapMethods(EgidApi.GetLatestMgl, new[] { "GET", "HEAD" }, async context =>
{
    if (string.IsNullOrEmpty(mglPath) || !File.Exists(mglPath))
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return;
    }

    var body = await File.ReadAllBytesAsync(mglPath);
    var hash = Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant();
    context.Response.Headers.ETag = "\"" + hash + "\"";
    if (context.Request.Headers.IfNoneMatch.ToString().Trim('"') == hash)
    {
        context.Response.StatusCode = StatusCodes.Status304NotModified;
        return;
    }

    context.Response.ContentType = "application/gzip";
    context.Response.ContentLength = body.Length;
    if (HttpMethods.IsGet(context.Request.Method))
        await context.Response.Body.WriteAsync(body);
});

var egmt = app.MapGroup("/egmt-api");
egmt.MapGet(EgidApi.StagedGames, (HttpContext context, int? limit, int? offset, string filter) =>
    List(context, staging, limit, offset, filter));
egmt.MapGet(EgidApi.ProductionGames, (HttpContext context, int? limit, int? offset, string filter) =>
    List(context, production, limit, offset, filter));

// A new staging entry gets an entry GUID and an id of the server's own; the client then sets the GUID.
egmt.MapPost(EgidApi.AddGame, async (HttpContext context) =>
{
    if (!Authorized(context.Request))
        return Results.Unauthorized();
    var game = (await JsonNode.ParseAsync(context.Request.Body)).AsObject();
    lock (gate)
    {
        var created = new JsonObject { ["entry_guid"] = Guid.NewGuid().ToString(), ["id"] = nextId++ };
        game["entry_guid"] = created["entry_guid"].DeepClone();
        staging.Add(game);
        return Results.Text(created.ToJsonString(), "application/json", statusCode: StatusCodes.Status201Created);
    }
});

egmt.MapPatch(string.Format(EgidApi.EditEntryGuidFormat, "{entryGuid:guid}"), async (HttpContext context, Guid entryGuid) =>
{
    if (!Authorized(context.Request))
        return Results.Unauthorized();
    var wrapper = (await JsonNode.ParseAsync(context.Request.Body)).AsObject();
    var value = wrapper["Value"] ?? wrapper["value"];
    lock (gate)
    {
        var game = Find(staging, entryGuid);
        if (game == null)
            return Results.NotFound();
        game["entry_guid"] = Guid.Parse((string)value).ToString();
        return Results.NoContent();
    }
});

egmt.MapPatch(string.Format(EgidApi.PushStagedToProductionFormat, "{entryGuid:guid}"), (HttpContext context, Guid entryGuid) =>
{
    if (!Authorized(context.Request))
        return Results.Unauthorized();
    lock (gate)
    {
        var game = Find(staging, entryGuid);
        if (game == null)
            return Results.NotFound();
        staging.Remove(game);
        production.Remove(Find(production, entryGuid));
        production.Add(game);
        return Results.NoContent();
    }
});

// An edit sets the fields the body names and keeps the others.
egmt.MapPatch(string.Format(EgidApi.EditGameFormat, "{entryGuid:guid}"), async (HttpContext context, Guid entryGuid) =>
{
    if (!Authorized(context.Request))
        return Results.Unauthorized();
    var changes = (await JsonNode.ParseAsync(context.Request.Body)).AsObject();
    lock (gate)
    {
        var game = Find(staging, entryGuid);
        if (game == null)
            return Results.NotFound();
        foreach (var change in changes.Where(c => c.Key != "entry_guid"))
            game[change.Key] = change.Value?.DeepClone();
        return Results.NoContent();
    }
});

app.Run();
