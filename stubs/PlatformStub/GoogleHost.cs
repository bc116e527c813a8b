// Stand-in for Google sign-in: the consent page at accounts.google.com/o/oauth2/v2/auth and the token
// endpoint at oauth2.googleapis.com/token (authorization_code and refresh_token grants), over the
// "google" users of the seed. The YouTube Data API that these tokens open is in YouTubeHost.cs.
namespace PlatformStub;

public sealed class GoogleHost(World world) : IPlatformHost
{
    // The development client of src/appsettings.Development.json.
    private const string ClientId = "dev-youtube-app", ClientSecret = "dev-youtube-secret";

    public void Map(IEndpointRouteBuilder app)
    {
        var signIn = world.SignIn("google");

        app.MapGet("/o/oauth2/v2/auth", (HttpRequest req) => signIn.Authorize(req)).RequireHost("accounts.google.com");

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            if (f["client_id"] != ClientId || f["client_secret"] != ClientSecret)
                return Fail(401, "invalid_client", "The OAuth client was not found.");
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    var grant = signIn.Redeem(f["code"], f["redirect_uri"], f["code_verifier"], out var error);
                    if (grant is null) return Fail(400, "invalid_grant", error);
                    return Results.Json(new
                    {
                        access_token = grant.AccessToken, expires_in = grant.ExpiresIn, refresh_token = grant.RefreshToken,
                        scope = grant.Scope, token_type = "Bearer",
                    });
                case "refresh_token":
                    var refreshed = signIn.Refresh(f["refresh_token"]);
                    if (refreshed is null) return Fail(400, "invalid_grant", "Token has been expired or revoked.");
                    // Google sends no new refresh token on a refresh grant.
                    return Results.Json(new
                    {
                        access_token = refreshed.AccessToken, expires_in = refreshed.ExpiresIn, scope = refreshed.Scope, token_type = "Bearer",
                    });
                default:
                    return Fail(400, "unsupported_grant_type", $"Invalid grant_type: {f["grant_type"]}");
            }
        }).RequireHost("oauth2.googleapis.com");
    }

    private static IResult Fail(int status, string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: status);
}
