/*
 * Connects Facebook Pages through the OAuth authorization-code flow in two requests.
 * BuildAuthorizeUrlAsync stores a random single-use state row that carries the return URL, then
 * builds the login dialog URL. HandleCallbackAsync consumes that state and swaps the code for a
 * user token. It then reads which permissions were granted and which Pages the user manages, and
 * upserts one SocialAccount per Page with its tokens encrypted through ITokenEncryption. Virtual
 * members (name, scopes, page fields, page saving, configuration) let a derived service reuse the
 * flow.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

/// <summary>
/// Facebook Login for Pages: one SocialAccount per Page the user manages, with the Page token as access token
/// and the user token as refresh token (MetaAdsService and the Page-token re-mint read it there).
/// InstagramOAuthService runs the same login with Instagram scopes.
/// </summary>
public class FacebookOAuthService : IFacebookOAuthService
{
    /// <summary>
    /// Shared by the dialog URL and every Graph call, so the login and the API always use the same
    /// version.
    /// </summary>
    protected const string GraphVersion = "v21.0";

    private readonly IConfiguration _cfg;
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger _log;

    public FacebookOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<FacebookOAuthService> log)
        : this(cfg, db, http, enc, (ILogger)log) { }

    protected FacebookOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger log)
    {
        _cfg = cfg; _db = db; _http = http; _enc = enc; _log = log;
    }

    protected IConfiguration Config => _cfg;
    /// <summary>
    /// Used in the scopes configuration key, as the lowercased platform of the state row, and in
    /// log and error text; Page rows themselves are stored under "facebook" whatever this returns.
    /// </summary>
    protected virtual string Name => "Facebook";
    protected virtual string DefaultScopes =>
        "pages_show_list,pages_read_engagement,pages_manage_posts,pages_manage_metadata,read_insights,business_management,ads_management,ads_read";
    protected virtual string PageFields => "id,name,access_token,picture{url}";

    public async Task<string> BuildAuthorizeUrlAsync(string returnUrl, CancellationToken ct)
    {
        var (clientId, _, redirect) = ReadConfig();
        // 24 random bytes give 32 Base64 characters with no padding; swapping + and / for - and _
        // lets the state go into the URL unescaped.
        var state = ToUrlSafe(RandomNumberGenerator.GetBytes(24));
        _db.OAuthStates.Add(new OAuthStateRecord
        {
            State = state,
            Platform = Name.ToLowerInvariant(),
            CodeVerifier = returnUrl, // repurpose: per-request return destination
        });
        await _db.SaveChangesAsync(ct);

        // A configured {Name}:Scopes value, e.g. Facebook:Scopes, replaces the default list
        // entirely rather than adding to it.
        var scopes = _cfg[$"{Name}:Scopes"] ?? DefaultScopes;
        return $"https://www.facebook.com/{GraphVersion}/dialog/oauth" +
               $"?client_id={Uri.EscapeDataString(clientId)}" +
               $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
               $"&state={state}" +
               $"&response_type=code" +
               $"&scope={Uri.EscapeDataString(scopes)}";
    }

    public async Task<IReadOnlyList<SocialAccount>> HandleCallbackAsync(string code, string state, CancellationToken ct)
    {
        var st = await _db.OAuthStates.FirstOrDefaultAsync(s => s.State == state, ct)
                 ?? throw new InvalidOperationException("OAuth state not found or already used.");
        // States older than ten minutes are rejected: one created at 12:00 fails a callback at
        // 12:10:01 but passes at exactly 12:10. An expired row is deleted too, so a retry reports
        // "not found".
        if ((DateTime.UtcNow - st.CreatedAt).TotalMinutes > 10)
        {
            _db.OAuthStates.Remove(st);
            await _db.SaveChangesAsync(ct);
            throw new InvalidOperationException("OAuth state expired.");
        }
        // The state is consumed before the code exchange, so even a failed exchange leaves it
        // unusable and replaying the same callback fails at the lookup.
        _db.OAuthStates.Remove(st);
        await _db.SaveChangesAsync(ct);

        var (clientId, clientSecret, redirect) = ReadConfig();
        var client = _http.CreateClient();
        var tokenResp = await client.GetAsync(
            $"https://graph.facebook.com/{GraphVersion}/oauth/access_token" +
            $"?client_id={Uri.EscapeDataString(clientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirect)}" +
            $"&client_secret={Uri.EscapeDataString(clientSecret)}" +
            $"&code={Uri.EscapeDataString(code)}", ct);
        var tokenJson = await tokenResp.Content.ReadAsStringAsync(ct);
        if (!tokenResp.IsSuccessStatusCode)
        {
            _log.LogWarning("{Name} token exchange failed: {Status} {Body}", Name, tokenResp.StatusCode, tokenJson);
            throw new InvalidOperationException($"{Name} token exchange failed ({(int)tokenResp.StatusCode}). {tokenJson}");
        }
        var token = JsonSerializer.Deserialize<FacebookTokenRaw>(tokenJson) ?? throw new InvalidOperationException($"{Name} token response empty.");
        // expires_in counts seconds from now, e.g. 5184000 gives sixty days; when the response
        // omits it the expiry stays null. The same value is written to every Page row.
        DateTime? expiresAt = token.expires_in is { } secs ? DateTime.UtcNow.AddSeconds(secs) : null;

        using var perms = await GraphGetAsync(client, "me/permissions", token.access_token, ct);
        // Keeps only entries whose status is "granted" and joins them with spaces, e.g.
        // "pages_show_list pages_manage_posts"; declined permissions are dropped.
        var granted = string.Join(' ', perms.RootElement.GetProperty("data").EnumerateArray()
            .Where(p => p.GetProperty("status").GetString() == "granted")
            .Select(p => p.GetProperty("permission").GetString()));

        using var pages = await GraphGetAsync(client, $"me/accounts?fields={PageFields}", token.access_token, ct);
        var accounts = await SavePagesAsync(pages.RootElement.GetProperty("data"), token.access_token, expiresAt, granted, ct);
        // SavePagesAsync only stages inserts and updates; this one save commits every Page row, so
        // a failure while processing the Pages writes none of them.
        await _db.SaveChangesAsync(ct);
        return accounts;
    }

    /// <summary>Upserts the rows for the listed Pages and returns the ones this login connects.</summary>
    protected virtual async Task<IReadOnlyList<SocialAccount>> SavePagesAsync(
        JsonElement pages, string userToken, DateTime? expiresAt, string permissions, CancellationToken ct)
    {
        var accounts = new List<SocialAccount>();
        foreach (var page in pages.EnumerateArray())
            accounts.Add(await UpsertPageAsync(page, userToken, expiresAt, permissions, ct));
        // An empty data array ends the login with an error instead of connecting nothing.
        if (accounts.Count == 0)
            throw new InvalidOperationException("No Facebook Pages found for this login. Make sure you manage at least one Page and select it on the Facebook consent screen.");
        return accounts;
    }

    protected Task<SocialAccount> UpsertPageAsync(JsonElement page, string userToken, DateTime? expiresAt, string permissions, CancellationToken ct)
    {
        var name = page.GetProperty("name").GetString() ?? "";
        // The avatar is read from picture.data.url, the shape the picture{url} field request
        // returns; if any level is missing it is null.
        var avatar = page.TryGetProperty("picture", out var pic) && pic.TryGetProperty("data", out var picData) && picData.TryGetProperty("url", out var picUrl)
            ? picUrl.GetString() : null;
        // The handle is the Page name lowercased with spaces as underscores: "Corner Cafe Ltd"
        // becomes "@corner_cafe_ltd".
        return UpsertAsync("facebook", page.GetProperty("id").GetString()!, name, "@" + name.Replace(' ', '_').ToLowerInvariant(),
            avatar, page.GetProperty("access_token").GetString()!, userToken, expiresAt, permissions, ct);
    }

    protected async Task<SocialAccount> UpsertAsync(string platform, string providerUserId, string displayName, string handle, string? avatarUrl,
        string accessToken, string userToken, DateTime? expiresAt, string permissions, CancellationToken ct)
    {
        // Matching on platform and provider id makes a reconnect update the existing row rather
        // than add a second one.
        var existing = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Platform == platform && a.ProviderUserId == providerUserId, ct);
        var account = existing ?? new SocialAccount { Platform = platform, ProviderUserId = providerUserId };
        account.DisplayName = displayName;
        account.Handle = handle;
        account.AvatarUrl = avatarUrl;
        account.AccessTokenCipher = _enc.Encrypt(accessToken);
        account.RefreshTokenCipher = _enc.Encrypt(userToken);
        account.TokenExpiresAt = expiresAt;
        account.Permissions = permissions;
        account.Status = "active";
        // ConnectedAt keeps the first connection time, while tokens, profile fields and
        // permissions are overwritten and Status returns to "active" on each reconnect.
        account.ConnectedAt = existing?.ConnectedAt ?? DateTime.UtcNow;
        // Only new rows are added to the context; nothing is saved here, and the caller commits.
        if (existing is null) _db.SocialAccounts.Add(account);
        return account;
    }

    private static async Task<JsonDocument> GraphGetAsync(HttpClient client, string pathAndQuery, string accessToken, CancellationToken ct)
    {
        // Appends the token with & when the path already carries a query, e.g.
        // me/accounts?fields=..., and with ? otherwise, e.g. me/permissions.
        var sep = pathAndQuery.Contains('?') ? '&' : '?';
        var resp = await client.GetAsync($"https://graph.facebook.com/{GraphVersion}/{pathAndQuery}{sep}access_token={Uri.EscapeDataString(accessToken)}", ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Facebook {pathAndQuery.Split('?')[0]} failed ({(int)resp.StatusCode}). {body}");
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// All three settings must be non-blank. Building the URL checks this before storing a state;
    /// the callback checks it only after consuming one.
    /// </summary>
    protected virtual (string clientId, string clientSecret, string redirect) ReadConfig()
    {
        var clientId = _cfg["Facebook:ClientId"];
        var clientSecret = _cfg["Facebook:ClientSecret"];
        var redirect = _cfg["Facebook:RedirectUri"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException("Facebook OAuth not configured. Set Facebook:ClientId, Facebook:ClientSecret, Facebook:RedirectUri in appsettings.Development.json or environment variables.");
        return (clientId!, clientSecret!, redirect!);
    }

    private static string ToUrlSafe(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Positional names match the JSON keys of the token response, so the default case-sensitive
    /// deserializer binds them without a naming policy.
    /// </summary>
    private record FacebookTokenRaw(string access_token, string? token_type, long? expires_in);
}
