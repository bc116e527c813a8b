// Stand-in for www.facebook.com: the Login dialog (/v21.0/dialog/oauth) of a seeded app. It consents at once
// as the seeded user named by login_hint (or the first user), granting the requested scopes except those
// that user declines in the seed ("declined"), and redirects back with a code (Graph's oauth/access_token
// redeems it).
using Microsoft.Extensions.Primitives;

namespace PlatformStub;

public sealed class FacebookHost(World world) : IPlatformHost
{
    public void Map(IEndpointRouteBuilder app) =>
        app.MapGet("/v21.0/dialog/oauth", (HttpContext ctx) =>
        {
            var query = ctx.Request.Query;
            if (GraphStore.Of(world).App(query["client_id"]) is null)
                return Results.BadRequest("Invalid App ID: the app you are using is not available.");
            var signIn = world.SignIn("facebook");
            var declined = signIn.FindUser(query["login_hint"])?["declined"]?.AsArray().Select(d => (string?)d).ToHashSet() ?? [];
            var args = query.ToDictionary(kv => kv.Key, kv => kv.Value);
            args["scope"] = new StringValues(string.Join(',', query["scope"].ToString().Split(',').Where(s => !declined.Contains(s))));
            ctx.Request.Query = new QueryCollection(args);
            return signIn.Authorize(ctx.Request);
        }).RequireHost("www.facebook.com");
}
