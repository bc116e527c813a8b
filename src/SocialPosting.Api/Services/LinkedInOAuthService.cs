/*
 * Runs the LinkedIn OAuth authorization-code sign-in and saves the connected member as a
 * SocialAccount. BuildAuthorizeUrlAsync stores a random one-time state row and returns the
 * LinkedIn consent URL. HandleCallbackAsync must follow with the code and state that LinkedIn
 * sends back. It consumes the state row, exchanges the code for tokens, reads the member's OIDC
 * userinfo, and inserts or updates the account. Both steps read credentials through ReadConfig and
 * share the OAuthStates table through the database context.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public class LinkedInOAuthService : ILinkedInOAuthService
{
    private readonly IConfiguration _cfg;
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Access and refresh tokens are only ever persisted as the output of this encryptor, never as
    /// plain text.
    /// </summary>
    private readonly ITokenEncryption _enc;
    private readonly ILogger<LinkedInOAuthService> _log;

    public LinkedInOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<LinkedInOAuthService> log)
    {
        _cfg = cfg; _db = db; _http = http; _enc = enc; _log = log;
    }

    public async Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct)
    {
        // ReadConfig runs before any state row is added, so a missing setting throws without
        // leaving an orphaned state behind.
        var (clientId, _, redirect) = ReadConfig();
        // Twenty-four random bytes encode to exactly 32 Base64 characters with no padding, giving
        // an unguessable state that needs no further escaping in the URL.
        var state = ToUrlSafe(RandomNumberGenerator.GetBytes(24));
        _db.OAuthStates.Add(new OAuthStateRecord
        {
            State = state,
            Platform = "linkedin",
            CodeVerifier = returnUrl, // repurpose: per-request return destination
        });
        await _db.SaveChangesAsync(ct);

        // Request scopes that most LinkedIn apps have access to by default:
        //   openid profile email — basic member identity via OIDC userInfo
        //   w_member_social       — post on behalf of the member
        // Avoid rw_ads unless the app has been granted Marketing Developer
        // Platform scopes (rw_ads, rw_organization_admin, etc.) — requesting
        // them without product access surfaces as "unauthorized_scope_error".
        var scopes = (_cfg["LinkedIn:Scopes"] ?? "openid profile email w_member_social").Replace(" ", "%20");
        return $"https://www.linkedin.com/oauth/v2/authorization" +
               $"?response_type=code" +
               $"&client_id={Uri.EscapeDataString(clientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
               $"&state={state}" +
               $"&scope={scopes}";
    }

    /// <summary>
    /// Completes the flow begun by BuildAuthorizeUrlAsync and returns the saved account, whether
    /// newly added or updated.
    /// </summary>
    public async Task<SocialAccount> HandleCallbackAsync(string code, string state, CancellationToken ct)
    {
        var st = await _db.OAuthStates.FirstOrDefaultAsync(s => s.State == state, ct)
                 ?? throw new InvalidOperationException("OAuth state not found or already used.");
        // A state older than ten minutes is deleted and rejected; for example, a callback arriving
        // eleven minutes after CreatedAt throws "expired".
        if ((DateTime.UtcNow - st.CreatedAt).TotalMinutes > 10)
        {
            _db.OAuthStates.Remove(st);
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException("OAuth state expired.");
        }
        // The state is removed before the token exchange, so it is single-use even if the exchange
        // or profile fetch fails afterwards.
        _db.OAuthStates.Remove(st);
        await _db.SaveChangesAsync(ct);

        var (clientId, clientSecret, redirect) = ReadConfig();
        var client = _http.CreateClient();
        var tokenResp = await client.PostAsync("https://www.linkedin.com/oauth/v2/accessToken", new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = redirect,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret
            }), ct);

        // The response body is logged and also included in the thrown message so callers can see
        // LinkedIn's error detail.
        if (!tokenResp.IsSuccessStatusCode)
        {
            var failBody = await tokenResp.Content.ReadAsStringAsync(ct);
            _log.LogWarning("LinkedIn token exchange failed: {Status} {Body}", tokenResp.StatusCode, failBody);
            throw new InvalidOperationException($"LinkedIn token exchange failed ({(int)tokenResp.StatusCode}). {failBody}");
        }
        var token = await tokenResp.Content.ReadFromJsonAsync<LinkedInTokenRaw>(ct) ?? throw new InvalidOperationException("LinkedIn token response empty.");

        // Fetch profile
        using var profileReq = new HttpRequestMessage(HttpMethod.Get, "https://api.linkedin.com/v2/userinfo");
        profileReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.access_token);
        var r = await client.SendAsync(profileReq, ct);
        r.EnsureSuccessStatusCode();
        var profile = await r.Content.ReadFromJsonAsync<LinkedInUserInfo>(ct) ?? throw new InvalidOperationException("LinkedIn userinfo empty.");

        // Accounts are matched on platform plus the OIDC subject, so reconnecting the same member
        // updates one row rather than adding a duplicate.
        var existing = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Platform == "linkedin" && a.ProviderUserId == profile.sub, ct);
        var account = existing ?? new SocialAccount { Platform = "linkedin", ProviderUserId = profile.sub };
        account.DisplayName = profile.name ?? "LinkedIn user";
        account.Handle = "@" + (profile.email?.Split('@')[0] ?? profile.sub[..Math.Min(8, profile.sub.Length)]);
        account.AvatarUrl = profile.picture;
        account.AccessTokenCipher = _enc.Encrypt(token.access_token);
        // A response without a refresh token clears any previously stored refresh cipher.
        account.RefreshTokenCipher = token.refresh_token is null ? null : _enc.Encrypt(token.refresh_token);
        // An expires_in of 3600 sets expiry one hour after this call.
        account.TokenExpiresAt = DateTime.UtcNow.AddSeconds(token.expires_in);
        account.Permissions = token.scope ?? "";
        account.Status = "active";
        // The first connection time is kept across reconnects; only new accounts get the current
        // time.
        account.ConnectedAt = existing?.ConnectedAt ?? DateTime.UtcNow;

        // Existing accounts are already tracked by the context, so only new ones need Add before
        // saving.
        if (existing is null) _db.SocialAccounts.Add(account);
        await _db.SaveChangesAsync(ct);
        return account;
    }

    /// <summary>
    /// Throws if any of the three settings is null, empty or whitespace; otherwise returns all
    /// three, which are non-null.
    /// </summary>
    private (string clientId, string clientSecret, string redirect) ReadConfig()
    {
        var clientId = _cfg["LinkedIn:ClientId"];
        var clientSecret = _cfg["LinkedIn:ClientSecret"];
        var redirect = _cfg["LinkedIn:RedirectUri"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException("LinkedIn OAuth not configured. Set LinkedIn:ClientId, LinkedIn:ClientSecret, LinkedIn:RedirectUri in appsettings.Development.json or environment variables.");
        return (clientId!, clientSecret!, redirect!);
    }

    /// <summary>
    /// Produces the URL-safe Base64 alphabet by dropping padding and mapping '+' to '-' and '/' to
    /// '_'.
    /// </summary>
    private static string ToUrlSafe(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Property names match the snake_case JSON fields of LinkedIn's token response so they bind
    /// without mapping attributes.
    /// </summary>
    private record LinkedInTokenRaw(string access_token, string? refresh_token, int expires_in, string? scope);
    private record LinkedInUserInfo(string sub, string? name, string? email, string? picture);
}
