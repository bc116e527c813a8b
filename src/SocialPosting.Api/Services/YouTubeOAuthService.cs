/*
 * Runs the server-side Google authorization-code flow for YouTube and turns its result into a
 * stored SocialAccount. BuildAuthorizeUrlAsync saves a random state row and returns the consent
 * URL. The browser later comes back with a code and that state, and HandleCallbackAsync consumes
 * the row, trades the code for tokens, reads the signed-in user's channel and inserts or updates
 * the account with encrypted tokens. Client settings come from ReadConfig in both calls.
 */
using System.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

/// <summary>
/// Google OAuth 2.0 for YouTube (server-side flow). Developers must create an OAuth 2.0 Client ID
/// in their own Google Cloud project with the YouTube Data API v3 enabled:
///   https://console.cloud.google.com/apis/credentials
///   https://console.cloud.google.com/apis/library/youtube.googleapis.com
/// Configure:
///   YouTube:ClientId            (or fall back to Google:ClientId)
///   YouTube:ClientSecret        (or fall back to Google:ClientSecret)
///   YouTube:RedirectUri         (must match an Authorized redirect URI exactly, e.g. http://localhost:5280/api/oauth/youtube/callback)
///   YouTube:Scopes              (space separated; defaults below include upload + readonly identity)
/// </summary>
public class YouTubeOAuthService : IYouTubeOAuthService
{
    private readonly IConfiguration _cfg;
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger<YouTubeOAuthService> _log;

