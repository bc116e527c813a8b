/*
 * Reuses the Facebook Login flow of its base class to connect Instagram business accounts. It
 * overrides the display name, the requested scopes, the Page fields, how fetched Pages are stored
 * and where settings are read. The Page fields are extended so each returned Page also carries its
 * linked Instagram account. SavePagesAsync then turns those into stored rows through the base
 * class's upsert helpers.
 */
using System.Text.Json;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

/// <summary>
/// Instagram Business accounts connect through Facebook Login with Instagram scopes: the IG account is
/// reached through the Facebook Page it is linked to, and publishes with that Page's token.
/// </summary>
public class InstagramOAuthService : FacebookOAuthService, IInstagramOAuthService
{
    public InstagramOAuthService(IConfiguration cfg, AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<InstagramOAuthService> log)
        : base(cfg, db, http, enc, log) { }

    protected override string Name => "Instagram";
    protected override string DefaultScopes =>
        "instagram_basic,instagram_content_publish,instagram_manage_insights,pages_show_list,pages_read_engagement,business_management";
    /// <summary>
    /// Appending rather than replacing keeps the base class's own Page fields in the request.
    /// </summary>
    protected override string PageFields => base.PageFields + ",instagram_business_account{id,username,name,profile_picture_url}";

    /// <summary>A facebook row and an instagram row for every Page with a linked IG business account; returns the IG rows.</summary>
    protected override async Task<IReadOnlyList<SocialAccount>> SavePagesAsync(
        JsonElement pages, string userToken, DateTime? expiresAt, string permissions, CancellationToken ct)
    {
        var igAccounts = new List<SocialAccount>();
        foreach (var page in pages.EnumerateArray())
        {
            if (!page.TryGetProperty("instagram_business_account", out var ig)) continue;
            // A Page without access_token makes GetProperty throw, which ends the whole save. The
            // ! only silences the null warning.
            var pageToken = page.GetProperty("access_token").GetString()!;
            await UpsertPageAsync(page, userToken, expiresAt, permissions, ct);

            var igId = ig.GetProperty("id").GetString()!;
            var username = ig.TryGetProperty("username", out var u) ? u.GetString() : null;
            var igName = ig.TryGetProperty("name", out var n) ? n.GetString() : null;
            var igAvatar = ig.TryGetProperty("profile_picture_url", out var p) ? p.GetString() : null;
            // The display name falls back from name to username to a fixed text, and the handle
            // falls back from the username to the id. An account that returns only id "17"
            // therefore yields "Instagram account" and "@17".
            igAccounts.Add(await UpsertAsync("instagram", igId, igName ?? username ?? "Instagram account", "@" + (username ?? igId),
                igAvatar, pageToken, userToken, expiresAt, permissions, ct));
        }
        // Page rows are written only together with an Instagram row, so when this throws, this
        // method has saved no row.
        if (igAccounts.Count == 0)
            throw new InvalidOperationException("No Instagram Business account is linked to any of your Facebook Pages. Link an Instagram Professional account to a Page, then connect again.");
        return igAccounts;
    }

    protected override (string clientId, string clientSecret, string redirect) ReadConfig()
    {
        // ?? falls back only on null, so a Facebook key set to an empty string is used anyway and
        // then fails the check below.
        var clientId = Config["Facebook:ClientId"] ?? Config["Instagram:ClientId"];
        var clientSecret = Config["Facebook:ClientSecret"] ?? Config["Instagram:ClientSecret"];
        // The redirect has no Facebook fallback and must be set under Instagram.
        var redirect = Config["Instagram:RedirectUri"];
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret) || string.IsNullOrWhiteSpace(redirect))
            throw new InvalidOperationException("Instagram OAuth not configured. Set Facebook:ClientId and Facebook:ClientSecret (or Instagram:ClientId and Instagram:ClientSecret), and Instagram:RedirectUri in appsettings.Development.json or environment variables.");
        return (clientId!, clientSecret!, redirect!);
    }
}
