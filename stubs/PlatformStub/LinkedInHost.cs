// Stand-in for LinkedIn sign-in as Back end uses it: www.linkedin.com (oauth/v2/authorization, oauth/v2/accessToken)
// and api.linkedin.com (v2/userinfo, the OpenID Connect profile). Members come from the seed's "linkedin" section
// (id = sub); sign-in and tokens are world.SignIn("linkedin").
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class LinkedInHost(World world) : IPlatformHost
{
    private const string ClientId = "dev-linkedin-app", ClientSecret = "dev-linkedin-secret";
    private readonly SignIn _signIn = world.SignIn("linkedin");

    public void Map(IEndpointRouteBuilder app)
    {
        var www = app.MapGroup("/oauth/v2").RequireHost("www.linkedin.com");
        www.MapGet("/authorization", (HttpRequest req) => req.Query["client_id"] == ClientId && req.Query["response_type"] == "code"
            ? _signIn.Authorize(req)
            : Results.BadRequest("client_id is not a registered app, or response_type is not code."));
        www.MapPost("/accessToken", Token);

        app.MapGet("/v2/userinfo", UserInfo).RequireHost("api.linkedin.com");
    }

    private async Task<IResult> Token(HttpRequest req)
    {
        var f = await req.ReadFormAsync();
        if (f["client_id"] != ClientId || f["client_secret"] != ClientSecret)
            return Error(401, "invalid_client", "Client authentication failed");
        if (f["grant_type"] != "authorization_code")
            return Error(400, "unsupported_grant_type", "grant_type must be authorization_code");
        var grant = _signIn.Redeem(f["code"], f["redirect_uri"], null, out var error);
        if (grant is null) return Error(400, "invalid_grant", error);
        var scope = string.Join(',', grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Every token lasts 3600 seconds, the default of SignIn.Issue, and no id_token comes back,
        // whereas LinkedIn access tokens last 60 days and an openid scope brings an id_token.
        return Results.Json(new { access_token = grant.AccessToken, expires_in = grant.ExpiresIn, scope, token_type = "Bearer" });
    }

    private IResult UserInfo(HttpRequest req)
    {
        var grant = _signIn.Find(req.Headers.Authorization.ToString());
        var member = grant is null ? null : _signIn.FindUser(grant.UserId);
        if (member is null)
            return Results.Json(new { serviceErrorCode = 65600, message = "Invalid access token", status = 401 }, statusCode: 401);
        var profile = new JsonObject { ["sub"] = grant!.UserId };
        lock (world.Gate)
            foreach (var (key, value) in member)
                if (key != "id") profile[key] = value?.DeepClone();
        return Results.Json(profile);
    }

    private static IResult Error(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);
}
