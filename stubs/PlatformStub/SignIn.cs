// Sign-in stand-in shared by the platforms' authorize pages and token endpoints: consents at once as the
// seeded user named by login_hint (or the first user), issues one-time codes bound to the redirect URI
// and PKCE challenge, and access/refresh tokens that name their user.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PlatformStub;

public sealed class SignIn
{
    public record Grant(string AccessToken, string RefreshToken, string UserId, string Scope, int ExpiresIn);
    private record Code(string UserId, string RedirectUri, string? Challenge, string Scope);

    private readonly string _platform;
    private readonly JsonArray _users;
    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _access = new();
    private readonly ConcurrentDictionary<string, Grant> _refresh = new();

    public SignIn(string platform, JsonArray users)
    {
        _platform = platform;
        _users = users;
    }

    /// The seeded user whose id, email or login equals the hint; the first user without a hint.
    public JsonObject? FindUser(string? loginHint) => string.IsNullOrEmpty(loginHint)
        ? _users.FirstOrDefault() as JsonObject
        : _users.OfType<JsonObject>().FirstOrDefault(u => new[] { "id", "email", "login" }
            .Any(k => (string?)u[k] == loginHint));

    /// The authorize page: redirects to redirect_uri with a fresh code and the same state,
    /// or with error=access_denied for an unknown login_hint.
    public IResult Authorize(HttpRequest req)
    {
        var q = req.Query;
        string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString();
        if (string.IsNullOrEmpty(redirect)) return Results.BadRequest("redirect_uri is required.");
        var sep = redirect.Contains('?') ? "&" : "?";
        var user = FindUser(q["login_hint"]);
        if (user is null)
            return Results.Redirect($"{redirect}{sep}error=access_denied&error_description={Uri.EscapeDataString("The user denied the request.")}&state={Uri.EscapeDataString(state)}");
        var code = NewToken("code");
        _codes[code] = new Code((string)user["id"]!, redirect, q["code_challenge"].FirstOrDefault(), q["scope"].ToString());
        return Results.Redirect($"{redirect}{sep}code={code}&state={Uri.EscapeDataString(state)}");
    }

    /// Takes a code once; checks the redirect URI and, when the code was asked with a challenge, the verifier.
    public Grant? Redeem(string? code, string? redirectUri, string? verifier, out string error)
    {
        error = "";
        if (code is null || !_codes.TryRemove(code, out var c)) { error = "The authorization code is invalid or was already used."; return null; }
        if (c.RedirectUri != redirectUri) { error = "redirect_uri does not match the one of the authorization request."; return null; }
        if (c.Challenge is not null && (verifier is null || c.Challenge != Challenge(verifier)))
        { error = "code_verifier does not match the code_challenge."; return null; }
        return Issue(c.UserId, c.Scope);
    }

    /// Issues a fresh access/refresh pair naming the subject (a user, or a Page for Page tokens).
    public Grant Issue(string subject, string scope, int expiresIn = 3600)
    {
        var grant = new Grant(NewToken("at-" + subject), NewToken("rt-" + subject), subject, scope, expiresIn);
        _access[grant.AccessToken] = grant;
        _refresh[grant.RefreshToken] = grant;
        return grant;
    }

    /// A refresh grant: a new access token for the refresh token's subject; null for an unknown one.
    public Grant? Refresh(string? refreshToken)
    {
        if (refreshToken is null || !_refresh.TryGetValue(refreshToken, out var old)) return null;
        var grant = old with { AccessToken = NewToken("at-" + old.UserId) };
        _access[grant.AccessToken] = grant;
        _refresh[refreshToken] = grant;
        return grant;
    }

    /// The grant of a live access token ("Bearer " allowed); null when unknown or expired.
    public Grant? Find(string? accessToken)
    {
        if (accessToken is null) return null;
        if (accessToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) accessToken = accessToken[7..];
        return _access.TryGetValue(accessToken.Trim(), out var g) ? g : null;
    }

    /// Ends an access token, as its expiry would.
    public void Expire(string accessToken) => _access.TryRemove(accessToken, out _);

    public static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private string NewToken(string kind) =>
        $"{_platform}-{kind}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant()}";
}
