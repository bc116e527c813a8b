/*
 * Publishes a video to a connected YouTube channel. PublishVideoAsync checks the stored account,
 * gets a usable access token from EnsureValidAccessTokenAsync, downloads the video bytes, builds
 * snippet and status metadata from the optional meta with fallbacks, and sends both in one
 * multipart request. Once a video id comes back, TryUploadThumbnail can attach a thumbnail using
 * the same HttpClient and token, and its failure only produces a warning. The token helper may
 * write a refreshed token onto the account entity and save it through the shared DbContext, which
 * happens before any upload. Failures come back as PublishResult messages rather than exceptions.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

/// <summary>
/// Uploads a video to YouTube via the Data API v3 and sets the rich metadata
/// (title, description, tags, category, privacy, made-for-kids, scheduled publish)
/// plus the custom thumbnail. Uses a single multipart/related POST.
/// </summary>
public class YouTubePublishService(
    IConfiguration cfg,
    AppDbContext db,
    IHttpClientFactory http,
    ITokenEncryption enc,
    ILogger<YouTubePublishService> log) : IYouTubePublishService
{
    /// <summary>
    /// On success the result carries the video id, a permalink and an optional thumbnail warning.
    /// On failure it carries only the error message.
    /// </summary>
    public async Task<PublishResult> PublishVideoAsync(
        Guid accountId, string fallbackTitle, string fallbackDescription,
        string videoUrl, bool isShort,
        YouTubeUploadMeta? meta, CancellationToken ct)
    {
        // Checks run in order: not found, wrong platform, inactive. Each returns before any
        // network call.
        var acc = await db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (acc is null) return new PublishResult(false, null, null, "Account not found.");
        if (acc.Platform != "youtube") return new PublishResult(false, null, null, "Account is not a YouTube channel.");
        if (acc.Status != "active") return new PublishResult(false, null, null, "Account is not active.");
        if (string.IsNullOrWhiteSpace(videoUrl))
            return new PublishResult(false, null, null, "YouTube upload requires a video URL.");
        // Only absolute http or https URLs pass, compared case-insensitively. The rejected URL is
        // echoed back in the message.
        if (!videoUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !videoUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return new PublishResult(false, null, null, $"Video URL must be http(s)://, got: {videoUrl}");

        string accessToken;
        // Refresh errors, including a missing refresh token, happen outside the main try, so they
        // are turned into a failed result here.
        try { accessToken = await EnsureValidAccessTokenAsync(acc, ct); }
        catch (Exception ex)
        { return new PublishResult(false, null, null, $"Could not refresh YouTube token: {ex.Message}"); }

        var client = http.CreateClient();
        // The thumbnail download and upload reuse this client, so the ten-minute timeout applies
        // to each of those requests too.
        client.Timeout = TimeSpan.FromMinutes(10);   // uploads can be slow

        try
        {
            // 1) Download the video from the bucket.
            using var dl = await client.GetAsync(videoUrl, ct);
            if (!dl.IsSuccessStatusCode)
            { var b = await dl.Content.ReadAsStringAsync(ct);
              return new PublishResult(false, null, null, $"Could not fetch video from bucket ({(int)dl.StatusCode}). {b}"); }
            // This falls back to video/mp4 when the bucket sends no type. The value becomes the
            // Content-Type of the video part.
            var contentType = dl.Content.Headers.ContentType?.MediaType ?? "video/mp4";
            // The whole video is held in memory as one array for the upload body.
            var videoBytes = await dl.Content.ReadAsByteArrayAsync(ct);

            // 2) Resolve metadata. Title cap is 100 chars per YouTube.
            var title = !string.IsNullOrWhiteSpace(meta?.Title) ? meta!.Title!.Trim() : (fallbackTitle ?? "").Trim();
            // Title precedence is the trimmed meta title, then the trimmed fallback, then
            // "Untitled".
            if (string.IsNullOrWhiteSpace(title)) title = "Untitled";
            if (title.Length > 100) title = title[..100];
            // For Shorts, add the #Shorts hashtag if not present so YouTube routes it correctly.
            if (isShort && !title.Contains("#Shorts", StringComparison.OrdinalIgnoreCase))
            {
                // For example, a 100-char title is cut to 92 and gets " #Shorts" (8 chars), giving
                // exactly 100. A title already containing #Shorts in any letter case is left
                // alone.
                if (title.Length > 92) title = title[..92];
                title = title + " #Shorts";
            }
            // The fallback description is used untrimmed, unlike the meta description. Either is
            // cut to 5000 chars.
            var description = !string.IsNullOrWhiteSpace(meta?.Description) ? meta!.Description!.Trim() : (fallbackDescription ?? "");
            if (description.Length > 5000) description = description[..5000];

            // Tags: YouTube caps the total tags length at 500 chars.
            List<string>? tags = null;
            if (meta?.Tags is { Count: > 0 })
            {
                tags = new List<string>();
                var used = 0;
                foreach (var rawTag in meta.Tags)
                {
                    // A leading '#' is stripped, so "#travel" becomes "travel". Null, blank or
                    // hash-only tags are skipped.
                    var t = rawTag?.Trim().TrimStart('#');
                    if (string.IsNullOrEmpty(t)) continue;
                    if (t.Length > 30) t = t[..30]; // YouTube max per tag
                    // Each tag costs its length plus one separator. Thirty-char tags cost 31 each:
                    // sixteen use 496, and a seventeenth would reach 527, so the loop breaks.
                    // Because it breaks instead of continuing, shorter tags after that point are
                    // dropped too.
                    if (used + t.Length + 1 > 500) break;
                    tags.Add(t);
                    used += t.Length + 1;
                }
            }

            var categoryId = !string.IsNullOrWhiteSpace(meta?.CategoryId) ? meta!.CategoryId! : "22"; // People & Blogs
            // Privacy precedence is meta, then the YouTube:DefaultPrivacy setting, then "public".
            // The string is sent as given.
            var privacy = !string.IsNullOrWhiteSpace(meta?.PrivacyStatus)
                ? meta!.PrivacyStatus!
                : (cfg["YouTube:DefaultPrivacy"] ?? "public");
            var madeForKids = meta?.MadeForKids ?? false;

            var snippet = new Dictionary<string, object?>
            {
                ["title"]      = title,
                ["description"]= description,
                ["categoryId"] = categoryId,
            };
            // The tags key appears only when at least one tag survived the filtering above.
            if (tags is { Count: > 0 }) snippet["tags"] = tags;

            // publishAt is added below only when privacy is "private". It is converted to UTC
            // round-trip format, and ToUniversalTime treats a DateTime of Unspecified kind as
            // local time.
            var status = new Dictionary<string, object?>
            {
                ["privacyStatus"]      = privacy,
                ["selfDeclaredMadeForKids"] = madeForKids,
                ["embeddable"]         = true,
                ["license"]            = "youtube",
            };
            // Scheduled publish — YouTube only honors publishAt when privacy == private.
            if (meta?.PublishAt is DateTime pubAt && string.Equals(privacy, "private", StringComparison.OrdinalIgnoreCase))
                status["publishAt"] = pubAt.ToUniversalTime().ToString("o");

            // PropertyNamingPolicy does not rename dictionary keys, so the snippet and status keys
            // are serialized exactly as written. The anonymous type's property names are already
            // lowercase.
            var metadataJson = JsonSerializer.Serialize(
                new { snippet, status },
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

            // 3) Multipart/related upload — the "simple" YouTube flow.
            using var form = new MultipartContent("related");
            // The metadata JSON part must come before the media part in the multipart/related
            // body.
            var metaPart = new StringContent(metadataJson, Encoding.UTF8, "application/json");
            form.Add(metaPart);
            var videoPart = new ByteArrayContent(videoBytes);
            videoPart.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            form.Add(videoPart);

            // part=snippet,status selects which resource parts are written from the metadata and
            // returned in the response.
            const string url = "https://www.googleapis.com/upload/youtube/v3/videos?uploadType=multipart&part=snippet,status";
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Content = form;

            // The body is read whatever the status, so a failure can be logged and returned with
            // the API's own error text.
            var resp = await client.SendAsync(req, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                log.LogWarning("YouTube videos.insert failed: {Status} {Body}", resp.StatusCode, raw);
                return new PublishResult(false, null, null, $"YouTube videos.insert failed ({(int)resp.StatusCode}). {raw}");
            }

            using var doc = JsonDocument.Parse(raw);
            // GetProperty throws if "id" is absent. The outer catch then reports it as a crash.
            var videoId = doc.RootElement.GetProperty("id").GetString()
                ?? throw new InvalidOperationException("YouTube response missing video id.");

            // 4) Attach custom thumbnail if one was provided. Failure here is non-fatal — warn but still report success.
            string? thumbnailWarning = null;
            if (!string.IsNullOrWhiteSpace(meta?.ThumbnailUrl))
            {
                // The thumbnail can only be set after the insert, because thumbnails.set targets
                // the new video id.
                var (ok, reason) = await TryUploadThumbnail(client, accessToken, videoId, meta!.ThumbnailUrl!, ct);
                if (!ok)
                {
                    log.LogWarning("YouTube thumbnail upload failed for {VideoId}: {Reason}", videoId, reason);
                    // Common case: channel isn't phone-verified. Surface a clearer hint than the raw API error.
                    var lower = reason?.ToLowerInvariant() ?? "";
                    // Matching is on the lower-cased reason text. Any reason containing
                    // "forbidden" gets the same verification hint as the explicit error codes.
                    if (lower.Contains("youtubesignuprequired") || lower.Contains("custom thumbnails require") ||
                        lower.Contains("verifiedaccountrequired") || lower.Contains("forbidden"))
                        thumbnailWarning = "Video uploaded, but YouTube rejected the custom thumbnail because the channel isn't verified. " +
                                           "Verify your channel at youtube.com/verify (uses a phone number), then re-publish to attach the thumbnail. " +
                                           $"Raw response: {reason}";
                    else
                        thumbnailWarning = $"Video uploaded, but the custom thumbnail upload failed: {reason}";
                }
            }

            // Shorts get a /shorts/ permalink and other uploads a watch URL, both built from the
            // returned id.
            var permalink = isShort ? $"https://www.youtube.com/shorts/{videoId}"
                                    : $"https://www.youtube.com/watch?v={videoId}";
            return new PublishResult(true, videoId, permalink, null, thumbnailWarning);
        }
        catch (Exception ex)
        { log.LogError(ex, "YouTube publish crashed"); return new PublishResult(false, null, null, $"YouTube publish crashed: {ex.Message}"); }
    }

    /// Pull the thumbnail from our bucket and POST it to thumbnails.set.
    private async Task<(bool ok, string? reason)> TryUploadThumbnail(
        HttpClient client, string accessToken, string videoId, string thumbnailUrl, CancellationToken ct)
    {
        // All errors come back as a (false, reason) pair and none are thrown, so the caller can
        // treat the thumbnail as optional.
        try
        {
            using var dl = await client.GetAsync(thumbnailUrl, ct);
            if (!dl.IsSuccessStatusCode) return (false, $"Could not fetch thumbnail ({(int)dl.StatusCode}).");
            var contentType = dl.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
            var bytes = await dl.Content.ReadAsByteArrayAsync(ct);
            // The limit is 2 * 1024 * 1024 = 2,097,152 bytes. It is checked after the full
            // download, so an oversized image is still fetched.
            if (bytes.LongLength > 2 * 1024 * 1024)
                return (false, $"Thumbnail too large ({bytes.LongLength} bytes; YouTube max is 2MB).");

            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                $"https://www.googleapis.com/upload/youtube/v3/thumbnails/set?videoId={Uri.EscapeDataString(videoId)}&uploadType=media");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            req.Content = new ByteArrayContent(bytes);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            var resp = await client.SendAsync(req, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            // Success yields the reason "ok". Failure yields the status code and the raw response
            // body.
            return resp.IsSuccessStatusCode ? (true, "ok") : (false, $"{(int)resp.StatusCode}: {raw}");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// The stored token is returned unless it has no expiry or expires within 60 seconds. For
    /// example, an expiry 45 seconds ahead triggers a refresh, and 90 seconds ahead does not.
    /// </summary>
    private async Task<string> EnsureValidAccessTokenAsync(SocialAccount acc, CancellationToken ct)
    {
        var access = enc.Decrypt(acc.AccessTokenCipher);
        var expired = acc.TokenExpiresAt is null || (acc.TokenExpiresAt.Value - DateTime.UtcNow).TotalSeconds < 60;
        if (!expired) return access;
        if (string.IsNullOrEmpty(acc.RefreshTokenCipher))
            throw new InvalidOperationException("Access token expired and no refresh token on file. Reconnect the YouTube account.");

        var refresh = enc.Decrypt(acc.RefreshTokenCipher);
        // The YouTube-specific settings win over the Google ones. Missing values are sent as empty
        // strings, and the token endpoint then decides the outcome.
        var clientId = cfg["YouTube:ClientId"] ?? cfg["Google:ClientId"];
        var clientSecret = cfg["YouTube:ClientSecret"] ?? cfg["Google:ClientSecret"];

        var client = http.CreateClient();
        var resp = await client.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"]    = "refresh_token",
            ["refresh_token"] = refresh,
            ["client_id"]     = clientId ?? "",
            ["client_secret"] = clientSecret ?? ""}), ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"YouTube token refresh failed ({(int)resp.StatusCode}). {raw}");

        var refreshed = await resp.Content.ReadFromJsonAsync<RefreshRaw>(ct)
                       ?? throw new InvalidOperationException("YouTube refresh response empty.");
        if (string.IsNullOrEmpty(refreshed.access_token)) throw new InvalidOperationException("YouTube refresh response missing access_token.");
        // Only the access token and its expiry change; the stored refresh token is kept. Saving
        // persists both so later publishes can skip the refresh.
        acc.AccessTokenCipher = enc.Encrypt(refreshed.access_token);
        // expires_in is a number of seconds counted from now. The 60-second margin above is
        // applied to this timestamp on the next call.
        acc.TokenExpiresAt = DateTime.UtcNow.AddSeconds(refreshed.expires_in);
        await db.SaveChangesAsync(ct);
        return refreshed.access_token;
    }

    /// <summary>
    /// The property names match the token endpoint's JSON fields exactly, so deserialization binds
    /// them without attributes.
    /// </summary>
    private record RefreshRaw(string access_token, int expires_in, string? scope, string? token_type);
}
