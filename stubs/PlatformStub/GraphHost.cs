// Stand-in for graph.facebook.com (Graph API v21.0): oauth/access_token, debug_token, and every node and edge
// call (/{id}, /{id}/{edge}, "me" = the token's user or Page), answered from the GraphStore; and for
// scontent.xx.fbcdn.net, which serves the photos uploaded to Graph as bytes.
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class GraphHost : IPlatformHost
{
    private readonly World _world;
    private readonly GraphStore _store;

    public GraphHost(World world)
    {
        _world = world;
        _store = GraphStore.Of(world);
        lock (world.Gate)
        {
            GraphPages.Register(_store);
            GraphPages.Seed(_store);
            GraphAds.Register(_store);
            GraphAds.Seed(_store);
        }
    }

    public void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("").RequireHost("graph.facebook.com");
        g.MapGet("/v21.0/oauth/access_token", AccessToken);
        g.MapGet("/debug_token", DebugToken);
        // Only v21.0 paths are routed, whereas the Graph API also answers other versions and
        // unversioned paths; those get a 404 here.
        g.MapMethods("/v21.0/{id}", ["GET", "POST", "DELETE"], (HttpContext ctx, string id) => Dispatch(ctx, id, null));
        g.MapMethods("/v21.0/{id}/{edge}", ["GET", "POST"], (HttpContext ctx, string id, string edge) => Dispatch(ctx, id, edge));

        app.MapGet("/v/{name}", (string name) =>
        {
            lock (_world.Gate)
                return _store.Kept(name) is { } f ? Results.File(f.Bytes, f.ContentType) : Results.NotFound();
        }).RequireHost("scontent.xx.fbcdn.net");
    }

    /// Code for a user token: checks the app's id and secret, the code and its redirect_uri.
    private IResult AccessToken(HttpRequest req)
    {
        var q = req.Query;
        var app = _store.App(q["client_id"]);
        if (app is null || (string?)app["secret"] != q["client_secret"])
            return GraphStore.Error(101, "Error validating application. Invalid application ID or secret.");
        var grant = _store.SignIn.Redeem(q["code"], q["redirect_uri"], null, out var error);
        if (grant is null) return GraphStore.Error(100, "Error validating verification code. " + error, 36008);
        lock (_world.Gate) _store.Issued(grant, (string)app["id"]!, userConsent: true);
        return Results.Json(new { access_token = grant.AccessToken, token_type = "bearer", expires_in = grant.ExpiresIn });
    }

    /// Inspects input_token for an app token "id|secret".
    private IResult DebugToken(HttpRequest req)
    {
        // Only an app token "id|secret" is accepted as access_token. Graph's debug_token also
        // takes a user access token of an app developer, which gets error 190 here.
        var parts = req.Query["access_token"].ToString().Split('|');
        var app = _store.App(parts[0]);
        if (parts.Length != 2 || app is null || (string?)app["secret"] != parts[1])
            return GraphStore.Error(190, "Invalid OAuth access token signature.");
        var input = req.Query["input_token"].ToString();
        var grant = _store.SignIn.Find(input);
        lock (_world.Gate)
        {
            if (grant is null || _store.AppOf(input) != parts[0])
                return Results.Json(new { data = new { app_id = parts[0], is_valid = false, scopes = Array.Empty<string>(),
                    error = new { code = 190, message = "The access token is invalid or has expired." } } });
            var data = new JsonObject
            {
                ["app_id"] = parts[0], ["application"] = (string?)app["name"],
                ["type"] = _store.Get(grant.UserId)?.Type == "page" ? "PAGE" : "USER",
                ["is_valid"] = true, ["scopes"] = new JsonArray(_store.Scopes(grant).Select(s => (JsonNode)s).ToArray()),
                [_store.Get(grant.UserId)?.Type == "page" ? "profile_id" : "user_id"] = grant.UserId,
            };
            return Results.Json(new JsonObject { ["data"] = data });
        }
    }

    private async Task<IResult> Dispatch(HttpContext ctx, string id, string? edge)
    {
        var args = ctx.Request.Query.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
        var files = new Dictionary<string, (byte[], string)>();
        if (ctx.Request.HasFormContentType)
        {
            var form = await ctx.Request.ReadFormAsync();
            foreach (var (key, value) in form) args[key] = value.ToString();
            foreach (var file in form.Files)
            {
                using var bytes = new MemoryStream();
                await file.CopyToAsync(bytes);
                files[file.Name] = (bytes.ToArray(), file.ContentType ?? "application/octet-stream");
            }
        }
        var token = args.GetValueOrDefault("access_token");
        if (string.IsNullOrEmpty(token)) token = ctx.Request.Headers.Authorization.ToString().Split(' ').Last();
        if (string.IsNullOrEmpty(token)) return GraphStore.Error(104, "An access token is required to request this resource.");
        var grant = _store.SignIn.Find(token);
        if (grant is null) return GraphStore.Error(190, "Invalid OAuth access token - Cannot parse access token");

        var call = new GraphCall { Store = _store, Caller = grant, Token = token, Args = args, Files = files };
        lock (_world.Gate) return _store.Handle(call, ctx.Request.Method, id, edge);
    }
}