    public YouTubeOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<YouTubeOAuthService> log)
    {
        _cfg = cfg; _db = db; _http = http; _enc = enc; _log = log;
    }

    /// <summary>
    /// Must run before HandleCallbackAsync, because the callback looks up the state saved here; the
    /// returnUrl passed in is kept in the row's CodeVerifier field.
    /// </summary>
    public async Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct)
    {
        var (clientId, _, redirect) = ReadConfig();

        // 24 random bytes give a 32-character state with no padding to trim, and its URL-safe
        // alphabet lets it go into the query string unescaped below.
        var state = ToUrlSafe(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        _db.OAuthStates.Add(new OAuthStateRecord { State = state, Platform = "youtube", CodeVerifier = returnUrl });
        await _db.SaveChangesAsync(ct);

        // Scopes are space separated and escaped as one value; the default asks for upload and
        // read-only channel access plus basic identity.
        var scope = _cfg["YouTube:Scopes"] ?? "https://www.googleapis.com/auth/youtube.upload https://www.googleapis.com/auth/youtube.readonly openid email profile";

        // access_type=offline together with prompt=consent asks Google to issue a refresh token
        // even when the user has granted access before.
        return "https://accounts.google.com/o/oauth2/v2/auth"
            + "?client_id=" + Uri.EscapeDataString(clientId)
            + "&redirect_uri=" + Uri.EscapeDataString(redirect)
            + "&response_type=code"
            + "&scope=" + Uri.EscapeDataString(scope)
            + "&state=" + state
            + "&access_type=offline"
            + "&prompt=consent"
            + "&include_granted_scopes=true";
    }

    /// <summary>
    /// Throws InvalidOperationException on an unknown or expired state, missing settings, a
    /// rejected token exchange, a failed channel lookup or an account with no channel.
    /// </summary>
    public async Task<SocialAccount> HandleCallbackAsync(string code, string state, CancellationToken ct)
    {
        var row = await _db.OAuthStates.FirstOrDefaultAsync(s => s.State == state, ct)
            ?? throw new InvalidOperationException("OAuth state not found or already used.");
        // Example: a row created 11 minutes ago is deleted and rejected, while one created 9
        // minutes ago passes.
        if ((DateTime.UtcNow - row.CreatedAt).TotalMinutes > 10)
        {
            _db.OAuthStates.Remove(row);
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException("OAuth state expired.");
        }
        // Deleting the row before the token exchange makes each state single use, even when a
        // later step throws.
        _db.OAuthStates.Remove(row);
        await _db.SaveChangesAsync(ct);

        var (clientId, clientSecret, redirect) = ReadConfig();

        var client = _http.CreateClient();

        // 1. Exchange code for tokens
        var tokenResp = await client.PostAsync(
            "https://oauth2.googleapis.com/token",
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
            }),
            ct);

        if (!tokenResp.IsSuccessStatusCode)
        {
            var err = await tokenResp.Content.ReadAsStringAsync(ct);
            _log.LogWarning("YouTube token exchange failed: {Status} {Body}", tokenResp.StatusCode, err);
            throw new InvalidOperationException($"YouTube token exchange failed ({(int)tokenResp.StatusCode}). {err}");
        }

        var token = (await tokenResp.Content.ReadFromJsonAsync<GoogleTokenRaw>(ct))
            ?? throw new InvalidOperationException("YouTube token response empty.");

        // 2. Get the user's channel id + display name
        //    Use channels.list mine=true. The user must actually have a YouTube channel.
        using var channelReq = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/youtube/v3/channels?part=snippet&mine=true");
        // The fresh access token authorizes the channel lookup as the user who just consented.
        channelReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
        var channelResp = await client.SendAsync(channelReq, ct);
        var raw = await channelResp.Content.ReadAsStringAsync(ct);
        if (!channelResp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"YouTube channels.list failed ({(int)channelResp.StatusCode}). {raw}");
        }

        using var doc = System.Text.Json.JsonDocument.Parse(raw);
        // A missing items property leaves a default element whose kind is Undefined, so it fails
        // the array check the same way an empty list does.
        var items = doc.RootElement.TryGetProperty("items", out var iv) ? iv : default;
        if (items.ValueKind != System.Text.Json.JsonValueKind.Array || items.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("The Google account you authorized does not have a YouTube channel. Create a channel at studio.youtube.com first, then try again.");
        }
        // Only the first channel returned is linked, and its id becomes the key for finding an
        // existing account.
        var first = items[0];
        var channelId = first.GetProperty("id").GetString()!;
        var snippet = first.GetProperty("snippet");
        var displayName = snippet.TryGetProperty("title", out var t) ? t.GetString() : null;
        var avatar = snippet.TryGetProperty("thumbnails", out var th) && th.TryGetProperty("default", out var d) && d.TryGetProperty("url", out var u) ? u.GetString() : null;

        // Matching on platform and channel id means reconnecting the same channel updates its row
        // instead of adding a second one.
        var existing = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Platform == "youtube" && a.ProviderUserId == channelId, ct);
        var account = existing ?? new SocialAccount { Platform = "youtube", ProviderUserId = channelId };
        account.DisplayName = displayName ?? "YouTube channel";
        // Example: title "My Channel" gives "@my_channel"; with no title, channel id UCabcdefgh123
        // gives "@UCabcdef".
        account.Handle = "@" + (displayName?.Replace(' ', '_').ToLowerInvariant() ?? channelId[..Math.Min(8, channelId.Length)]);
        account.AvatarUrl = avatar;
        account.AccessTokenCipher = _enc.Encrypt(token.access_token);
        // A reply without a refresh token keeps whatever refresh token was stored before.
        if (!string.IsNullOrEmpty(token.refresh_token))
            account.RefreshTokenCipher = _enc.Encrypt(token.refresh_token);
        // Example: expires_in 3599 sets the expiry just under an hour after this moment.
        account.TokenExpiresAt = DateTime.UtcNow.AddSeconds(token.expires_in);
        account.Permissions = token.scope ?? "";
        account.Status = "active";
        // Reconnecting keeps the original connection time.
        account.ConnectedAt = existing?.ConnectedAt ?? DateTime.UtcNow;

        if (existing == null) _db.SocialAccounts.Add(account);
        await _db.SaveChangesAsync(ct);
        return account;
    }

    /// <summary>
    /// Client id and secret fall back to the Google settings; the redirect URI has no fallback and
    /// must equal the one registered with Google.
    /// </summary>
    private (string clientId, string clientSecret, string redirect) ReadConfig()
    {
        var clientId = _cfg["YouTube:ClientId"] ?? _cfg["Google:ClientId"];
        var clientSecret = _cfg["YouTube:ClientSecret"] ?? _cfg["Google:ClientSecret"];
        var redirect = _cfg["YouTube:RedirectUri"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException("YouTube OAuth not configured. Set YouTube:RedirectUri (and YouTube:ClientId / YouTube:ClientSecret, or fall back to Google:ClientId / Google:ClientSecret) in appsettings.");
        return (clientId, clientSecret, redirect);
    }

    /// <summary>
    /// Produces base64 with the padding removed and + and / swapped for - and _.
    /// </summary>
    private static string ToUrlSafe(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Property names match the token response's JSON fields so deserialization binds them
    /// directly; expires_in is in seconds.
    /// </summary>
    private record GoogleTokenRaw(string access_token, string? refresh_token, int expires_in, string? scope, string? token_type);
}
