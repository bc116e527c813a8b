/*
 * Connects a TikTok account through the OAuth authorization-code flow with PKCE.
 * BuildAuthorizeUrlAsync creates a random state and code verifier, saves both in an OAuthStates
 * row keyed by the state, and returns the TikTok authorize URL. HandleCallbackAsync then consumes
 * that row, exchanges the code and verifier for tokens, reads the user profile and inserts or
 * updates a SocialAccount holding encrypted tokens. The two calls must run in that order, and the
 * callback must arrive within ten minutes; the database row is the only state they share.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public class TikTokOAuthService : ITikTokOAuthService
{
    private readonly IConfiguration _cfg;
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger<TikTokOAuthService> _log;

    public TikTokOAuthService(
        IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc,
        ILogger<TikTokOAuthService> log)
    {
        _cfg = cfg; _db = db; _http = http; _enc = enc; _log = log;
    }

    public async Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct)
    {
        var (clientKey, _, redirect) = ReadConfig();
        // 24 random bytes encode to 32 base64url characters. The 48 bytes for the verifier give 64
        // characters, within PKCE's 43 to 128 character range.
        var state = ToUrlSafe(RandomNumberGenerator.GetBytes(24));
        var verifier = ToUrlSafe(RandomNumberGenerator.GetBytes(48));   // PKCE code_verifier
        // The 32-byte SHA-256 hash becomes a 43-character base64url challenge once its single '='
        // is trimmed.
        var codeChallenge = Pkce256(verifier);                          // BASE64(SHA256(verifier))

        _db.OAuthStates.Add(new OAuthStateRecord
        {
            State = state,
            Platform = "tiktok",
            // CodeVerifier holds "<returnUrl>|<verifier>" to keep the schema simple.
            CodeVerifier = returnUrl + "|" + verifier
        });
        // The row must be saved before the URL is returned, or the callback would find no matching
        // state.
        await _db.SaveChangesAsync(ct);

        // TikTok scopes — comma-separated, lowercased. Make configurable so product can adjust.
        // Configurable in appsettings: "TikTok:Scopes" = comma list.
        var scopes = _cfg["TikTok:Scopes"] ?? "user.info.basic,video.upload,video.publish";

        // State and challenge are base64url text, whose characters are all unreserved in a URL, so
        // only the configured values are escaped.
        var url = "https://www.tiktok.com/v2/auth/authorize/" +
            $"?client_key={Uri.EscapeDataString(clientKey)}" +
            $"&response_type=code" +
            $"&scope={Uri.EscapeDataString(scopes)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
            $"&state={state}" +
            $"&code_challenge={codeChallenge}" +
            $"&code_challenge_method=S256";
        return url;
    }

    public async Task<SocialAccount> HandleCallbackAsync(string code, string state, CancellationToken ct)
    {
        // A missing row means the state was never issued or an earlier callback already removed
        // it.
        var st = await _db.OAuthStates.FirstOrDefaultAsync(s => s.State == state, ct)
            ?? throw new InvalidOperationException("OAuth state not found or already used.");
        if ((DateTime.UtcNow - st.CreatedAt).TotalMinutes > 10)
        {
            _db.OAuthStates.Remove(st);
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException("OAuth state expired.");
        }
        // The row is deleted before the token exchange, so a state is used only once even when the
        // exchange later fails.
        _db.OAuthStates.Remove(st);
        await _db.SaveChangesAsync(ct);

        // CodeVerifier stored as "<returnUrl>|<verifier>" — split here.
        var packed = st.CodeVerifier;
        // The last pipe is used because the return URL may itself contain '|', while a base64url
        // verifier never does; "a|b|XYZ" yields "XYZ".
        var lastPipe = packed.LastIndexOf('|');
        var verifier = lastPipe >= 0 ? packed[(lastPipe + 1)..] : packed;

        var (clientKey, clientSecret, redirect) = ReadConfig();

        // Exchange code for access_token; client_secret goes in the body and code_verifier is required for v2.
        var client = _http.CreateClient();
        var tokenResp = await client.PostAsync(
            "https://open.tiktokapis.com/v2/oauth/token/",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_key"] = clientKey,
                ["client_secret"] = clientSecret,
                ["code"] = code,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirect,
                ["code_verifier"] = verifier
            }), ct);

        // The body is read before the status check so that a failure can be logged and reported
        // with TikTok's error text.
        var tokenJson = await tokenResp.Content.ReadAsStringAsync(ct);
        if (!tokenResp.IsSuccessStatusCode)
        {
            _log.LogWarning("TikTok token exchange failed: {Status} {Body}", tokenResp.StatusCode, tokenJson);
            throw new InvalidOperationException(
                $"TikTok token exchange failed ({(int)tokenResp.StatusCode}). {tokenJson}");
        }

        var token = JsonSerializer.Deserialize<TikTokTokenRaw>(tokenJson)
            ?? throw new InvalidOperationException("TikTok token response empty.");
        // A successful status can still carry a body without access_token, so this is checked
        // separately.
        if (string.IsNullOrEmpty(token.access_token))
        {
            throw new InvalidOperationException("TikTok token response missing access_token. Body: " + tokenJson);
        }

        // Pull user.info.basic profile (open_id, display_name, avatar_url)
        using var profileReq = new HttpRequestMessage(HttpMethod.Get,
            "https://open.tiktokapis.com/v2/user/info/?fields=open_id,union_id,display_name,avatar_url");
        profileReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
        var profileResp = await client.SendAsync(profileReq, ct);
        var profileJson = await profileResp.Content.ReadAsStringAsync(ct);
        if (!profileResp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"TikTok user info failed ({(int)profileResp.StatusCode}). {profileJson}");
        }
        // GetProperty throws if "data" or "user" is absent from the profile response.
        using var pdoc = JsonDocument.Parse(profileJson);
        var data = pdoc.RootElement.GetProperty("data");
        var user = data.GetProperty("user");
        var openId = user.GetProperty("open_id").GetString()
            ?? throw new InvalidOperationException("TikTok user info missing open_id.");
        var displayName = user.TryGetProperty("display_name", out var dn) ? dn.GetString() : null;
        var avatarUrl = user.TryGetProperty("avatar_url", out var au) ? au.GetString() : null;

        var existing = await _db.SocialAccounts
            .FirstOrDefaultAsync(a => a.Platform == "tiktok" && a.ProviderUserId == openId, ct);

        var account = existing ?? new SocialAccount
        {
            Platform = "tiktok",
            ProviderUserId = openId
        };
        account.DisplayName = displayName ?? "TikTok user";
        // For example, a display name of "Night Owl" gives "@night_owl". With no display name, the
        // first eight characters of the open_id are used, or the whole id when it is shorter.
        account.Handle = "@" + (displayName?.Replace(' ', '_').ToLowerInvariant() ?? openId[..Math.Min(8, openId.Length)]);
        account.AvatarUrl = avatarUrl;
        account.AccessTokenCipher = _enc.Encrypt(token.access_token);
        // When a response omits the refresh token, any refresh token stored earlier is kept.
        if (!string.IsNullOrEmpty(token.refresh_token))
            account.RefreshTokenCipher = _enc.Encrypt(token.refresh_token);
        // expires_in is in seconds, so 86400 sets the expiry one day ahead. A missing value
        // deserializes to 0, which expires the token immediately.
        account.TokenExpiresAt = DateTime.UtcNow.AddSeconds(token.expires_in);
        account.Permissions = token.scope ?? "";
        account.Status = "active";
        // On reconnection the original connection time is kept, and only the first connection
        // stamps the current time.
        account.ConnectedAt = existing?.ConnectedAt ?? DateTime.UtcNow;
        // An existing account is already tracked by the context, so only a new one needs to be
        // added before saving.
        if (existing is null) _db.SocialAccounts.Add(account);

        await _db.SaveChangesAsync(ct);
        return account;
    }

    private (string key, string secret, string redirect) ReadConfig()
    {
        var key = _cfg["TikTok:ClientKey"];
        var secret = _cfg["TikTok:ClientSecret"];
        var redirect = _cfg["TikTok:RedirectUri"];
        // Either public method throws here when any of the three settings is empty or whitespace.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(secret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException(
                "TikTok OAuth not configured. Set TikTok:ClientKey, TikTok:ClientSecret, TikTok:RedirectUri in appsettings.");
        return (key, secret, redirect);
    }

    /// <summary>
    /// Turns standard base64 into unpadded base64url by replacing '+' with '-' and '/' with '_'.
    /// </summary>
    private static string ToUrlSafe(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Pkce256(string verifier)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return ToUrlSafe(hash);
    }

    // Match TikTok's token response shape. Note: fields are snake_case to align with their JSON.
    private record TikTokTokenRaw(
        string access_token,
        string refresh_token,
        int expires_in,
        string scope,
        string token_type,
        string open_id);
}
