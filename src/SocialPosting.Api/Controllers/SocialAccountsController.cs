/*
 * Serves the HTTP API for connected social accounts stored in AppDbContext: listing and deleting
 * them, reading and editing each platform's profile settings, listing, editing and deleting the
 * platform's own posts, and probing whether a stored token still works. Most per-account endpoints
 * follow one path: load the SocialAccount by id, decrypt its access token with ITokenEncryption,
 * take an HttpClient from the factory, then switch on the lowercase Platform string to a private
 * per-platform helper that calls Facebook Graph, YouTube Data, TikTok or LinkedIn directly.
 * Provider failures come back as 400, 502 or 200-with-error payloads rather than exceptions, and
 * ExtractGraphError and ExtractFriendlyGoogleError reduce error envelopes to one line. All helpers
 * in a request share one DbContext, so token refreshes, local name and avatar updates and
 * PublishedPost backfills are saved through it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;
using SocialPosting.Api.Models;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

/// <summary>
/// Connected social accounts: listing, page settings, live posts and
/// connection checks.
/// </summary>
[ApiController]
[Route("api/social-accounts")]
public class SocialAccountsController : ControllerBase
{
    // Graph API version used for every Meta call.
    private const string GraphVersion = "v21.0";

    /// <summary>
    /// Shared by every helper in a request; any SaveChangesAsync below commits all changes the
    /// context is tracking at that moment, not only the entity the calling helper just touched.
    /// </summary>
    private readonly AppDbContext _db;
    /// <summary>
    /// Endpoints ask the factory for a fresh client and set their own timeout on it where they set
    /// one (15, 30, 20 or 10 seconds); the YouTube token refresh creates its own separate client.
    /// </summary>
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Decrypts and encrypts the stored access and refresh token ciphers; every Decrypt call below
    /// is wrapped in try/catch and turned into an error result or a null rather than propagated.
    /// </summary>
    private readonly ITokenEncryption _enc;
    private readonly ILogger<SocialAccountsController> _log;
    /// <summary>
    /// Supplies OAuth client credentials: the Facebook/Instagram keys for debug_token and for
    /// matching a post's application id, the YouTube/Google keys for refreshing YouTube tokens.
    /// </summary>
    private readonly IConfiguration _cfg;

    public SocialAccountsController(
        AppDbContext db,
        IHttpClientFactory http,
        ITokenEncryption enc,
        ILogger<SocialAccountsController> log,
        IConfiguration cfg)
    {
        _db = db;
        _http = http;
        _enc = enc;
        _log = log;
        _cfg = cfg;
    }

    /// <summary>
    /// Returns every stored account, newest connection first; the whole table is loaded and then
    /// mapped through ToDto in memory.
    /// </summary>
    [HttpGet]
    public async Task<IEnumerable<SocialAccountDto>> List(CancellationToken ct)
    {
        var rows = await _db.SocialAccounts
            .OrderByDescending(a => a.ConnectedAt)
            .ToListAsync(ct);
        return rows.Select(ToDto);
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // FindAsync looks up by primary key; an unknown id gives 404, otherwise the row is removed
        // and 204 returned. This method makes no provider call, so the connection is not revoked
        // on the platform's side.
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();
        _db.SocialAccounts.Remove(acc);
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    // ----- Page Settings -----
    //
    // GET  /api/social-accounts/{id}/page-settings
    // PATCH/POST /api/social-accounts/{id}/page-settings
    //
    // Unified-ish surface over each platform's "this is me" profile
    // management API. Per-platform reality dictates which fields are
    // editable — the capability flags on the DTO say which.

    [HttpGet("{id:guid}/page-settings")]
    public async Task<ActionResult<PageSettingsDto>> GetPageSettings(Guid id, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();

        string token;
        // A token that won't decrypt is reported as 400 with the exception message before any
        // network call is made; the same guard opens most endpoints below.
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            return BadRequest(new { error = "Token decrypt failed: " + ex.Message });
        }

        var client = _http.CreateClient();
        // The 15-second limit applies to each provider request a reader makes; a timeout surfaces
        // as an exception and lands in the 502 branch below.
        client.Timeout = TimeSpan.FromSeconds(15);

        try
        {
            // Dispatch on the stored platform string, matched case-sensitively. TikTok needs no
            // HTTP call, and an unknown platform still gets 200 with all capabilities false and a
            // notice instead of an error.
            return acc.Platform switch
            {
                "facebook"  => Ok(await ReadFacebookPageSettings(client, acc, token, ct)),
                "instagram" => Ok(await ReadInstagramPageSettings(client, acc, token, ct)),
                "youtube"   => Ok(await ReadYouTubePageSettings(client, acc, token, ct)),
                "tiktok"    => Ok(ReadTikTokPageSettings(acc)),
                "linkedin"  => Ok(await ReadLinkedInPageSettings(client, acc, token, ct)),
                _           => Ok(EmptyPageSettings(acc, $"Page settings aren't supported for {acc.Platform}."))
            };
        }
        catch (Exception ex)
        {
            // Any exception from a reader, such as a network failure, a timeout, unparsable JSON
            // or a required property missing from a response, becomes 502 with the raw exception
            // message.
            _log.LogWarning(ex, "GetPageSettings crashed for {Platform}/{Id}", acc.Platform, acc.Id);
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Bound to both PATCH and POST on the same route. The account lookup runs before the body
    /// check, so an unknown id gives 404 even when the body is missing.
    /// </summary>
    [HttpPatch("{id:guid}/page-settings")]
    [HttpPost("{id:guid}/page-settings")]
    public async Task<IActionResult> UpdatePageSettings(Guid id, [FromBody] PageSettingsUpdateDto body, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();
        if (body is null) return BadRequest(new { error = "Body required." });

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            return BadRequest(new { error = "Token decrypt failed: " + ex.Message });
        }

        var client = _http.CreateClient();
        // Writers can issue several requests in a row (a source download plus a provider upload,
        // then an update); the 30-second limit applies to each request on this client separately.
        client.Timeout = TimeSpan.FromSeconds(30);

        try
        {
            // Only Facebook, YouTube and LinkedIn reach a writer, and the LinkedIn writer always
            // answers 400. Instagram, TikTok and unknown platforms are refused here with 400 and
            // never contact the provider.
            return acc.Platform switch
            {
                "facebook"  => await WriteFacebookPageSettings(client, acc, token, body, ct),
                "youtube"   => await WriteYouTubePageSettings(client, acc, token, body, ct),
                "linkedin"  => await WriteLinkedInPageSettings(client, acc, token, body, ct),
                "instagram" => BadRequest(new { error = "Instagram doesn't allow profile metadata edits via the Graph API. Use the Instagram app to update bio, profile picture, etc." }),
                "tiktok"    => BadRequest(new { error = "TikTok doesn't expose a profile-edit API. Use the TikTok app to update profile fields." }),
                _ => BadRequest(new { error = $"Page settings aren't supported for {acc.Platform}." })
            };
        }
        catch (Exception ex)
        {
            // An exception escaping a writer becomes 502; changes that earlier steps of that
            // writer already made on the platform stay in place.
            _log.LogWarning(ex, "UpdatePageSettings crashed for {Platform}/{Id}", acc.Platform, acc.Id);
            return StatusCode(502, new { error = ex.Message });
        }
    }

    // ----- Per-platform readers -----------------------------------

    private async Task<PageSettingsDto> ReadFacebookPageSettings(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // Page profile fields for the connected Page.
        var url = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=id,name,about,description,website,phone,picture.type(large),cover" +
                  $"&access_token={Uri.EscapeDataString(token)}";

        // Also check what scopes this token currently has. Tokens issued
        // without pages_manage_metadata can read but not edit, so the
        // warning is surfaced up front instead of as a failed save.
        var pageTask  = client.GetAsync(url, ct);
        // The page read and the debug_token scope lookup run concurrently; WhenAll waits for both,
        // so the .Result reads below never block. GetTokenScopesAsync catches its own failures and
        // returns an empty list.
        var scopesTask = GetTokenScopesAsync(client, token, ct);
        await Task.WhenAll(pageTask, scopesTask);

        var resp = pageTask.Result;
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // A failed page read returns the stored snapshot with the formatted Graph error as the
            // notice, or the raw body when it isn't a Graph error envelope.
            return EmptyPageSettings(acc, ExtractGraphError(body) ?? body);
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        var scopes = scopesTask.Result;

        string? scopeWarning = null;
        // An empty scope list means the scopes couldn't be read (missing app credentials or a
        // failed debug_token call), so no warning is raised then; the warning appears only when
        // scopes were read and pages_manage_metadata is absent, compared case-insensitively.
        if (scopes.Count > 0 && !scopes.Contains("pages_manage_metadata", StringComparer.OrdinalIgnoreCase))
        {
            scopeWarning =
                "This Page token is missing the pages_manage_metadata permission — " +
                "saves will fail until you reconnect Facebook and grant it on the consent screen.";
        }

        // Fields absent from Graph fall back: the name to the stored DisplayName, the picture
        // (from picture.data.url) to the stored AvatarUrl, everything else to null; the cover
        // comes from cover.source. All seven capabilities are true, matching the seven fields
        // WriteFacebookPageSettings can send.
        return new PageSettingsDto(
            Platform: "facebook",
            ProviderUserId: acc.ProviderUserId,
            Name: root.TryGetProperty("name", out var n) ? n.GetString() : acc.DisplayName,
            About: root.TryGetProperty("about", out var ab) ? ab.GetString() : null,
            Description: root.TryGetProperty("description", out var d) ? d.GetString() : null,
            Website: root.TryGetProperty("website", out var w) ? w.GetString() : null,
            Phone: root.TryGetProperty("phone", out var ph) ? ph.GetString() : null,
            ProfilePictureUrl: root.TryGetProperty("picture", out var pic) && pic.TryGetProperty("data", out var picData) && picData.TryGetProperty("url", out var picUrl) ? picUrl.GetString() : acc.AvatarUrl,
            CoverPhotoUrl: root.TryGetProperty("cover", out var cov) && cov.TryGetProperty("source", out var covSrc) ? covSrc.GetString() : null,
            Capabilities: new PageSettingsCapabilitiesDto(
                CanEditName: true,
                CanEditAbout: true,
                CanEditDescription: true,
                CanEditWebsite: true,
                CanEditProfilePicture: true,
                CanEditCoverPhoto: true,
                CanEditPhone: true
            ),
            Notice: scopeWarning);
    }

    /// <summary>
    /// Reads the Instagram user object on the Graph host with the stored token. biography maps to
    /// About, and description, phone and cover stay null. Every capability is false, matching
    /// UpdatePageSettings, which refuses Instagram before any call; an HTTP failure returns the
    /// stored snapshot with the Graph error as the notice.
    /// </summary>
    private async Task<PageSettingsDto> ReadInstagramPageSettings(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // The IG user object is read directly through graph.facebook.com.
        var url = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=id,username,name,biography,website,profile_picture_url,followers_count" +
                  $"&access_token={Uri.EscapeDataString(token)}";
        var resp = await client.GetAsync(url, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return EmptyPageSettings(acc, ExtractGraphError(body) ?? body);
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        return new PageSettingsDto(
            Platform: "instagram",
            ProviderUserId: acc.ProviderUserId,
            Name: root.TryGetProperty("name", out var n) ? n.GetString() : acc.DisplayName,
            About: root.TryGetProperty("biography", out var bio) ? bio.GetString() : null,
            Description: null,
            Website: root.TryGetProperty("website", out var w) ? w.GetString() : null,
            Phone: null,
            ProfilePictureUrl: root.TryGetProperty("profile_picture_url", out var pic) ? pic.GetString() : acc.AvatarUrl,
            CoverPhotoUrl: null,
            Capabilities: new PageSettingsCapabilitiesDto(
                CanEditName: false, CanEditAbout: false, CanEditDescription: false,
                CanEditWebsite: false, CanEditProfilePicture: false,
                CanEditCoverPhoto: false, CanEditPhone: false
            ),
            Notice: "Instagram's Graph API is read-only for profile metadata. Edit bio, website, and profile picture in the Instagram app.");
    }

    /// <summary>
    /// Reads the token owner's channel with the snippet and brandingSettings parts. After one 401
    /// it refreshes through TryRefreshYouTubeTokenAsync, which also saves the new encrypted token
    /// on the account, and repeats the read once; a second 401 falls into the generic failure
    /// notice below. Other failures hide the provider body behind a fixed notice.
    /// </summary>
    private async Task<PageSettingsDto> ReadYouTubePageSettings(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        var (resp, body) = await YouTubeChannelsGetAsync(client, token, ct);

        // Auto-refresh on 401 — YouTube access tokens are short-lived, so
        // renew with the saved refresh token and retry once.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshed = await TryRefreshYouTubeTokenAsync(acc, ct);
            if (refreshed is null)
            {
                return EmptyPageSettings(acc, "YouTube access expired and the saved refresh token couldn't renew it. Reconnect the YouTube account to continue.");
            }
            token = refreshed;
            (resp, body) = await YouTubeChannelsGetAsync(client, token, ct);
        }

        if (!resp.IsSuccessStatusCode)
        {
            return EmptyPageSettings(acc, "YouTube refused the request — reconnect the account if the problem persists.");
        }

        using var doc = JsonDocument.Parse(body);
        // A missing or empty items array means the token's user has no channel; only the first
        // item is used when there are several.
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
        {
            return EmptyPageSettings(acc, "No channel found for this account.");
        }
        var ch = items[0];
        var snippet = ch.GetProperty("snippet");
        // default(JsonElement) has ValueKind Undefined and TryGetProperty throws on anything that
        // isn't an object, so each optional nested section is checked for Object before it is
        // probed. snippet, by contrast, is required: GetProperty throws without it and the caller
        // answers 502.
        var branding = ch.TryGetProperty("brandingSettings", out var b) ? b : default;
        var channelBranding = branding.ValueKind == JsonValueKind.Object && branding.TryGetProperty("channel", out var cb) ? cb : default;
        var imageBranding   = branding.ValueKind == JsonValueKind.Object && branding.TryGetProperty("image",   out var ib) ? ib : default;

        // The profile picture is the "high" thumbnail, falling back to the stored avatar; the
        // banner is brandingSettings.image.bannerExternalUrl, or null.
        var thumbUrl = snippet.TryGetProperty("thumbnails", out var th) && th.TryGetProperty("high", out var hi) && hi.TryGetProperty("url", out var u) ? u.GetString() : acc.AvatarUrl;
        var bannerUrl = imageBranding.ValueKind == JsonValueKind.Object && imageBranding.TryGetProperty("bannerExternalUrl", out var bn) ? bn.GetString() : null;

        // About carries brandingSettings.channel.country rather than prose, and
        // WriteYouTubePageSettings sends About back as the country. ProviderUserId prefers the
        // channel id the API returned over the stored one.
        return new PageSettingsDto(
            Platform: "youtube",
            ProviderUserId: ch.GetProperty("id").GetString() ?? acc.ProviderUserId,
            Name: snippet.TryGetProperty("title", out var t) ? t.GetString() : acc.DisplayName,
            About: channelBranding.ValueKind == JsonValueKind.Object && channelBranding.TryGetProperty("country", out var country) ? country.GetString() : null,
            Description: snippet.TryGetProperty("description", out var d) ? d.GetString() : null,
            Website: null,
            Phone: null,
            ProfilePictureUrl: thumbUrl,
            CoverPhotoUrl: bannerUrl,
            Capabilities: new PageSettingsCapabilitiesDto(true, true, false, false, false, true, true),
            Notice: "YouTube allows editing channel title, description, country, and banner. Profile picture must still be changed in YouTube Studio.");
    }

    /// <summary>
    /// Built entirely from the stored row: DisplayName and AvatarUrl, every other field null, every
    /// capability false. Nothing here can fail, which is why the dispatcher calls it without await.
    /// </summary>
    private PageSettingsDto ReadTikTokPageSettings(SocialAccount acc)
    {
        // No API round-trip — the account row already holds the profile
        // snapshot taken at connect time.
        return new PageSettingsDto(
            Platform: "tiktok",
            ProviderUserId: acc.ProviderUserId,
            Name: acc.DisplayName,
            About: null,
            Description: null,
            Website: null,
            Phone: null,
            ProfilePictureUrl: acc.AvatarUrl,
            CoverPhotoUrl: null,
            Capabilities: new PageSettingsCapabilitiesDto(
                CanEditName: false, CanEditAbout: false, CanEditDescription: false,
                CanEditWebsite: false, CanEditProfilePicture: false,
                CanEditCoverPhoto: false, CanEditPhone: false
            ),
            Notice: "TikTok doesn't expose a profile-edit API. Use the TikTok app to update bio, profile picture, etc.");
    }

    /// <summary>
    /// A failed or unparsable userinfo response is not reported: the method falls back to the
    /// stored name and avatar and still returns its fixed notice. The token goes in a Bearer header
    /// rather than the query string.
    /// </summary>
    private async Task<PageSettingsDto> ReadLinkedInPageSettings(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // /v2/userinfo gives name + avatar. No editable-profile endpoint.
        var req = new HttpRequestMessage(HttpMethod.Get, "https://api.linkedin.com/v2/userinfo");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        string? name = null, picture = null;
        if (resp.IsSuccessStatusCode)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
                picture = doc.RootElement.TryGetProperty("picture", out var p) ? p.GetString() : null;
            }
            catch { /* ignore */ }
        }

        return new PageSettingsDto(
            Platform: "linkedin",
            ProviderUserId: acc.ProviderUserId,
            Name: name ?? acc.DisplayName,
            About: null,
            Description: null,
            Website: null,
            Phone: null,
            ProfilePictureUrl: picture ?? acc.AvatarUrl,
            CoverPhotoUrl: null,
            Capabilities: new PageSettingsCapabilitiesDto(
                CanEditName: false, CanEditAbout: false, CanEditDescription: false,
                CanEditWebsite: false, CanEditProfilePicture: false,
                CanEditCoverPhoto: false, CanEditPhone: false
            ),
            Notice: "LinkedIn personal profiles can't be edited via this API. Company-page edits require the Marketing Developer Platform.");
    }

    /// <summary>
    /// Shared fallback for failed reads and unsupported platforms: stored name and avatar, every
    /// other field null, every capability false, and the caller's text as the notice. Platform
    /// echoes acc.Platform, so an unknown platform keeps its own name.
    /// </summary>
    private static PageSettingsDto EmptyPageSettings(SocialAccount acc, string notice) => new(
        Platform: acc.Platform,
        ProviderUserId: acc.ProviderUserId,
        Name: acc.DisplayName,
        About: null,
        Description: null,
        Website: null,
        Phone: null,
        ProfilePictureUrl: acc.AvatarUrl,
        CoverPhotoUrl: null,
        Capabilities: new PageSettingsCapabilitiesDto(
            CanEditName: false, CanEditAbout: false, CanEditDescription: false,
            CanEditWebsite: false, CanEditProfilePicture: false,
            CanEditCoverPhoto: false, CanEditPhone: false
        ),
        Notice: notice);

    // ----- Per-platform writers ------------------------------------

    private async Task<IActionResult> WriteFacebookPageSettings(HttpClient client, SocialAccount acc, string token, PageSettingsUpdateDto body, CancellationToken ct)
    {
        // POST /{page-id} with only the fields the user actually changed
        // (non-null in the body). Sending "" would blank the field.
        var pageId = acc.ProviderUserId;
        // access_token is always the first entry, so a Count of 1 below means no text field was
        // supplied and the text POST is skipped; e.g. a body carrying only ProfilePictureUrl goes
        // straight to the picture step.
        var fields = new Dictionary<string, string> { ["access_token"] = token };
        if (body.Name        is not null) fields["name"]        = body.Name;
        if (body.About       is not null) fields["about"]       = body.About;
        if (body.Description is not null) fields["description"] = body.Description;
        if (body.Website     is not null) fields["website"]     = body.Website;
        if (body.Phone       is not null) fields["phone"]       = body.Phone;

        if (fields.Count > 1) // beyond access_token
        {
            using var content = new FormUrlEncodedContent(fields);
            // All supplied text fields go in one form POST to the Page node; a failure returns 400
            // before the picture or cover steps run.
            var resp = await client.PostAsync($"https://graph.facebook.com/{GraphVersion}/{pageId}", content, ct);
            var r = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return BadRequest(new { error = ExtractGraphError(r) ?? r });
            }
            // Update local snapshot so the list / detail reflects.
            if (body.Name is not null) { acc.DisplayName = body.Name; await _db.SaveChangesAsync(ct); }
        }

        // Profile picture — POST /{page-id}/picture?url=...
        // URL mode first; multipart upload when Graph can't fetch the URL.
        if (!string.IsNullOrWhiteSpace(body.ProfilePictureUrl))
        {
            // URL mode, where Graph fetches the image itself. On success, or after a successful
            // multipart fallback, the stored AvatarUrl becomes the submitted URL, not a
            // Graph-hosted copy.
            var picUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/picture";
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["url"]          = body.ProfilePictureUrl,
                ["access_token"] = token
            });
            var resp = await client.PostAsync(picUrl, content, ct);
            var r = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                // fbErr is the formatted Graph error or the raw body. Only two shapes start the
                // fallback: text containing "Could not fetch picture", or a formatted error with
                // code 1 and no subcode ("Graph 1:"); "Graph 10: ..." does not match because the
                // colon must follow the 1 directly, and any such other error is returned as 400.
                var fbErr = ExtractGraphError(r) ?? r;

                // When Graph couldn't fetch the URL itself, download the
                // bytes here and upload them as multipart/form-data.
                if (fbErr.Contains("Could not fetch picture", StringComparison.OrdinalIgnoreCase) ||
                    fbErr.Contains("Graph 1:", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogInformation("FB couldn't fetch profile pic URL; falling back to direct multipart upload.");
                    // The fallback downloads the image on this server and uploads the bytes; when
                    // that fails too, both messages are combined into one 400.
                    var (ok, msg) = await UploadFacebookPictureMultipart(client, pageId, token, body.ProfilePictureUrl, ct);
                    if (!ok)
                    {
                        return BadRequest(new { error = $"Profile picture: {fbErr}. Multipart fallback also failed: {msg}" });
                    }
                }
                else
                {
                    return BadRequest(new { error = fbErr });
                }
            }
            // Reached only once the picture was accepted by one of the two paths.
            acc.AvatarUrl = body.ProfilePictureUrl;
            await _db.SaveChangesAsync(ct);
        }

        // Cover photo — POST /{page-id}/photos with published=false,
        // then POST /{page-id}?cover={photo_id} with offset. We use URL
        // mode first and multipart on failure.
        if (!string.IsNullOrWhiteSpace(body.CoverPhotoUrl))
        {
            // Cover step one: upload the image as an unpublished Page photo to obtain its id. The
            // fallback check here is looser than the picture's and matches any "Could not fetch"
            // text, plus the same "Graph 1:" prefix.
            using var uploadContent = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["url"]          = body.CoverPhotoUrl,
                ["published"]    = "false", // upload but don't post to feed
                ["access_token"] = token
            });
            var uploadResp = await client.PostAsync($"https://graph.facebook.com/{GraphVersion}/{pageId}/photos", uploadContent, ct);
            var uploadBody = await uploadResp.Content.ReadAsStringAsync(ct);

            // A successful upload response without an "id" leaves photoId null, which the check
            // below turns into 400.
            string? photoId = null;
            if (uploadResp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(uploadBody);
                photoId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
            }
            else
            {
                var fbErr = ExtractGraphError(uploadBody) ?? uploadBody;
                if (fbErr.Contains("Could not fetch", StringComparison.OrdinalIgnoreCase) ||
                    fbErr.Contains("Graph 1:", StringComparison.OrdinalIgnoreCase))
                {
                    _log.LogInformation("FB couldn't fetch cover photo URL; falling back to direct multipart upload.");
                    var (ok, idFromFallback, msg) = await UploadFacebookCoverPhotoMultipart(client, pageId, token, body.CoverPhotoUrl, ct);
                    if (!ok)
                    {
                        return BadRequest(new { error = $"Cover photo: {fbErr}. Multipart fallback also failed: {msg}" });
                    }
                    photoId = idFromFallback;
                }
                else
                {
                    return BadRequest(new { error = fbErr });
                }
            }

            if (string.IsNullOrEmpty(photoId))
            {
                return BadRequest(new { error = "Cover photo upload did not return an id." });
            }

            // Cover step two: set the Page cover by posting a JSON object with the photo id and
            // zero offsets as the "cover" form field; e.g. photo id 123 gives
            // {"photo_id":"123","offset_x":0,"offset_y":0}. No local field is updated for the
            // cover.
            var coverVals = new Dictionary<string, string>
            {
                ["cover"]        = "{\"photo_id\":\"" + photoId + "\",\"offset_x\":0,\"offset_y\":0}",
                ["access_token"] = token
            };
            using var coverSet = new FormUrlEncodedContent(coverVals);
            var cResp = await client.PostAsync($"https://graph.facebook.com/{GraphVersion}/{pageId}", coverSet, ct);
            var cBody = await cResp.Content.ReadAsStringAsync(ct);
            if (!cResp.IsSuccessStatusCode)
            {
                return BadRequest(new { error = ExtractGraphError(cBody) ?? cBody });
            }
        }

        // 204 means every requested step succeeded. An error at a later step leaves earlier steps
        // applied: a new name followed by a failed cover returns 400 although the name changed on
        // Facebook and was saved locally.
        return NoContent();
    }

    /// <summary>
    /// Fallback cover-photo uploader. Downloads the source image ourselves
    /// and posts the bytes as multipart/form-data to /{page-id}/photos,
    /// returning the new photo id on success.
    /// </summary>
    private async Task<(bool ok, string? photoId, string? error)> UploadFacebookCoverPhotoMultipart(
        HttpClient client, string pageId, string token, string imageUrl, CancellationToken ct)
    {
        byte[] bytes;
        string contentType;
        try
        {
            // The source URL must pass FacebookPublishService.IsPublicUrlAsync before this server
            // requests it; a false result stops here without contacting the URL.
            if (!await FacebookPublishService.IsPublicUrlAsync(imageUrl, ct))
                return (false, null, "Could not download source image: the URL must point to a public address.");
            using var srcResp = await client.GetAsync(imageUrl, ct);
            if (!srcResp.IsSuccessStatusCode)
            {
                return (false, null, $"Could not download source image: HTTP {(int)srcResp.StatusCode}");
            }
            bytes = await srcResp.Content.ReadAsByteArrayAsync(ct);
            // The content type comes from the source response's header, or image/jpeg when the
            // source sends none.
            contentType = srcResp.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
        }
        catch (Exception ex)
        {
            return (false, null, "Could not download source image: " + ex.Message);
        }

        // Download and upload failures are caught separately so the message says which half
        // failed; the error element is null only on success.
        try
        {
            using var form = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // Mirrors the URL-mode form, with the same published flag and token, but the bytes
            // travel in a "source" part under a fixed file name instead of a url field.
            form.Add(fileContent, "source", "cover.jpg");
            form.Add(new StringContent("false"), "published");
            form.Add(new StringContent(token), "access_token");

            var resp = await client.PostAsync($"https://graph.facebook.com/{GraphVersion}/{pageId}/photos", form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, ExtractGraphError(body) ?? body);
            }
            using var doc = JsonDocument.Parse(body);
            var photoId = doc.RootElement.TryGetProperty("id", out var id) ? id.GetString() : null;
            // A 2xx without an id counts as failure, because the caller's cover step needs that
            // id.
            if (string.IsNullOrEmpty(photoId))
            {
                return (false, null, "Upload succeeded but no photo id was returned.");
            }
            return (true, photoId, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Fallback for cases where FB refuses to fetch a URL: download on our
    /// side and POST as multipart/form-data.
    /// </summary>
    private async Task<(bool ok, string? msg)> UploadFacebookPictureMultipart(
        HttpClient client, string pageId, string token, string imageUrl, CancellationToken ct)
    {
        byte[] bytes;
        string contentType;
        try
        {
            // Same public-address check and in-memory download as the cover fallback.
            if (!await FacebookPublishService.IsPublicUrlAsync(imageUrl, ct))
                return (false, "Could not download source image: the URL must point to a public address.");
            using var srcResp = await client.GetAsync(imageUrl, ct);
            if (!srcResp.IsSuccessStatusCode)
            {
                return (false, $"Could not download source image: HTTP {(int)srcResp.StatusCode}");
            }
            bytes = await srcResp.Content.ReadAsByteArrayAsync(ct);
            contentType = srcResp.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
        }
        catch (Exception ex)
        {
            return (false, "Could not download source image: " + ex.Message);
        }

        try
        {
            using var form = new MultipartFormDataContent();
            using var fileContent = new ByteArrayContent(bytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The form carries only the image part and the token; on success nothing is parsed
            // from the response, since the caller only needs the ok flag.
            form.Add(fileContent, "source", "profile.jpg");
            form.Add(new StringContent(token), "access_token");

            var picUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/picture";
            var resp = await client.PostAsync(picUrl, form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, ExtractGraphError(body) ?? body);
            }
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Reads the channel first because the PUT below carries the full title, description and
    /// country, so unchanged values are copied from the current channel. Order: read (with one
    /// refresh-and-retry after a 401), optional banner upload, one PUT, then a local DisplayName
    /// save.
    /// </summary>
    private async Task<IActionResult> WriteYouTubePageSettings(HttpClient client, SocialAccount acc, string token, PageSettingsUpdateDto body, CancellationToken ct)
    {
        var (getResp, getBody) = await YouTubeChannelsGetAsync(client, token, ct);

        // Auto-refresh on 401 + retry once, same as the reader.
        if (getResp.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshed = await TryRefreshYouTubeTokenAsync(acc, ct);
            if (refreshed is null)
            {
                return BadRequest(new { error = "YouTube access expired and the saved refresh token couldn't renew it. Reconnect the YouTube account." });
            }
            token = refreshed;
            (getResp, getBody) = await YouTubeChannelsGetAsync(client, token, ct);
        }

        if (!getResp.IsSuccessStatusCode)
        {
            // Errors here pass through ExtractFriendlyGoogleError, so the client sees Google's
            // error.message rather than the JSON envelope; failures other than 401 get no refresh
            // attempt.
            return BadRequest(new { error = ExtractFriendlyGoogleError(getBody) });
        }

        using var getDoc = JsonDocument.Parse(getBody);
        if (!getDoc.RootElement.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
        {
            return NotFound(new { error = "Channel not found." });
        }

        var current         = items[0];
        var chId            = current.GetProperty("id").GetString();
        var snippet         = current.GetProperty("snippet");
        var branding        = current.TryGetProperty("brandingSettings", out var b) ? b : default;
        var channelBranding = branding.ValueKind == JsonValueKind.Object && branding.TryGetProperty("channel", out var cb) ? cb : default;

        // Missing title, description or country become empty strings, so the PUT body never
        // carries null for them.
        var existingTitle       = snippet.TryGetProperty("title", out var et)       ? et.GetString()       ?? "" : "";
        var existingDescription = snippet.TryGetProperty("description", out var ed) ? ed.GetString()       ?? "" : "";
        var existingCountry     = channelBranding.ValueKind == JsonValueKind.Object && channelBranding.TryGetProperty("country", out var country)
                                  ? country.GetString() ?? "" : "";

        // Banner image first — YouTube returns a URL we then embed in the
        // channel-update payload below.
        string? bannerUrl = null;
        if (!string.IsNullOrWhiteSpace(body.CoverPhotoUrl))
        {
            // The banner is uploaded before the PUT; a banner failure returns 400 and the channel
            // text is left untouched.
            var banner = await UploadYouTubeChannelBannerAsync(client, token, body.CoverPhotoUrl, ct);
            if (!banner.ok)
            {
                return BadRequest(new { error = $"Banner upload: {banner.msg}" });
            }
            bannerUrl = banner.url;
        }

        // Each text field takes the new value unless it is null, empty or whitespace, in which
        // case the current one is kept; e.g. Name "  " keeps the existing title, so a field can't
        // be cleared this way. About maps to the channel country, and the image section is
        // serialized as null when no banner was uploaded.
        var updateBody = new Dictionary<string, object?>
        {
            ["id"] = chId,
            ["snippet"] = new Dictionary<string, string?>
            {
                ["title"]       = string.IsNullOrWhiteSpace(body.Name)        ? existingTitle       : body.Name,
                ["description"] = string.IsNullOrWhiteSpace(body.Description) ? existingDescription : body.Description
            },
            ["brandingSettings"] = new Dictionary<string, object?>
            {
                ["channel"] = new Dictionary<string, string?>
                {
                    ["country"] = string.IsNullOrWhiteSpace(body.About) ? existingCountry : body.About
                },
                ["image"] = bannerUrl != null
                    ? new Dictionary<string, string?> { ["bannerExternalUrl"] = bannerUrl }
                    : null
            }
        };

        // The part list in the URL names both top-level sections of the body; the token used may
        // be the refreshed one from above.
        using var reqPut = new HttpRequestMessage(HttpMethod.Put, "https://www.googleapis.com/youtube/v3/channels?part=snippet,brandingSettings")
        {
            Content = new StringContent(JsonSerializer.Serialize(updateBody), Encoding.UTF8, "application/json")
        };
        reqPut.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var putResp = await client.SendAsync(reqPut, ct);
        var putBody = await putResp.Content.ReadAsStringAsync(ct);

        if (!putResp.IsSuccessStatusCode)
        {
            return BadRequest(new { error = ExtractFriendlyGoogleError(putBody) });
        }

        // Only the name is mirrored locally; description, country and banner live only on YouTube.
        if (!string.IsNullOrWhiteSpace(body.Name))
        {
            acc.DisplayName = body.Name;
            await _db.SaveChangesAsync(ct);
        }
        return NoContent();
    }

    /// <summary>
    /// YouTube's /channelBanners/insert takes a binary upload (no URL mode
    /// on this endpoint). We download the source image server-side, POST
    /// the bytes, and the endpoint returns a URL we then embed into the
    /// channel update body.
    /// </summary>
    private async Task<(bool ok, string? url, string? msg)> UploadYouTubeChannelBannerAsync(
        HttpClient client, string token, string imageUrl, CancellationToken ct)
    {
        byte[] bytes;
        string contentType;
        try
        {
            if (!await FacebookPublishService.IsPublicUrlAsync(imageUrl, ct))
                return (false, null, "Could not download source image: the URL must point to a public address.");
            // ResponseHeadersRead returns once headers arrive, so the body is buffered only by the
            // size-limited call below.
            using var src = await client.GetAsync(imageUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!src.IsSuccessStatusCode)
                return (false, null, $"Could not download source image: HTTP {(int)src.StatusCode}");
            // With a limit of 6 * 1024 * 1024 = 6,291,456 bytes, LoadIntoBufferAsync throws on a
            // larger body; the catch turns that into a "Could not download" failure, so an
            // oversized image is never sent to YouTube.
            await src.Content.LoadIntoBufferAsync(6 * 1024 * 1024, ct); // YouTube's banner limit is 6 MB
            bytes = await src.Content.ReadAsByteArrayAsync(ct);
            contentType = src.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
        }
        catch (Exception ex)
        {
            return (false, null, "Could not download source image: " + ex.Message);
        }

        try
        {
            // Raw-body media upload.
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://www.googleapis.com/upload/youtube/v3/channelBanners/insert?uploadType=media");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The response's "url" is what the caller writes into
            // brandingSettings.image.bannerExternalUrl; a 2xx without it is reported as a failure.
            var resp = await client.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                return (false, null, ExtractFriendlyGoogleError(body));
            }
            using var doc = JsonDocument.Parse(body);
            var bannerUrl = doc.RootElement.TryGetProperty("url", out var u) ? u.GetString() : null;
            if (string.IsNullOrEmpty(bannerUrl))
                return (false, null, "Banner upload succeeded but no URL was returned.");
            return (true, bannerUrl, null);
        }
        catch (Exception ex)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Reads the connected YouTube channel metadata. Returns the raw
    /// HTTP response so callers can branch on 401 (token expired) and
    /// retry with a refreshed access token.
    /// </summary>
    private async Task<(HttpResponseMessage resp, string body)> YouTubeChannelsGetAsync(HttpClient client, string token, CancellationToken ct)
    {
        // The response comes back undisposed next to its already-read body, so callers can check
        // StatusCode (for example for 401) and parse the body without reading the content again.
        var url = "https://www.googleapis.com/youtube/v3/channels?part=snippet,brandingSettings&mine=true";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return (resp, body);
    }

    /// <summary>
    /// Exchanges the saved refresh token (stored encrypted on the account)
    /// for a fresh access token. Persists the new token + expiry, then
    /// returns the plaintext access token so the caller can retry the
    /// failed request. Returns null when refresh isn't possible.
    /// </summary>
    private async Task<string?> TryRefreshYouTubeTokenAsync(SocialAccount acc, CancellationToken ct)
    {
        // Each of these returns null without throwing: no stored refresh token, a refresh cipher
        // that won't decrypt, missing client credentials, a non-2xx from the token endpoint, a
        // response without access_token, or any exception, which is logged. Callers treat null as
        // "reconnect needed".
        if (string.IsNullOrEmpty(acc.RefreshTokenCipher)) return null;

        string refresh;
        try { refresh = _enc.Decrypt(acc.RefreshTokenCipher); }
        catch { return null; }

        // YouTube:* keys win and Google:* keys are the fallback, chosen separately for the id and
        // the secret.
        var clientId     = _cfg["YouTube:ClientId"]     ?? _cfg["Google:ClientId"];
        var clientSecret = _cfg["YouTube:ClientSecret"] ?? _cfg["Google:ClientSecret"];
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret)) return null;

        try
        {
            // A separate client without the callers' timeout override, so the factory's default
            // timeout applies here.
            var http  = _http.CreateClient();
            var resp  = await http.PostAsync(
                "https://oauth2.googleapis.com/token",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"]    = "refresh_token",
                    ["refresh_token"] = refresh,
                    ["client_id"]     = clientId,
                    ["client_secret"] = clientSecret
                }),
                ct);

            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var newToken = doc.RootElement.TryGetProperty("access_token", out var tok) ? tok.GetString() : null;
            // expires_in defaults to 3600 seconds when missing or not a number; e.g. expires_in
            // 1800 received at 12:00 UTC stores an expiry of 12:30 UTC.
            var expiresIn = doc.RootElement.TryGetProperty("expires_in", out var exp) && exp.ValueKind == JsonValueKind.Number
                            ? exp.GetInt32() : 3600;

            if (string.IsNullOrEmpty(newToken)) return null;

            // Only the access token is replaced and the refresh cipher is kept. Saving here means
            // the retry in the caller and later requests both use the new token.
            acc.AccessTokenCipher = _enc.Encrypt(newToken);
            acc.TokenExpiresAt    = DateTime.UtcNow.AddSeconds(expiresIn);
            await _db.SaveChangesAsync(ct);
            return newToken;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "YouTube token refresh failed for {AccountId}", acc.Id);
            return null;
        }
    }

    /// <summary>
    /// Google's error envelope is `{ "error": { "message": "...", ... } }`.
    /// Pull just the message so the error area isn't a blob of JSON. Falls
    /// back to the raw body, or a generic hint when there is none.
    /// </summary>
    private static string ExtractFriendlyGoogleError(string? body)
    {
        try
        {
            // Parsing an empty string throws and is swallowed, so null, empty, non-JSON and
            // non-envelope bodies all reach the fallbacks below. E.g. {"error":{"message":"Quota
            // exceeded"}} gives "Quota exceeded", a plain-text body is returned as-is, and null or
            // whitespace gives the generic sentence.
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.TryGetProperty("error", out var err) &&
                err.TryGetProperty("message", out var msg) &&
                msg.ValueKind == JsonValueKind.String)
            {
                return msg.GetString() ?? "Google API rejected the request.";
            }
        }
        catch { }
        if (!string.IsNullOrWhiteSpace(body)) return body;
        return "Google API rejected the request.";
    }

    /// <summary>
    /// Shares the writer signature so the dispatcher can await it like the others, but it never
    /// contacts LinkedIn and always yields 400; Task.FromResult wraps the result because nothing is
    /// awaited.
    /// </summary>
    private Task<IActionResult> WriteLinkedInPageSettings(HttpClient client, SocialAccount acc, string token, PageSettingsUpdateDto body, CancellationToken ct)
    {
        // LinkedIn has no profile-update endpoint for personal accounts;
        // surface a clear error.
        IActionResult result = BadRequest(new
        {
            error = "LinkedIn doesn't expose a profile-edit API for personal accounts. Company-page edits require the Marketing Developer Platform."
        });
        return Task.FromResult(result);
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<SocialAccountDto>> GetOne(Guid id, CancellationToken ct)
    {
        // 404 for an unknown id, otherwise the same DTO shape List returns.
        var a = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (a is null) return NotFound();
        return Ok(ToDto(a));
    }

    /// <summary>
    /// Recent posts for one connected account — used by the per-account Jobs view.
    /// </summary>
    [HttpGet("{id:guid}/posts")]
    public async Task<ActionResult<AccountPostListDto>> GetPosts(Guid id, [FromQuery] int take = 20, [FromQuery] int skip = 0, CancellationToken ct = default)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();

        // take is clamped to 1..100 and skip to at least 0; e.g. take=0 becomes 1, take=500
        // becomes 100, skip=-5 becomes 0.
        take = Math.Clamp(take, 1, 100);
        skip = Math.Max(0, skip);

        var query = _db.PublishedPosts.Where(p => p.AccountId == id);

        // The local count picks the path: any local row makes the PublishedPosts table the source
        // of the list, with the provider consulted only for thumbnails; no rows means the list is
        // built from the provider.
        var localTotal = await query.CountAsync(ct);
        if (localTotal > 0)
        {
            // Backfill: this account has rows in PublishedPosts. Normal path.
            var page = await query
                .OrderByDescending(p => p.PublishedAt)
                .Skip(skip)
                .Take(take)
                .ToListAsync(ct);

            // Enrich with thumbnail URLs from the per-platform fetcher
            // (Graph for FB/IG, YT Data for YT, the video list for TT).
            Dictionary<string, string> thumbnails = new(StringComparer.Ordinal);
            try
            {
                var tok = _enc.Decrypt(acc.AccessTokenCipher);
                var thumbClient = _http.CreateClient();
                thumbClient.Timeout = TimeSpan.FromSeconds(10);
                // ourIds holds every local external id of the account, not just this page. The
                // Facebook fetcher can add to it and insert backfill rows during this lookup;
                // those rows are not in page or localTotal, which were read earlier.
                var ourIds = new HashSet<string>(await query.Select(p => p.ExternalId).ToListAsync(ct), StringComparer.Ordinal);
                // Only the four supported platforms are fetched; others leave thumbnails empty,
                // and a fetcher's error result has no posts, so it also just yields none.
                LivePostListDto? fetcherDto = acc.Platform switch
                {
                    "facebook"  => await GetFacebookLivePosts(thumbClient, acc, tok, ourIds, ct),
                    "instagram" => await GetInstagramLivePosts(thumbClient, acc, tok, ourIds, ct),
                    "youtube"   => await GetYouTubeLivePosts(thumbClient, acc, tok, ourIds, ct),
                    "tiktok"    => await GetTikTokLivePosts(thumbClient, acc, tok, ourIds, ct),
                    _ => null
                };
                if (fetcherDto is not null)
                {
                    // Each thumbnail is the post's MediaUrl, or FullPicture when that is null; a
                    // repeated id overwrites the earlier entry.
                    foreach (var lp in fetcherDto.Posts)
                        thumbnails[lp.Id] = lp.MediaUrl ?? lp.FullPicture;
                }
            }
            catch (Exception ex)
            {
                // Non-fatal: client falls back to MediaPlaceholder when thumbnail is null.
                _log.LogWarning(ex, "Thumbnail lookup failed for {AccountId}", id);
            }

            // Items come from the local rows; a row whose ExternalId isn't among the fetched
            // posts, for example one older than the fetcher's single page, gets a null thumbnail.
            // Status is always "PUBLISHED" and PublishedAt uses the round-trip "o" format.
            var items = page.Select(p =>
            {
                thumbnails.TryGetValue(p.ExternalId, out var thumb);
                return new AccountPostDto(
                    p.Id,
                    p.Platform,
                    p.ExternalId,
                    p.ExternalUrl,
                    p.PostType,
                    p.CaptionSnippet,
                    p.PublishedAt.ToString("o"),
                    "PUBLISHED",
                    thumb);
            }).ToList();
            // The total is the local row count, independent of skip and take.
            return Ok(new AccountPostListDto(items, localTotal));
        }

        // Empty local store — synthesize the list from the platform's own
        // API for facebook/instagram/youtube/tiktok.
        if (acc.Platform == "facebook" || acc.Platform == "instagram" || acc.Platform == "youtube" || acc.Platform == "tiktok")
        {
            try
            {
                var tok = _enc.Decrypt(acc.AccessTokenCipher);
                var client = _http.CreateClient();
                client.Timeout = TimeSpan.FromSeconds(15);

                // First-load path. ourSet is empty because there are no rows to
                // dedupe against yet.
                var ourSet = new HashSet<string>(StringComparer.Ordinal);
                var dto = acc.Platform switch
                {
                    "facebook"  => await GetFacebookLivePosts(client, acc, tok, ourSet, ct),
                    "instagram" => await GetInstagramLivePosts(client, acc, tok, ourSet, ct),
                    "youtube"   => await GetYouTubeLivePosts(client, acc, tok, ourSet, ct),
                    "tiktok"    => await GetTikTokLivePosts(client, acc, tok, ourSet, ct),
                    _ => new LivePostListDto(false, acc.Platform, false, null, Array.Empty<LivePostDto>())
                };
                // The provider list is fetched once, up to the fetcher's own limit, then ordered,
                // paged and shaped in memory; the total is the number fetched, not the account's
                // full post count on the platform.
                var livePosts = dto.Posts.ToList();
                // Ordered by the CreatedTime text, descending, with a missing time treated as an
                // empty string so it sorts last.
                var items = livePosts
                    .OrderByDescending(p => p.CreatedTime ?? "")
                    .Skip(skip)
                    .Take(take)
                    .Select(p =>
                    {
                        // Newlines become spaces and the caption is trimmed, then cut to 160
                        // characters; e.g. a 200-character caption keeps its first 160. The
                        // Facebook backfill applies the same rule.
                        var snippet = (p.Message ?? "").Replace('\n', ' ').Trim();
                        if (snippet.Length > 160) snippet = snippet.Substring(0, 160);
                        // Guid.Empty marks an item with no local row; a missing creation time is
                        // replaced by the current UTC time, so such an item shows as just
                        // published.
                        return new AccountPostDto(
                            Id: Guid.Empty,
                            Platform: acc.Platform,
                            ExternalId: p.Id,
                            ExternalUrl: p.PermalinkUrl,
                            PostType: "single",
                            CaptionSnippet: snippet,
                            PublishedAt: p.CreatedTime ?? DateTime.UtcNow.ToString("o"),
                            Status: "PUBLISHED",
                            ThumbnailUrl: p.MediaUrl ?? p.FullPicture);
                    })
                    .ToList();
                return Ok(new AccountPostListDto(items, livePosts.Count));
            }
            catch (Exception ex)
            {
                // The error is logged and execution falls through to the empty result, so the
                // caller gets 200 with no items rather than an error status.
                _log.LogError(ex, "GetPosts synthesis fallback failed for {AccountId} ({Platform})", id, acc.Platform);
            }
        }

        // Empty for unsupported platforms.
        return Ok(new AccountPostListDto(Array.Empty<AccountPostDto>(), 0));
    }

    /// <summary>
    /// Production-source posts: hits the platform's APIs directly and returns
    /// the list. This is the canonical source for the Jobs tab when the local
    /// PublishedPosts table is empty (i.e. right after connect, or when a
    /// user has been posting outside Zennovik).
    /// </summary>
    [HttpGet("{id:guid}/live-posts")]
    public async Task<ActionResult<LivePostListDto>> GetLivePosts(Guid id, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            // A token that won't decrypt is returned as 200 with an empty post list and the
            // message, not as an HTTP error, so the client reads every outcome from the DTO.
            return Ok(new LivePostListDto(
                false,
                acc.Platform,
                false,
                "Token decrypt failed: " + ex.Message,
                Array.Empty<LivePostDto>()));
        }

        var client = _http.CreateClient();
        // 20 seconds per provider request; the YouTube fetcher makes up to four in a row.
        client.Timeout = TimeSpan.FromSeconds(20);

        // Load already-backfilled IDs so we can dedupe without scanning the whole table.
        var ourIds = await _db.PublishedPosts
            .Where(p => p.AccountId == id && p.ExternalId != "")
            .Select(p => p.ExternalId)
            .ToListAsync(ct);
        // Ordinal comparison, so external ids match only exactly, case included. The set goes to
        // the fetcher, which marks matching posts as ours and, for Facebook, adds newly backfilled
        // ids to it.
        var ourSet = new HashSet<string>(ourIds, StringComparer.Ordinal);

        try
        {
            var dto = acc.Platform switch
            {
                "facebook"  => await GetFacebookLivePosts(client, acc, token, ourSet, ct),
                "instagram" => await GetInstagramLivePosts(client, acc, token, ourSet, ct),
                "youtube"   => await GetYouTubeLivePosts(client, acc, token, ourSet, ct),
                "tiktok"    => await GetTikTokLivePosts(client, acc, token, ourSet, ct),
                _ => new LivePostListDto(false, acc.Platform, false,
                    $"Live posts not supported for {acc.Platform}.", Array.Empty<LivePostDto>())
            };
            return Ok(dto);
        }
        catch (Exception ex)
        {
            // Exceptions are also answered with 200: the first flag true, as on the supported
            // paths, and the exception message as the error text.
            _log.LogWarning(ex, "live-posts crashed for {Platform}/{Id}", acc.Platform, acc.Id);
            return Ok(new LivePostListDto(
                true,
                acc.Platform,
                false,
                ex.Message,
                Array.Empty<LivePostDto>()));
        }
    }

    // ----- Delete a platform post -----
    //
    // Same pattern as live-posts: route on acc.Platform, dispatch to
    // the per-platform helper. Used by the JobsTab delete buttons.
    [HttpDelete("{id:guid}/live-posts/{externalId}")]
    public async Task<IActionResult> DeleteLivePost(Guid id, string externalId, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            return BadRequest(new { error = "Token decrypt failed: " + ex.Message });
        }

        // No timeout is set here, so the factory default applies to the delete call.
        var client = _http.CreateClient();
        try
        {
            // Each helper returns (ok, HTTP status, message); an unknown platform gets a 400 tuple
            // without any network call, and all three helpers report their failures as 400.
            var (ok, status, body) = acc.Platform switch
            {
                "youtube"                       => await DeleteFromYouTube(client, externalId, token, ct),
                "tiktok"                        => await DeleteFromTikTok(client, externalId, token, ct),
                // Meta: a single Graph DELETE covers BOTH Facebook Pages and
                // Instagram Business media. See DeleteFromGraph.
                "facebook" or "instagram" => await DeleteFromGraph(client, externalId, token, ct),
                _ => (false, StatusCodes.Status400BadRequest,
                      $"Delete not supported for {acc.Platform}.")
            };
            // Local rows are removed only after the platform confirmed the delete; zero matching
            // rows is normal and skips the save.
            if (ok)
            {
                // Drop the backfilled row so the deleted post doesn't linger
                // in the local list.
                var stale = await _db.PublishedPosts
                    .Where(p => p.AccountId == id && p.ExternalId == externalId)
                    .ToListAsync(ct);
                if (stale.Count > 0)
                {
                    _db.PublishedPosts.RemoveRange(stale);
                    await _db.SaveChangesAsync(ct);
                }
                return NoContent();
            }
            // The helper's message is passed through as { error }, e.g. the EXTERNAL_POST text for
            // a Graph post this app can't delete.
            return StatusCode(status, new { error = body });
        }
        catch (Exception ex)
        {
            // Exceptions, including timeouts, become 502 with the message; local rows are left as
            // they were.
            _log.LogWarning(ex, "live-posts delete crashed for {Platform}/{ExternalId}", acc.Platform, externalId);
            return StatusCode(502, new { error = ex.Message });
        }
    }

    // ----- Edit a platform post -----
    //
    // Each platform has its own update endpoint (FB page posts, YT videos).
    // Instagram + TikTok don't allow editing of published content via API
    // (IG returns OAuthException 200 "Editing media is not supported";
    // TikTok simply doesn't expose the endpoint).
    [HttpPost("{id:guid}/live-posts/{externalId}")]
    public async Task<IActionResult> EditLivePost(Guid id, string externalId, [FromBody] EditLivePostDto body, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound();

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            return BadRequest(new { error = "Token decrypt failed: " + ex.Message });
        }

        var client = _http.CreateClient();
        // A missing body is treated like an empty Message and Title; for YouTube, blank values
        // keep the current text.
        var newMessage = body?.Message ?? "";
        var newTitle   = body?.Title   ?? "";

        // Instagram and TikTok are refused before any provider call.
        if (acc.Platform == "instagram" || acc.Platform == "tiktok")
        {
            return BadRequest(new
            {
                error = $"{acc.Platform} doesn't support editing published posts via the API."
            });
        }

        try
        {
            if (acc.Platform == "facebook")
            {
                // Facebook edits only the post message, posting it as a form field to the post
                // node with the stored Page token.
                var url = $"https://graph.facebook.com/{GraphVersion}/{externalId}";
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["message"]      = newMessage,
                    ["access_token"] = token
                });
                var resp = await client.PostAsync(url, content, ct);
                var r    = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    return BadRequest(new { error = ExtractGraphError(r) ?? r });
                }
                return NoContent();
            }
            if (acc.Platform == "youtube")
            {
                // Step 1: get the current snippet so we preserve the
                // categoryId / tags the user set at upload time and didn't
                // ask us to change. PUT requires a full snippet payload.
                var getUrl = $"https://www.googleapis.com/youtube/v3/videos?part=snippet,status&id={externalId}";
                var getReq = new HttpRequestMessage(HttpMethod.Get, getUrl);
                getReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var getResp = await client.SendAsync(getReq, ct);
                var getBody = await getResp.Content.ReadAsStringAsync(ct);
                if (!getResp.IsSuccessStatusCode)
                {
                    // Failures here return Google's raw body, unlike the page-settings writer,
                    // which extracts the message.
                    return BadRequest(new { error = getBody });
                }
                using var doc = JsonDocument.Parse(getBody);
                if (!doc.RootElement.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
                {
                    return NotFound(new { error = "Video not found." });
                }
                var current = items[0];
                var snippet = current.GetProperty("snippet");
                // title is read with GetProperty, so a snippet without it throws and the outer
                // catch answers 502. categoryId falls back to the literal "22" when absent or
                // null.
                string existingTitle        = snippet.GetProperty("title").GetString() ?? "";
                string existingDescription  = snippet.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                string existingCategoryId   = snippet.TryGetProperty("categoryId",  out var cat) ? cat.GetString() ?? "22" : "22";
                List<string>? existingTags  = null;
                // Only non-blank string tags are kept; existingTags stays null when the video has
                // no tags array, which leaves tags out of the PUT unless the body supplies some.
                if (snippet.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
                {
                    existingTags = new List<string>();
                    foreach (var t in tagsEl.EnumerateArray())
                    {
                        if (t.ValueKind == JsonValueKind.String) { var s = t.GetString(); if (!string.IsNullOrWhiteSpace(s)) existingTags.Add(s); }
                    }
                }
                var currentStatus = current.TryGetProperty("status", out var st) ? st : default;
                var existingPrivacy = currentStatus.ValueKind == JsonValueKind.Object && currentStatus.TryGetProperty("privacyStatus", out var pv)
                                      ? pv.GetString() : null;

                // Step 2: build PUT body with user's overrides + defaults.
                string finalTitle       = !string.IsNullOrWhiteSpace(newTitle)   ? newTitle   : existingTitle;
                // Title and description take the new text unless it is blank; categoryId follows
                // the same rule.
                string finalDescription = !string.IsNullOrWhiteSpace(newMessage) ? newMessage : existingDescription;
                string finalCategoryId  = string.IsNullOrWhiteSpace(body?.CategoryId) ? existingCategoryId : body!.CategoryId!;
                // Tags in the body replace the current list outright after blanks are dropped, so
                // an empty array clears them; a null Tags keeps the current list.
                List<string>? finalTags = body?.Tags is not null
                    ? body.Tags.Where(t => !string.IsNullOrWhiteSpace(t)).ToList()
                    : existingTags;
                // PrivacyStatus is used only when it is exactly "public", "unlisted" or "private";
                // anything else, e.g. "Private" or "hidden", keeps the current status, and a video
                // reporting none gets "public".
                string finalPrivacy = !string.IsNullOrWhiteSpace(body?.PrivacyStatus)
                                      && (body!.PrivacyStatus is "public" or "unlisted" or "private")
                                      ? body!.PrivacyStatus!
                                      : (existingPrivacy ?? "public");

                var snippetBody = new Dictionary<string, object?>
                {
                    ["title"]      = finalTitle,
                    ["description"] = finalDescription,
                    ["categoryId"] = finalCategoryId
                };
                // tags is added only when there is a list, so a video without tags and a body
                // without Tags sends no tags field at all.
                if (finalTags is not null) snippetBody["tags"] = finalTags;

                // id, snippet and status are the parts named in the PUT URL below.
                var updateBody = new
                {
                    id      = externalId,
                    snippet = snippetBody,
                    status  = new { privacyStatus = finalPrivacy }
                };
                var putUrl  = "https://www.googleapis.com/youtube/v3/videos?part=snippet,status";
                var putReq  = new HttpRequestMessage(HttpMethod.Put, putUrl)
                {
                    Content = new StringContent(JsonSerializer.Serialize(updateBody), Encoding.UTF8, "application/json")
                };
                putReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var putResp = await client.SendAsync(putReq, ct);
                var putBody = await putResp.Content.ReadAsStringAsync(ct);
                if (!putResp.IsSuccessStatusCode)
                {
                    return BadRequest(new { error = putBody });
                }
                return NoContent();
            }
            // LinkedIn and any unrecognized platform end here with 400.
            return BadRequest(new { error = $"Editing not supported for {acc.Platform}." });
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "live-posts edit crashed for {Platform}/{ExternalId}", acc.Platform, externalId);
            return StatusCode(502, new { error = ex.Message });
        }
    }

    // ----- Per-platform live-post fetchers -----

    private async Task<LivePostListDto> GetFacebookLivePosts(HttpClient client, SocialAccount acc, string token, HashSet<string> ourSet, CancellationToken ct)
    {
        // Fallback field list without the likes, comments and shares summaries; it is used for the
        // second attempt and for the attempt with a re-minted token.
        const string basicFields = "id,message,story,created_time,full_picture,permalink_url,application{id,name},attachments{media_type,media,url}";

        // Engagement summaries need extra Page permissions; fall back to
        // the basic field set when Graph refuses them.
        var (resp, body) = await TryFetchPosts(client, acc.ProviderUserId, token,
            "id,message,story,created_time,full_picture,permalink_url,application{id,name},likes.summary(true),comments.summary(true),shares,attachments{media_type,media,url}", ct);
        // Any failure of the full request, whatever its error, triggers the basic-field retry.
        if (!resp.IsSuccessStatusCode)
        {
            (resp, body) = await TryFetchPosts(client, acc.ProviderUserId, token, basicFields, ct);
        }

        // Still failing: the stored Page token may be stale. Re-mint it from
        // the saved user token and retry once.
        if (!resp.IsSuccessStatusCode && !string.IsNullOrEmpty(acc.RefreshTokenCipher))
        {
            // The refresh cipher is decrypted and used as an access token on the Page node to read
            // its access_token field; a decrypt failure or an empty value skips the re-mint
            // silently.
            string? userToken = null;
            try { userToken = _enc.Decrypt(acc.RefreshTokenCipher); }
            catch { }

            if (!string.IsNullOrEmpty(userToken))
            {
                var freshUrl = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=access_token&access_token={Uri.EscapeDataString(userToken)}";
                var freshResp = await client.GetAsync(freshUrl, ct);
                var freshBody = await freshResp.Content.ReadAsStringAsync(ct);
                if (freshResp.IsSuccessStatusCode)
                {
                    using var freshDoc = JsonDocument.Parse(freshBody);
                    var fresh = freshDoc.RootElement.TryGetProperty("access_token", out var at) ? at.GetString() : null;
                    // The retry runs only when Graph returned a token different from the current
                    // one. If persisting it fails, the fresh token is still used for this one
                    // retry.
                    if (!string.IsNullOrEmpty(fresh) && fresh != token)
                    {
                        try
                        {
                            acc.AccessTokenCipher = _enc.Encrypt(fresh);
                            await _db.SaveChangesAsync(ct);
                        }
                        catch (Exception ex)
                        {
                            _log.LogWarning(ex, "Could not persist re-minted FB Page token for {Id}", acc.Id);
                        }
                        (resp, body) = await TryFetchPosts(client, acc.ProviderUserId, fresh, basicFields, ct);
                    }
                }
                else
                {
                    _log.LogWarning("Failed to re-mint FB Page token for {Id}: {Body}", acc.Id, freshBody);
                }
            }
        }

        if (!resp.IsSuccessStatusCode)
        {
            // The third argument of the result is true only when error.code is the number 10; the
            // message is the formatted Graph error or the raw body.
            using var errDoc = JsonDocument.Parse(body);
            // Graph code 10: the permission needed to read Page posts is missing.
            var permissionMissing = errDoc.RootElement.TryGetProperty("error", out var err)
                && err.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.Number
                && code.GetInt32() == 10;
            return new LivePostListDto(true, "facebook", permissionMissing, ExtractGraphError(body) ?? body, Array.Empty<LivePostDto>());
        }

        // The configured app id; an empty value disables the application match below, so only ids
        // already in ourSet count as ours.
        var appId = _cfg["Facebook:ClientId"] ?? "";
        var posts = new List<LivePostDto>();
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return new LivePostListDto(true, "facebook", false, null, posts);
        }

        foreach (var item in data.EnumerateArray())
        {
            // Items without an id are skipped.
            var postId = item.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(postId)) continue;

            // message falls back to story only when message is absent.
            var message = item.TryGetProperty("message", out var msg) ? msg.GetString()
                        : item.TryGetProperty("story", out var story) ? story.GetString() : null;
            var created = item.TryGetProperty("created_time", out var cr) ? cr.GetString() : null;
            var fullPicture = item.TryGetProperty("full_picture", out var fp) ? fp.GetString() : null;
            var permalink = item.TryGetProperty("permalink_url", out var pl) ? pl.GetString() : null;
            var likes = ReadSummaryCount(item, "likes");
            var comments = ReadSummaryCount(item, "comments");
            int? shares = item.TryGetProperty("shares", out var sh) && sh.TryGetProperty("count", out var shc) && shc.ValueKind == JsonValueKind.Number
                ? shc.GetInt32() : null;

            // Ours when already backfilled, or when Graph says our app published it.
            var isOurs = ourSet.Contains(postId);
            if (!isOurs && item.TryGetProperty("application", out var app) && app.TryGetProperty("id", out var appIdEl) && !string.IsNullOrEmpty(appId))
            {
                // The application id is compared ordinally with the configured app id.
                isOurs = string.Equals(appIdEl.GetString(), appId, StringComparison.Ordinal);
            }

            string? mediaUrl = null;
            string? mediaType = null;
            // Only the first attachment is inspected. media_type maps to video (any value starting
            // with "video"), album or photo, others to null; a video takes media.source, anything
            // else media.image.src.
            if (item.TryGetProperty("attachments", out var att) && att.TryGetProperty("data", out var attData) &&
                attData.ValueKind == JsonValueKind.Array && attData.GetArrayLength() > 0)
            {
                var first = attData[0];
                if (first.TryGetProperty("media_type", out var mt))
                {
                    var raw = mt.GetString() ?? "";
                    mediaType = raw.StartsWith("video", StringComparison.OrdinalIgnoreCase) ? "video"
                              : raw.Equals("album", StringComparison.OrdinalIgnoreCase) ? "album"
                              : raw.Equals("photo", StringComparison.OrdinalIgnoreCase) ? "photo"
                              : null;
                }
                if (first.TryGetProperty("media", out var media))
                {
                    if (mediaType == "video" && media.TryGetProperty("source", out var src))
                    {
                        mediaUrl = src.GetString();
                    }
                    else if (media.TryGetProperty("image", out var img) && img.TryGetProperty("src", out var imgSrc))
                    {
                        mediaUrl = imgSrc.GetString();
                    }
                }
            }
            // Without attachment media, full_picture stands in, and any post that has a URL but no
            // type is called a photo.
            mediaUrl ??= fullPicture;
            mediaType ??= !string.IsNullOrEmpty(mediaUrl) ? "photo" : null;

            posts.Add(new LivePostDto(postId, message, created, fullPicture, permalink, isOurs,
                new LivePostStatsDto(likes, comments, shares, null),
                mediaUrl, mediaType, null, null, null, null));

            // Backfill app-published posts we don't have a row for yet.
            if (isOurs && !ourSet.Contains(postId))
            {
                // Only posts matched by application id reach here; adding the id to ourSet right
                // after staging stops a repeated id in the same response from being inserted
                // twice. An unparsable created_time falls back to the current UTC time.
                var snippet = (message ?? "").Replace('\n', ' ').Trim();
                if (snippet.Length > 160) snippet = snippet.Substring(0, 160);
                var publishedAt = DateTime.UtcNow;
                if (DateTimeOffset.TryParse(created, out var parsed)) publishedAt = parsed.UtcDateTime;
                _db.PublishedPosts.Add(new PublishedPost
                {
                    AccountId = acc.Id,
                    Platform = "facebook",
                    ExternalId = postId,
                    ExternalUrl = permalink,
                    PostType = "single",
                    CaptionSnippet = snippet,
                    PublishedAt = publishedAt
                });
                ourSet.Add(postId);
            }
        }

        // One save covers all staged rows and also runs when nothing was added. A failure is
        // logged and does not fail the fetch; the posts list built above is returned either way.
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "BACKFILL FAILED for FB account {Id}: {Inner}", acc.Id, ex.InnerException?.Message ?? ex.Message);
            // Detach the failed inserts so later saves in this request don't retry them.
            foreach (var entry in _db.ChangeTracker.Entries<PublishedPost>().ToList())
            {
                if (entry.State == EntityState.Added) entry.State = EntityState.Detached;
            }
        }

        return new LivePostListDto(true, "facebook", false, null, posts);
    }

    private async Task<LivePostListDto> GetInstagramLivePosts(HttpClient client, SocialAccount acc, string token, HashSet<string> ourSet, CancellationToken ct)
    {
        // Fetches up to 50 recent media items in a single page with the stored token; no further
        // pages are requested.
        var url = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}/media" +
                  "?fields=id,caption,media_type,media_url,thumbnail_url,permalink,timestamp,like_count,comments_count" +
                  $"&limit=50&access_token={Uri.EscapeDataString(token)}";
        var resp = await client.GetAsync(url, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return new LivePostListDto(true, "instagram", false, ExtractGraphError(body) ?? body, Array.Empty<LivePostDto>());
        }

        var posts = new List<LivePostDto>();
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
        {
            return new LivePostListDto(true, "instagram", false, null, posts);
        }

        foreach (var item in data.EnumerateArray())
        {
            var postId = item.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(postId)) continue;

            var rawType = item.TryGetProperty("media_type", out var mt) ? mt.GetString() ?? "" : "";
            var mediaUrl = item.TryGetProperty("media_url", out var mu) ? mu.GetString() : null;
            var thumbUrl = item.TryGetProperty("thumbnail_url", out var tu) ? tu.GetString() : null;
            // picture prefers media_url over thumbnail_url. VIDEO, IMAGE and CAROUSEL_ALBUM map to
            // video, photo and album; any other type becomes photo when there is a picture, else
            // null.
            var picture = mediaUrl ?? thumbUrl;
            var mediaType = rawType switch
            {
                "VIDEO" => "video",
                "IMAGE" => "photo",
                "CAROUSEL_ALBUM" => "album",
                _ => string.IsNullOrEmpty(picture) ? null : "photo"
            };

            int? likes = item.TryGetProperty("like_count", out var lc) && lc.ValueKind == JsonValueKind.Number ? lc.GetInt32() : null;
            int? comments = item.TryGetProperty("comments_count", out var cc) && cc.ValueKind == JsonValueKind.Number ? cc.GetInt32() : null;

            // Nothing is backfilled for Instagram; a post counts as ours only through membership
            // in ourSet.
            posts.Add(new LivePostDto(
                postId,
                item.TryGetProperty("caption", out var cap) ? cap.GetString() : null,
                item.TryGetProperty("timestamp", out var ts) ? ts.GetString() : null,
                picture,
                item.TryGetProperty("permalink", out var pl) ? pl.GetString() : null,
                ourSet.Contains(postId),
                new LivePostStatsDto(likes, comments, null, null),
                mediaUrl, mediaType, null, null, null, null));
        }

        return new LivePostListDto(true, "instagram", false, null, posts);
    }

    private async Task<LivePostListDto> GetYouTubeLivePosts(HttpClient client, SocialAccount acc, string token, HashSet<string> ourSet, CancellationToken ct)
    {
        // Uploads playlist → video ids → videos.list for snippet + stats.
        var chReq = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/youtube/v3/channels?part=contentDetails&mine=true");
        chReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var chResp = await client.SendAsync(chReq, ct);
        var chBody = await chResp.Content.ReadAsStringAsync(ct);
        // Each stage that fails returns its raw body as the error with no posts; a missing
        // channel, uploads playlist or video list returns an empty success instead.
        if (!chResp.IsSuccessStatusCode)
        {
            return new LivePostListDto(true, "youtube", false, chBody, Array.Empty<LivePostDto>());
        }

        using var chDoc = JsonDocument.Parse(chBody);
        if (!chDoc.RootElement.TryGetProperty("items", out var channels) || channels.GetArrayLength() == 0)
        {
            return new LivePostListDto(true, "youtube", false, null, Array.Empty<LivePostDto>());
        }
        // The GetProperty chain throws when contentDetails.relatedPlaylists.uploads is missing;
        // the exception reaches the caller's catch.
        var uploads = channels[0].GetProperty("contentDetails").GetProperty("relatedPlaylists").GetProperty("uploads").GetString() ?? "";
        if (string.IsNullOrEmpty(uploads))
        {
            return new LivePostListDto(true, "youtube", false, null, Array.Empty<LivePostDto>());
        }

        // Takes the first 50 uploads only; no further playlist pages are requested.
        var plReq = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/youtube/v3/playlistItems?part=contentDetails&playlistId=" + uploads + "&maxResults=50");
        plReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var plResp = await client.SendAsync(plReq, ct);
        var plBody = await plResp.Content.ReadAsStringAsync(ct);
        if (!plResp.IsSuccessStatusCode)
        {
            return new LivePostListDto(true, "youtube", false, plBody, Array.Empty<LivePostDto>());
        }

        using var plDoc = JsonDocument.Parse(plBody);
        var ids = new List<string>();
        if (plDoc.RootElement.TryGetProperty("items", out var plItems))
        {
            foreach (var item in plItems.EnumerateArray())
            {
                if (item.TryGetProperty("contentDetails", out var cd) && cd.TryGetProperty("videoId", out var vid))
                {
                    var videoId = vid.GetString();
                    if (!string.IsNullOrEmpty(videoId)) ids.Add(videoId);
                }
            }
        }
        if (ids.Count == 0)
        {
            return new LivePostListDto(true, "youtube", false, null, Array.Empty<LivePostDto>());
        }

        // Local helper so the videos request can be repeated with a different part list; all ids
        // go in one comma-joined id parameter, e.g. "a1,b2,c3".
        async Task<(HttpResponseMessage resp, string body)> FetchVideosAsync(string parts)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/youtube/v3/videos?part=" + parts + "&id=" + string.Join(",", ids));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var r = await client.SendAsync(req, ct);
            var b = await r.Content.ReadAsStringAsync(ct);
            return (r, b);
        }

        // Statistics arrive as strings; they are parsed as long and capped at int.MaxValue, e.g.
        // "3000000000" becomes 2147483647, while a missing section or unparsable value gives null.
        static int? ReadCount(JsonElement stats, string name) =>
            stats.ValueKind == JsonValueKind.Object && stats.TryGetProperty(name, out var el) && long.TryParse(el.GetString(), out var n)
                ? (int)Math.Min(int.MaxValue, n)
                : null;

        // Some tokens can't read the status part; retry without it.
        var (vResp, vBody) = await FetchVideosAsync("snippet,statistics,status");
        // Any failure of the first request triggers the retry without status; a second failure
        // returns its body as the error.
        if (!vResp.IsSuccessStatusCode)
        {
            _log.LogWarning("YT videos.list with status failed ({Status}); retrying without status. Body: {Body}", (int)vResp.StatusCode, vBody);
            (vResp, vBody) = await FetchVideosAsync("snippet,statistics");
            if (!vResp.IsSuccessStatusCode)
            {
                return new LivePostListDto(true, "youtube", false, vBody, Array.Empty<LivePostDto>());
            }
        }

        var posts = new List<LivePostDto>();
        using var vDoc = JsonDocument.Parse(vBody);
        if (!vDoc.RootElement.TryGetProperty("items", out var videos))
        {
            return new LivePostListDto(true, "youtube", false, null, posts);
        }

        foreach (var video in videos.EnumerateArray())
        {
            // Each video is parsed inside its own try, so one malformed item is logged and skipped
            // without losing the rest.
            try
            {
                var videoId = video.GetProperty("id").GetString() ?? "";
                var snippet = video.GetProperty("snippet");
                var stats = video.TryGetProperty("statistics", out var st) ? st : default;
                var thumb = snippet.TryGetProperty("thumbnails", out var th) && th.TryGetProperty("high", out var hi) && hi.TryGetProperty("url", out var u) ? u.GetString() : null;
                var description = snippet.TryGetProperty("description", out var d) ? d.GetString() : null;
                var categoryId = snippet.TryGetProperty("categoryId", out var cat) ? cat.GetString() : null;
                var privacy = video.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Object && status.TryGetProperty("privacyStatus", out var pv)
                    ? pv.GetString() : null;

                var tags = new List<string>();
                if (snippet.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in tagsEl.EnumerateArray())
                    {
                        if (t.ValueKind == JsonValueKind.String) { var s = t.GetString(); if (!string.IsNullOrWhiteSpace(s)) tags.Add(s); }
                    }
                }

                // The thumbnail fills both picture slots, and the type is "photo" whenever one
                // exists; description, tags (null when empty), category and privacy are passed
                // through, and the watch link is built from the video id.
                posts.Add(new LivePostDto(
                    videoId,
                    snippet.TryGetProperty("title", out var title) ? title.GetString() : null,
                    snippet.TryGetProperty("publishedAt", out var pub) ? pub.GetString() : null,
                    thumb,
                    "https://www.youtube.com/watch?v=" + videoId,
                    ourSet.Contains(videoId),
                    new LivePostStatsDto(ReadCount(stats, "likeCount"), ReadCount(stats, "commentCount"), null, ReadCount(stats, "viewCount")),
                    thumb,
                    !string.IsNullOrEmpty(thumb) ? "photo" : null,
                    description,
                    tags.Count > 0 ? tags : null,
                    categoryId,
                    privacy));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Skipping malformed YT video in fetcher response");
            }
        }

        return new LivePostListDto(true, "youtube", false, null, posts);
    }

    private async Task<LivePostListDto> GetTikTokLivePosts(HttpClient client, SocialAccount acc, string token, HashSet<string> ourSet, CancellationToken ct)
    {
        // Requests up to 20 videos in one call: the field list goes in the query string, the count
        // in the JSON body.
        var req = new HttpRequestMessage(HttpMethod.Post, "https://open.tiktokapis.com/v2/video/list/?fields=id,title,video_description,create_time,cover_image_url,share_url,like_count,comment_count,view_count")
        {
            Content = new StringContent("{\"max_count\":20}", Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return new LivePostListDto(true, "tiktok", false, body, Array.Empty<LivePostDto>());
        }

        var posts = new List<LivePostDto>();
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || !data.TryGetProperty("videos", out var videos))
        {
            return new LivePostListDto(true, "tiktok", false, null, posts);
        }

        foreach (var video in videos.EnumerateArray())
        {
            var videoId = video.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(videoId)) continue;

            // create_time is Unix seconds converted to a UTC round-trip string, e.g. 60 is one
            // minute after the epoch; a missing or non-number value gives null.
            var created = video.TryGetProperty("create_time", out var ctEl) && ctEl.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(ctEl.GetInt64()).UtcDateTime.ToString("o")
                : null;
            var cover = video.TryGetProperty("cover_image_url", out var cv) ? cv.GetString() : null;
            // title wins whenever the property exists, even if empty; video_description is used
            // only when title is absent.
            var title = video.TryGetProperty("title", out var t) ? t.GetString()
                      : video.TryGetProperty("video_description", out var vd) ? vd.GetString() : null;

            int? likes = video.TryGetProperty("like_count", out var lc) && lc.ValueKind == JsonValueKind.Number ? lc.GetInt32() : null;
            int? comments = video.TryGetProperty("comment_count", out var cc) && cc.ValueKind == JsonValueKind.Number ? cc.GetInt32() : null;
            int? views = video.TryGetProperty("view_count", out var vc) && vc.ValueKind == JsonValueKind.Number ? vc.GetInt32() : null;

            // The cover image fills both picture slots and makes the type "photo"; posts count as
            // ours only through ourSet.
            posts.Add(new LivePostDto(
                videoId,
                title,
                created,
                cover,
                video.TryGetProperty("share_url", out var su) ? su.GetString() : null,
                ourSet.Contains(videoId),
                new LivePostStatsDto(likes, comments, null, views),
                cover,
                !string.IsNullOrEmpty(cover) ? "photo" : null,
                null, null, null, null));
        }

        return new LivePostListDto(true, "tiktok", false, null, posts);
    }

    private async Task<(HttpResponseMessage resp, string body)> TryFetchPosts(HttpClient client, string pageId, string token, string fields, CancellationToken ct)
    {
        // Requests the first 50 Page posts with the given field list; only the token is escaped.
        var url = $"https://graph.facebook.com/{GraphVersion}/{pageId}/posts?limit=50&fields={fields}&access_token={Uri.EscapeDataString(token)}";
        var resp = await client.GetAsync(url, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        return (resp, body);
    }

    private static int? ReadSummaryCount(JsonElement post, string field)
    {
        // Reads post[field].summary.total_count; any missing level or a non-number gives null, so
        // posts fetched with the basic field set report null likes and comments.
        if (!post.TryGetProperty(field, out var el)) return null;
        if (!el.TryGetProperty("summary", out var summary)) return null;
        if (!summary.TryGetProperty("total_count", out var total)) return null;
        if (total.ValueKind != JsonValueKind.Number) return null;
        return total.GetInt32();
    }

    // ----- Per-platform delete helpers -----

    /// <summary>
    /// Graph DELETE — a single DELETE /{id}?access_token= against
    /// graph.facebook.com covers both Facebook Page posts and Instagram
    /// Business media.
    ///
    /// Error mapping: "wasn't created by" or Graph code 200 → a post made
    /// outside our app, so we surface the EXTERNAL_POST tag for the table
    /// to render "Not deletable from here". Everything else passes through.
    /// </summary>
    private async Task<(bool ok, int status, string body)> DeleteFromGraph(
        HttpClient client, string externalId, string token, CancellationToken ct)
    {
        var url = $"https://graph.facebook.com/{GraphVersion}/{externalId}?access_token={Uri.EscapeDataString(token)}";
        var resp = await client.DeleteAsync(url, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (resp.IsSuccessStatusCode)
        {
            return (true, StatusCodes.Status204NoContent, "");
        }
        // Two markers select the external-post message: the "wasn't created by" text anywhere in
        // the body, or the compact JSON text "code":200; every other failure returns the formatted
        // Graph error.
        if (body.Contains("wasn't created by", StringComparison.OrdinalIgnoreCase) ||
            body.Contains("\"code\":200",        StringComparison.Ordinal))
        {
            return (false, StatusCodes.Status400BadRequest,
                "EXTERNAL_POST: this post wasn't created by Zennovik, so it can't be deleted through our app. Use the platform directly.");
        }
        return (false, StatusCodes.Status400BadRequest, ExtractGraphError(body) ?? body);
    }

    private async Task<(bool ok, int status, string body)> DeleteFromYouTube(
        HttpClient client, string externalId, string token, CancellationToken ct)
    {
        var url = "https://www.googleapis.com/youtube/v3/videos?id=" + externalId;
        var req = new HttpRequestMessage(HttpMethod.Delete, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // Success is 204 with an empty message; any failure returns Google's raw body under 400.
        return resp.IsSuccessStatusCode
            ? (true, StatusCodes.Status204NoContent, "")
            : (false, StatusCodes.Status400BadRequest, body);
    }

    private async Task<(bool ok, int status, string body)> DeleteFromTikTok(
        HttpClient client, string externalId, string token, CancellationToken ct)
    {
        var url = "https://open.tiktokapis.com/v2/video/delete/";
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("{\"video_id\":\"" + externalId + "\"}", Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode) return (false, StatusCodes.Status400BadRequest, body);
        // Success needs both a 2xx status and the literal "code":"ok" in the body; a 2xx with any
        // other code is reported as a 400 failure with the body.
        if (body.Contains("\"code\":\"ok\"", StringComparison.Ordinal))
        {
            return (true, StatusCodes.Status204NoContent, "");
        }
        return (false, StatusCodes.Status400BadRequest, body);
    }

    /// <summary>
    /// Diagnostic: replicates the IG publish flow with extra introspection.
    /// Returns:
    ///   1. The token's granted scopes (from Graph debug_token)
    ///   2. The raw debug_token response and the IG account info
    ///   3. The container-create response
    ///   4. A series of status polls on the new container at increasing
    ///      intervals, each with its HTTP status + body, so you can see
    ///      whether (and when) the container becomes queryable.
    /// </summary>
    [HttpPost("{id:guid}/diagnose-ig-publish")]
    public async Task<IActionResult> DiagnoseIgPublish(Guid id, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        if (acc is null) return NotFound(new { error = "Account not found." });
        // Only Instagram accounts are accepted; a decrypt failure still answers 200, with step
        // "decrypt".
        if (acc.Platform != "instagram")
            return BadRequest(new { error = "Only IG accounts." });

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex) { return Ok(new { ok = false, step = "decrypt", error = ex.Message }); }

        var client = _http.CreateClient();
        // trace gathers one entry per HTTP step in call order; the scope list is fetched before
        // it, through GetTokenScopesAsync.
        var trace = new List<object>();

        // 1. Token scopes.
        var scopes = await GetTokenScopesAsync(client, token, ct);

        // 2. Raw debug_token response, then the IG account info.
        var clientId = _cfg["Facebook:ClientId"] ?? _cfg["Instagram:ClientId"];
        var clientSecret = _cfg["Facebook:ClientSecret"] ?? _cfg["Instagram:ClientSecret"];
        if (!string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
        {
            // The app token is client id and secret joined by "|", as in GetTokenScopesAsync, so
            // with both configured debug_token is called twice: once for the scope list above and
            // once here for the raw trace entry.
            var appToken = clientId + "|" + clientSecret;
            var debugUrl = $"https://graph.facebook.com/debug_token" +
                           $"?input_token={Uri.EscapeDataString(token)}" +
                           $"&access_token={Uri.EscapeDataString(appToken)}";
            var debugResp = await client.GetAsync(debugUrl, ct);
            var debugBody = await debugResp.Content.ReadAsStringAsync(ct);
            // The recorded URL replaces the token and the escaped app token with ***.
            trace.Add(new { step = "debug_token", url = debugUrl.Replace(token, "***").Replace(Uri.EscapeDataString(appToken), "***"), status = (int)debugResp.StatusCode, body = debugBody });
        }

        var igInfoUrl = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}" +
                        $"?fields=id,username,name,account_type,followers_count,follows_count,media_count,profile_picture_url" +
                        $"&access_token={Uri.EscapeDataString(token)}";
        var igInfoResp = await client.GetAsync(igInfoUrl, ct);
        var igInfoBody = await igInfoResp.Content.ReadAsStringAsync(ct);
        trace.Add(new { step = "ig_account_info", url = igInfoUrl.Replace(token, "***"), status = (int)igInfoResp.StatusCode, body = igInfoBody });

        // 3. Container create.
        var createUrl = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}/media";
        // Creates a real media container from a fixed sample image with the caption "diagnose";
        // nothing in this method publishes it.
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["image_url"]    = "https://www.gstatic.com/webp/gallery/1.jpg",
            ["caption"]      = "diagnose",
            ["access_token"] = token
        });
        var createResp = await client.PostAsync(createUrl, form, ct);
        var createBody = await createResp.Content.ReadAsStringAsync(ct);
        trace.Add(new { step = "create_container", url = createUrl, status = (int)createResp.StatusCode, body = createBody });

        if (!createResp.IsSuccessStatusCode)
            return Ok(new { ok = false, reason = "Container creation failed — see create_container step.", trace });

        string? containerId = null;
        try
        {
            using var doc = JsonDocument.Parse(createBody);
            containerId = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
        }
        catch { }
        // A missing id in a 2xx create response, or an unparsable body, ends the run with the
        // trace collected so far.
        if (string.IsNullOrEmpty(containerId))
            return Ok(new { ok = false, reason = "Container creation returned no id.", trace });

        // 4. Poll the container at increasing intervals so we can see
        // exactly when (if ever) it becomes queryable.
        var pollUrlTemplate = $"https://graph.facebook.com/{GraphVersion}/{containerId}?fields=status_code,status";

        bool sawSuccess = false;
        // Six polls with waits of 0, 3, 5, 7, 10 and 12 seconds, 37 seconds in all, stopping at
        // the first 2xx; each label records its own wait, e.g. poll_status_after_7s. The waits
        // honour the request's cancellation token.
        var intervals = new[] { 0, 3, 5, 7, 10, 12 };
        foreach (var delaySec in intervals)
        {
            if (delaySec > 0) await Task.Delay(TimeSpan.FromSeconds(delaySec), ct);
            var url = pollUrlTemplate + "&access_token=" + Uri.EscapeDataString(token);
            var pollResp = await client.GetAsync(url, ct);
            var pollBody = await pollResp.Content.ReadAsStringAsync(ct);
            trace.Add(new { step = $"poll_status_after_{delaySec}s", url = url.Replace(token, "***"), status = (int)pollResp.StatusCode, body = pollBody });
            if (pollResp.IsSuccessStatusCode) { sawSuccess = true; break; }
        }

        // ok is true only when some poll succeeded, and the conclusion text is chosen from that
        // one flag.
        var conclusion = sawSuccess
            ? "Container becomes queryable after a delay — Meta's backend provisioning is the issue. The production publish path now retries through 100/33 for 45s and should succeed end-to-end."
            : "Container never becomes queryable even after ~37s of polling — this is a real permission/account problem, not a timing issue. The token can CREATE for this IG ID but cannot READ its own containers, period.";

        return Ok(new { ok = sawSuccess, conclusion, scopes, igAccountId = acc.ProviderUserId, trace });
    }

    /// <summary>
    /// Sanity-check every active connected account for a platform. Currently
    /// only verifies Meta platforms (Facebook + Instagram) by hitting
    /// `graph.facebook.com/{provider_user_id}`; an account whose token can't
    /// be decrypted or whose probe fails gets quarantined.
    ///
    /// Quarantine sets Status="expired".
    /// </summary>
    [HttpPost("verify-platform/{platform}")]
    public async Task<IActionResult> VerifyPlatform([FromRoute] string platform, CancellationToken ct)
    {
        // Only accounts whose Status is "active" and whose platform equals the route value exactly
        // are checked; none at all gives a zero summary without network calls.
        var accounts = await _db.SocialAccounts
            .Where(a => a.Platform == platform && a.Status == "active")
            .ToListAsync(ct);

        if (accounts.Count == 0) return Ok(new { total = 0, quarantined = 0, results = Array.Empty<object>() });

        var client = _http.CreateClient();
        var results = new List<object>();
        var quarantined = 0;

        foreach (var acc in accounts)
        {
            string token;
            // A token that won't decrypt marks the account expired at once, without a probe.
            try { token = _enc.Decrypt(acc.AccessTokenCipher); }
            catch
            {
                acc.Status = "expired";
                quarantined++;
                results.Add(new { id = acc.Id, handle = acc.Handle, ok = false, error = "token decrypt failed" });
                continue;
            }

            // Only facebook and instagram have a probe URL; other platforms are reported ok with a
            // note and never changed.
            var url = platform switch
            {
                "facebook" or "instagram" => $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=id&access_token={Uri.EscapeDataString(token)}",
                _ => ""
            };

            if (string.IsNullOrEmpty(url))
            {
                results.Add(new { id = acc.Id, handle = acc.Handle, ok = true, error = (string?)null, note = "no live check wired for this platform" });
                continue;
            }

            try
            {
                var resp = await client.GetAsync(url, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.IsSuccessStatusCode)
                {
                    results.Add(new { id = acc.Id, handle = acc.Handle, ok = true, error = (string?)null });
                    continue;
                }
                // Any non-2xx marks the account expired, whatever the reason; so does any
                // exception from the request, including a timeout.
                acc.Status = "expired";
                quarantined++;
                results.Add(new { id = acc.Id, handle = acc.Handle, ok = false, error = ExtractGraphError(body) ?? body });
            }
            catch (Exception ex)
            {
                acc.Status = "expired";
                quarantined++;
                results.Add(new { id = acc.Id, handle = acc.Handle, ok = false, error = ex.Message });
            }
        }

        // Status changes are saved once, only when at least one account was marked expired.
        if (quarantined > 0)
        {
            await _db.SaveChangesAsync(ct);
        }

        return Ok(new { total = accounts.Count, quarantined, results });
    }

    /// <summary>
    /// Live connection check for one account: calls the platform's
    /// profile endpoint with the stored token and reports the outcome.
    /// </summary>
    [HttpPost("{id:guid}/test-connection")]
    public async Task<IActionResult> TestConnection(Guid id, CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FindAsync(new object[] { id }, ct);
        // Every outcome except an unknown id is answered with 200; callers read the ok flag rather
        // than the status code.
        if (acc is null) return NotFound(new { ok = false, error = "Account not found." });

        string token;
        try { token = _enc.Decrypt(acc.AccessTokenCipher); }
        catch (Exception ex)
        {
            return Ok(new { ok = false, platform = acc.Platform, error = "Token decrypt failed: " + ex.Message });
        }

        var client = _http.CreateClient();
        try
        {
            // Unknown platforms are reported ok without any check.
            return acc.Platform switch
            {
                "facebook"  => await TestFacebook(client, acc, token, ct),
                "instagram" => await TestInstagram(client, acc, token, ct),
                "youtube"   => await TestYouTube(client, acc, token, ct),
                "tiktok"    => await TestTikTok(client, acc, token, ct),
                "linkedin"  => await TestLinkedIn(client, acc, token, ct),
                _ => Ok(new
                {
                    ok = true,
                    platform = acc.Platform,
                    details = new { note = "Connection-test not implemented for this platform; token presence assumed valid." }
                })
            };
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "test-connection crashed for {Platform}/{Id}", acc.Platform, acc.Id);
            // Exceptions also come back as 200 with ok false and the message.
            return Ok(new { ok = false, platform = acc.Platform, error = "Unexpected error: " + ex.Message });
        }
    }

    private async Task<IActionResult> TestFacebook(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        var pageUrl = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=name,followers_count,fan_count&access_token={Uri.EscapeDataString(token)}";
        var permsUrl = $"https://graph.facebook.com/{GraphVersion}/me/permissions?access_token={Uri.EscapeDataString(token)}";

        // The Page read decides ok; the permissions call runs only after it succeeds and its
        // status isn't checked, since ParseGrantedScopes returns an empty set for anything it
        // can't parse.
        var pageResp = await client.GetAsync(pageUrl, ct);
        var pageBody = await pageResp.Content.ReadAsStringAsync(ct);
        if (!pageResp.IsSuccessStatusCode)
        {
            return Ok(new { ok = false, platform = "facebook", error = ExtractGraphError(pageBody) ?? pageBody });
        }

        var permsResp = await client.GetAsync(permsUrl, ct);
        var permsBody = await permsResp.Content.ReadAsStringAsync(ct);
        var granted = ParseGrantedScopes(permsBody);

        using var doc = JsonDocument.Parse(pageBody);
        var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null;
        // followers_count is preferred, then fan_count, then 0 when neither is a number.
        long followers = doc.RootElement.TryGetProperty("followers_count", out var fc) && fc.ValueKind == JsonValueKind.Number ? fc.GetInt64()
                       : doc.RootElement.TryGetProperty("fan_count", out var fan) && fan.ValueKind == JsonValueKind.Number ? fan.GetInt64()
                       : 0L;

        // warning is always null for Facebook, even when the scope list is empty.
        return Ok(new
        {
            ok = true,
            platform = "facebook",
            details = new { id = acc.ProviderUserId, name, followers, scopes = granted },
            warning = (string?)null
        });
    }

    private async Task<IActionResult> TestInstagram(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        var url = $"https://graph.facebook.com/{GraphVersion}/{acc.ProviderUserId}?fields=username,followers_count,media_count&access_token={Uri.EscapeDataString(token)}";
        var igResp = await client.GetAsync(url, ct);
        var body = await igResp.Content.ReadAsStringAsync(ct);
        if (!igResp.IsSuccessStatusCode)
        {
            return Ok(new { ok = false, platform = "instagram", error = ExtractGraphError(body) ?? body });
        }

        using var doc = JsonDocument.Parse(body);
        var username = doc.RootElement.TryGetProperty("username", out var un) ? un.GetString() : null;
        long followers = doc.RootElement.TryGetProperty("followers_count", out var fc) && fc.ValueKind == JsonValueKind.Number ? fc.GetInt64() : 0L;
        long mediaCount = doc.RootElement.TryGetProperty("media_count", out var mc) && mc.ValueKind == JsonValueKind.Number ? mc.GetInt64() : 0L;

        // An empty scope list is treated as a configuration problem, not as missing permissions;
        // otherwise each of instagram_basic and instagram_content_publish that is absent, compared
        // case-insensitively, adds its own problem.
        var scopes = await GetTokenScopesAsync(client, token, ct);
        var canPublish = scopes.Contains("instagram_content_publish", StringComparer.OrdinalIgnoreCase);
        var canRead = scopes.Contains("instagram_basic", StringComparer.OrdinalIgnoreCase);

        var problems = new List<string>();
        if (scopes.Count == 0)
        {
            problems.Add("Couldn't read token scopes via debug_token — App ID/Secret may be misconfigured.");
        }
        else
        {
            if (!canRead)
            {
                problems.Add("Missing 'instagram_basic' — token can't even read IG.");
            }
            if (!canPublish)
            {
                problems.Add("Missing 'instagram_content_publish' — this is why publish keeps failing with Graph 100/33. The token was issued without this scope; reconnect and accept ALL permissions, or the Facebook App is missing this permission entirely (check Meta App Dashboard → App Review → Permissions).");
            }
        }

        // ok requires a successful profile read and no problems; all problems are joined with
        // spaces into one warning.
        var ok = problems.Count == 0;
        return Ok(new
        {
            ok,
            platform = "instagram",
            details = new { id = acc.ProviderUserId, username, followers, mediaCount, scopes, canPublish },
            warning = ok ? null : string.Join(" ", problems)
        });
    }

    /// <summary>
    /// Granted scopes of a Meta token via Graph debug_token (app token =
    /// client id + secret). Returns an empty list when that isn't possible.
    /// </summary>
    private async Task<List<string>> GetTokenScopesAsync(HttpClient client, string accessToken, CancellationToken ct)
    {
        // Facebook keys win over Instagram keys, chosen separately for the id and the secret.
        var clientId = _cfg["Facebook:ClientId"] ?? _cfg["Instagram:ClientId"];
        var clientSecret = _cfg["Facebook:ClientSecret"] ?? _cfg["Instagram:ClientSecret"];
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            _log.LogWarning("debug_token: missing Facebook ClientId/ClientSecret — can't verify token scopes.");
            return new List<string>();
        }

        try
        {
            // The app token is id|secret. Every failure path is logged and returns an empty list,
            // the same result as a token without scopes.
            var appToken = clientId + "|" + clientSecret;
            var url = $"https://graph.facebook.com/debug_token" +
                      $"?input_token={Uri.EscapeDataString(accessToken)}&access_token={Uri.EscapeDataString(appToken)}";
            var resp = await client.GetAsync(url, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("debug_token failed {Status}: {Body}", resp.StatusCode, body);
                return new List<string>();
            }

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return new List<string>();
            if (!data.TryGetProperty("scopes", out var scopes) || scopes.ValueKind != JsonValueKind.Array) return new List<string>();
            // Null or empty scope entries are dropped.
            return scopes.EnumerateArray()
                .Select(s => s.GetString() ?? "")
                .Where(s => s.Length > 0)
                .ToList();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "debug_token call crashed.");
            return new List<string>();
        }
    }

    private async Task<IActionResult> TestYouTube(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // Any 2xx counts as ok and the raw channel JSON is returned as details; a failure returns
        // the raw body as the error.
        var url = "https://www.googleapis.com/youtube/v3/channels?part=snippet,statistics&mine=true";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return Ok(new { ok = false, platform = "youtube", error = body });
        }
        return Ok(new { ok = true, platform = "youtube", details = new { raw = body } });
    }

    private async Task<IActionResult> TestTikTok(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // Same pass/fail rule as the YouTube test: status decides, and the raw body is returned
        // either way.
        var url = "https://open.tiktokapis.com/v2/user/info/?fields=open_id,union_id,avatar_url,display_name";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return Ok(new { ok = false, platform = "tiktok", error = body });
        }
        return Ok(new { ok = true, platform = "tiktok", details = new { raw = body } });
    }

    private async Task<IActionResult> TestLinkedIn(HttpClient client, SocialAccount acc, string token, CancellationToken ct)
    {
        // Same pass/fail rule, against LinkedIn's userinfo endpoint with a Bearer token.
        var url = "https://api.linkedin.com/v2/userinfo";
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            return Ok(new { ok = false, platform = "linkedin", error = body });
        }
        return Ok(new { ok = true, platform = "linkedin", details = new { raw = body } });
    }

    /// <summary>
    /// Formats a Graph error envelope as "Graph {code}[/{subcode}]: {message}";
    /// null when the body isn't one.
    /// </summary>
    internal static string? ExtractGraphError(string body)
    {
        try
        {
            // E.g. {"error":{"message":"Bad","code":100,"error_subcode":33}} gives "Graph 100/33:
            // Bad", and without error_subcode "Graph 100: Bad". Code and subcode use raw JSON
            // text, so a string code keeps its quotes and a missing code prints "?"; non-JSON or a
            // body without "error" gives null.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                var message = err.TryGetProperty("message", out var m) ? m.GetString() : null;
                var code = err.TryGetProperty("code", out var c) ? c.GetRawText() : "?";
                var subcode = err.TryGetProperty("error_subcode", out var s) ? s.GetRawText() : null;
                return $"Graph {code}{(subcode == null ? "" : "/" + subcode)}: {message}";
            }
        }
        catch { }
        return null;
    }

    private static HashSet<string> ParseGrantedScopes(string permsBody)
    {
        // Case-insensitive set of permissions whose status is "granted"; other statuses and
        // unparsable bodies contribute nothing.
        var granted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(permsBody);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in data.EnumerateArray())
                {
                    var permission = entry.TryGetProperty("permission", out var p) ? p.GetString() : null;
                    var status = entry.TryGetProperty("status", out var s) ? s.GetString() : null;
                    if (!string.IsNullOrEmpty(permission) && string.Equals(status, "granted", StringComparison.OrdinalIgnoreCase))
                    {
                        granted.Add(permission);
                    }
                }
            }
        }
        catch { }
        return granted;
    }

    /// <summary>
    /// Dates use the round-trip "o" format and a null expiry stays null. Permissions is split on
    /// spaces and commas with empties removed, e.g. "a, b c" becomes ["a","b","c"], and blank text
    /// gives an empty array.
    /// </summary>
    internal static SocialAccountDto ToDto(SocialAccount a) => new(
        a.Id,
        a.Platform,
        a.DisplayName,
        a.Handle,
        a.AvatarUrl,
        a.ConnectedAt.ToString("o"),
        a.TokenExpiresAt?.ToString("o"),
        string.IsNullOrWhiteSpace(a.Permissions)
            ? Array.Empty<string>()
            : a.Permissions.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries),
        a.Status);
}
