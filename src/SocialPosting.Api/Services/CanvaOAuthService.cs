/*
 * Runs the Canva OAuth authorization-code flow with a PKCE S256 challenge and stores the resulting
 * tokens, encrypted, in a CanvaConnection row. BuildAuthorizeUrlAsync saves a one-time state
 * record holding the code verifier and the caller's return URL. HandleCallbackAsync consumes that
 * record, exchanges the code for tokens, looks up the user id and display name, and inserts or
 * updates the connection. GetValidAccessTokenAsync later reads the most recently updated
 * connection and refreshes its token when it is close to expiry. Both token calls authenticate the
 * client with HTTP Basic credentials read from configuration.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public class CanvaOAuthService : ICanvaOAuthService
{
    /// <summary>
    /// The authorize endpoint is opened in the user's browser, while the other three are called
    /// server to server.
    /// </summary>
    private const string AuthorizeBase = "https://www.canva.com/api/oauth/authorize";
    private const string TokenUrl = "https://api.canva.com/rest/v1/oauth/token";
    private const string UserUrl = "https://api.canva.com/rest/v1/users/me";
    private const string ProfileUrl = "https://api.canva.com/rest/v1/users/me/profile";

    private readonly IConfiguration _cfg;
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Tokens pass through this before they are stored and after they are read, so the connection
    /// row holds only cipher text.
    /// </summary>
    private readonly ITokenEncryption _enc;
    private readonly ILogger<CanvaOAuthService> _log;

    public CanvaOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<CanvaOAuthService> log)
    {
        _cfg = cfg; _db = db; _http = http; _enc = enc; _log = log;
    }

    /// <summary>
    /// Example sizes: 24 random bytes give a 32-character state and 48 bytes give a 64-character
    /// verifier. The 32-byte SHA-256 of the verifier becomes a 43-character challenge once its
    /// padding is trimmed. ReadConfig runs first, so an unconfigured app throws before any state
    /// row is written.
    /// </summary>
    public async Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct)
    {
        var (clientId, _, redirect) = ReadConfig();

        var state = ToUrlSafe(RandomNumberGenerator.GetBytes(24));
        var verifierBytes = RandomNumberGenerator.GetBytes(48);
        var verifier = ToUrlSafe(verifierBytes);
        // The hash is taken over the ASCII text of the verifier, because that same text is what is
        // later sent to the token endpoint as code_verifier.
        var challenge = ToUrlSafe(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

        // The return URL is stored in the CodeVerifier column after a newline. The verifier is
        // URL-safe base64 and cannot contain a newline, so splitting on the first newline recovers
        // it exactly.
        _db.OAuthStates.Add(new OAuthStateRecord
        {
            State = state,
            Platform = "canva",
            CodeVerifier = verifier + "\n" + returnUrl
        });
        await _db.SaveChangesAsync(ct);

        // Scopes are space-separated, and EscapeDataString turns the spaces into %20. A configured
        // value replaces the whole default list.
        var scopes = _cfg["Canva:Scopes"] ?? "design:meta:read design:content:read design:content:write asset:read asset:write profile:read";
        var url = $"{AuthorizeBase}?response_type=code" +
                  $"&client_id={Uri.EscapeDataString(clientId)}" +
                  $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
                  $"&scope={Uri.EscapeDataString(scopes)}" +
                  $"&state={state}" +
                  $"&code_challenge={challenge}" +
                  $"&code_challenge_method=S256";
        return url;
    }

    /// <summary>
    /// The state row is matched on both its value and the "canva" platform. It is deleted before
    /// the code exchange, so each state can be redeemed only once, even when the exchange later
    /// fails.
    /// </summary>
    public async Task<CanvaConnection> HandleCallbackAsync(string code, string state, CancellationToken ct)
    {
        var rec = await _db.OAuthStates.FirstOrDefaultAsync(s => s.State == state && s.Platform == "canva", ct)
            ?? throw new InvalidOperationException("OAuth state not found or already used.");
        // A record more than ten minutes old by CreatedAt is deleted as well as rejected, so a
        // stale state cannot be retried.
        if ((DateTime.UtcNow - rec.CreatedAt).TotalMinutes > 10)
        {
            _db.OAuthStates.Remove(rec);
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException("OAuth state expired.");
        }
        // Only the verifier part is needed here, and this method never reads the return URL that
        // follows the newline.
        var verifier = rec.CodeVerifier.Split('\n', 2)[0];
        _db.OAuthStates.Remove(rec);
        await _db.SaveChangesAsync(ct);

        var (clientId, clientSecret, redirect) = ReadConfig();
        var http = _http.CreateClient();
        http.DefaultRequestHeaders.Authorization = BuildBasicAuth(clientId, clientSecret);

        var tokenResp = await http.PostAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["code_verifier"] = verifier
        }), ct);

        // The body is both logged and put into the exception message, so the caller sees Canva's
        // error text.
        if (!tokenResp.IsSuccessStatusCode)
        {
            var body = await tokenResp.Content.ReadAsStringAsync(ct);
            _log.LogWarning("Canva token exchange failed: {Status} {Body}", tokenResp.StatusCode, body);
            throw new InvalidOperationException($"Canva token exchange failed ({(int)tokenResp.StatusCode}). {body}");
        }
        var token = await tokenResp.Content.ReadFromJsonAsync<CanvaTokenRaw>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Canva token response empty.");

        // Fetch user identifiers. /users/me returns team_user.user_id; /users/me/profile returns display_name.
        // Either can fail (esp. profile without profile:read scope) — we degrade gracefully.
        var canvaUserId = await FetchUserIdAsync(http, token.access_token, ct);
        var displayName = await FetchDisplayNameAsync(http, token.access_token, ct);
        // When no user id comes back, the newest stored connection's id is reused, so a reconnect
        // updates that row. With no stored connection, the fallback id is "canva_" followed by the
        // first 12 hex digits of a new GUID.
        if (string.IsNullOrWhiteSpace(canvaUserId))
        {
            canvaUserId = (await GetConnectionAsync(ct))?.CanvaUserId ?? "canva_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = "Canva account";
        }

        // Matching on CanvaUserId makes a reconnect of the same account overwrite its tokens
        // instead of adding a second row.
        var existing = await _db.CanvaConnections.FirstOrDefaultAsync(c => c.CanvaUserId == canvaUserId, ct);
        var conn = existing ?? new CanvaConnection { CanvaUserId = canvaUserId };
        conn.DisplayName = displayName;
        conn.AccessTokenCipher = _enc.Encrypt(token.access_token);
        // A response without refresh_token clears any stored one. GetValidAccessTokenAsync then
        // requires a reconnect once the access token lapses.
        conn.RefreshTokenCipher = token.refresh_token is null ? null : _enc.Encrypt(token.refresh_token);
        // For example, expires_in 14400 sets the expiry four hours after the current UTC time.
        conn.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(token.expires_in);
        conn.Scopes = token.scope ?? "";
        conn.UpdatedAt = DateTime.UtcNow;
        if (existing is null)
        {
            // ConnectedAt is set only on insert. UpdatedAt changes on every save and decides which
            // row GetConnectionAsync returns.
            conn.ConnectedAt = DateTime.UtcNow;
            _db.CanvaConnections.Add(conn);
        }
        await _db.SaveChangesAsync(ct);
        return conn;
    }

    /// <summary>
    /// When several rows exist, the one with the latest UpdatedAt is treated as the active
    /// connection.
    /// </summary>
    public async Task<CanvaConnection?> GetConnectionAsync(CancellationToken ct) =>
        await _db.CanvaConnections.OrderByDescending(c => c.UpdatedAt).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Only that newest connection is removed. Any older rows remain, and the next
    /// GetConnectionAsync call returns one of them.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        var conn = await GetConnectionAsync(ct);
        if (conn is null) return;
        _db.CanvaConnections.Remove(conn);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The stored token is returned only while more than 60 seconds remain, so it is not handed out
    /// just before it lapses. Otherwise the method refreshes the token, saves the new values, and
    /// returns the new plain access token.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(CancellationToken ct)
    {
        var conn = await GetConnectionAsync(ct) ?? throw new InvalidOperationException("Canva is not connected.");
        if (conn.AccessTokenExpiresAt > DateTime.UtcNow.AddSeconds(60))
            return _enc.Decrypt(conn.AccessTokenCipher);

        if (string.IsNullOrEmpty(conn.RefreshTokenCipher))
            throw new InvalidOperationException("Canva access token expired and no refresh token is stored. Reconnect.");

        var refreshToken = _enc.Decrypt(conn.RefreshTokenCipher);
        var (clientId, clientSecret, _) = ReadConfig();
        var http = _http.CreateClient();
        http.DefaultRequestHeaders.Authorization = BuildBasicAuth(clientId, clientSecret);
        var resp = await http.PostAsync(TokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        }), ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Canva token refresh failed ({(int)resp.StatusCode}). {body}");
        }
        var token = await resp.Content.ReadFromJsonAsync<CanvaTokenRaw>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Canva refresh empty.");

        conn.AccessTokenCipher = _enc.Encrypt(token.access_token);
        // If the refresh response carries no new refresh token, the old one is kept, unlike in the
        // callback path.
        if (!string.IsNullOrEmpty(token.refresh_token))
            conn.RefreshTokenCipher = _enc.Encrypt(token.refresh_token);
        conn.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(token.expires_in);
        conn.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return token.access_token;
    }

    /// <summary>
    /// All three settings are required even where only some are used, so BuildAuthorizeUrlAsync
    /// also fails when the secret is missing.
    /// </summary>
    private (string id, string secret, string redirect) ReadConfig()
    {
        var clientId = _cfg["Canva:ClientId"];
        var secret = _cfg["Canva:ClientSecret"];
        var redirect = _cfg["Canva:RedirectUri"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException("Canva OAuth not configured. Set Canva:ClientId, Canva:ClientSecret, Canva:RedirectUri in appsettings.");
        return (clientId, secret, redirect);
    }

    private static AuthenticationHeaderValue BuildBasicAuth(string id, string secret)
    {
        var pair = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{id}:{secret}"));
        return new AuthenticationHeaderValue("Basic", pair);
    }

    /// <summary>
    /// Converts standard base64 to the URL-safe alphabet without padding, so the result can go
    /// straight into a query string unescaped.
    /// </summary>
    private static string ToUrlSafe(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Member names match the snake_case JSON fields of the token response exactly, so they bind
    /// without a naming policy.
    /// </summary>
    private record CanvaTokenRaw(string access_token, string refresh_token, int expires_in, string scope, string token_type);

    /// <summary>
    /// A non-success status or any exception yields an empty string instead of failing the
    /// callback. The caller treats an empty string as missing and falls back.
    /// </summary>
    private async Task<string> FetchUserIdAsync(HttpClient http, string accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, UserUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return "";
            var env = await resp.Content.ReadFromJsonAsync<CanvaUserEnvelope>(cancellationToken: ct);
            return env?.team_user?.user_id ?? "";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canva /users/me fetch failed (continuing with the stored or a synthetic id)");
            return "";
        }
    }

    /// <summary>
    /// Follows the same contract as FetchUserIdAsync: any failure returns an empty string, and the
    /// caller then uses the fixed name "Canva account".
    /// </summary>
    private async Task<string> FetchDisplayNameAsync(HttpClient http, string accessToken, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ProfileUrl);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return "";
            var env = await resp.Content.ReadFromJsonAsync<CanvaProfileEnvelope>(cancellationToken: ct);
            return env?.profile?.display_name ?? "";
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Canva /users/me/profile fetch failed (continuing without display name)");
            return "";
        }
    }

    // Canva API responses are wrapped:  { "team_user": { "user_id": "...", "team_id": "..." } }
    private record CanvaUserEnvelope(CanvaTeamUser team_user);
    private record CanvaTeamUser(string user_id, string team_id);

    // Profile: { "profile": { "display_name": "..." } }
    private record CanvaProfileEnvelope(CanvaProfile profile);
    /// <summary>
    /// display_name sits one level down inside profile, which is why two records are needed.
    /// </summary>
    private record CanvaProfile(string display_name);
}
