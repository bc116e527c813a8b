/*
 * Publishes one post to a single connected account from multipart form data. The endpoint loads
 * the account, classifies the post as story, reel, feed video or photo from postType and the
 * supplied video URLs, and then switches on the account's Platform string to call the matching
 * publish service. Media arrives mostly as pre-uploaded URLs; raw files reach only the Facebook
 * photo path. A missing account gives a 404 and a failed publish gives a 400 with the service
 * error. On success, a PublishedPost row is recorded when the platform returned an id, and a 200
 * reports the ids and any warning.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;
using SocialPosting.Api.Models;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/posts/publish")]
public class PublishController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IFacebookPublishService _fb;
    private readonly IInstagramPublishService _ig;
    private readonly IYouTubePublishService _yt;
    private readonly ITikTokPublishService _tt;
    private readonly ILogger<PublishController> _log;

    public PublishController(
        AppDbContext db,
        IFacebookPublishService fb,
        IInstagramPublishService ig,
        IYouTubePublishService yt,
        ITikTokPublishService tt,
        ILogger<PublishController> log)
    {
        _db = db;
        _fb = fb;
        _ig = ig;
        _yt = yt;
        _tt = tt;
        _log = log;
    }

    /// <summary>
    /// Allows request bodies of up to 200,000,000 bytes for this action.
    /// </summary>
    [HttpPost("{accountId:guid}")]
    [RequestSizeLimit(200_000_000)]
    public async Task<IActionResult> Publish(
        [FromRoute] Guid accountId,
        [FromForm] string? caption,
        [FromForm] string? postType,
        [FromForm] IFormFileCollection? media,
        [FromForm(Name = "mediaUrls")] List<string>? mediaUrls,
        [FromForm(Name = "videoUrls")] List<string>? videoUrls,
        [FromForm] string? ytMeta,
        CancellationToken ct)
    {
        var acc = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (acc is null)
        {
            return NotFound(new { error = "Account not found." });
        }

        var files = media?.ToArray() ?? Array.Empty<IFormFile>();
        // Blank or whitespace URLs are dropped, so indexing [0] below sees only real entries.
        var uploadedImageUrls = (mediaUrls ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        var uploadedVideoUrls = (videoUrls ?? new List<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();

        YouTubeUploadMeta? ytMetaObj = null;
        // ytMeta is read only for YouTube accounts. A parse failure is logged, and ytMetaObj stays
        // null so the service uses its defaults.
        if (acc.Platform == "youtube" && !string.IsNullOrWhiteSpace(ytMeta))
        {
            try { ytMetaObj = ParseYtMeta(ytMeta); }
            catch (Exception ex) { _log.LogWarning(ex, "Failed to parse ytMeta JSON; using defaults."); }
        }

        var isReel  = string.Equals(postType, "reel", StringComparison.OrdinalIgnoreCase);
        var isStory = string.Equals(postType, "story", StringComparison.OrdinalIgnoreCase);
        var isVideo = string.Equals(postType, "video", StringComparison.OrdinalIgnoreCase);
        // Infers a feed video when no recognized postType is given but video URLs exist; for
        // example, postType "single" with one video URL publishes as a video.
        if (!isReel && !isStory && !isVideo && uploadedVideoUrls.Count > 0) isVideo = true;

        PublishResult result;
        // Stories pass the first image URL and the first video URL, either of which may be null;
        // which one to use is left to the service.
        if (isStory)
        {
            result = acc.Platform switch
            {
                "facebook"  => await _fb.PublishStoryAsync(accountId, uploadedImageUrls.Count > 0 ? uploadedImageUrls[0] : null, uploadedVideoUrls.Count > 0 ? uploadedVideoUrls[0] : null, ct),
                "instagram" => await _ig.PublishStoryAsync(accountId, uploadedImageUrls.Count > 0 ? uploadedImageUrls[0] : null, uploadedVideoUrls.Count > 0 ? uploadedVideoUrls[0] : null, ct),
                _           => new PublishResult(false, null, null, $"Stories on '{acc.Platform}' are not wired."),
            };
        }
        else if (isReel && uploadedVideoUrls.Count > 0)
        {
            // Only the first video URL is used. The YouTube title is the caption's first line, or
            // "Untitled" when there is none, and isShort is true.
            result = acc.Platform switch
            {
                "facebook"  => await _fb.PublishVideoAsync(accountId, caption ?? "", uploadedVideoUrls[0], asReel: true, ct),
                "instagram" => await _ig.PublishReelAsync(accountId, caption ?? "", uploadedVideoUrls[0], null, ct),
                "youtube"   => await _yt.PublishVideoAsync(accountId, FirstLine(caption) ?? "Untitled", caption ?? "", uploadedVideoUrls[0], isShort: true, meta: ytMetaObj, ct),
                "tiktok"    => await _tt.PublishVideoAsync(accountId, caption ?? "", uploadedVideoUrls[0], directPost: true, ct),
                _           => new PublishResult(false, null, null, $"Reels on '{acc.Platform}' are not wired."),
            };
        }
        else if (isVideo && uploadedVideoUrls.Count > 0)
        {
            // Same as the reel branch except that Facebook gets asReel false and YouTube gets
            // isShort false. Instagram still goes through PublishReelAsync.
            result = acc.Platform switch
            {
                "facebook"  => await _fb.PublishVideoAsync(accountId, caption ?? "", uploadedVideoUrls[0], asReel: false, ct),
                "instagram" => await _ig.PublishReelAsync(accountId, caption ?? "", uploadedVideoUrls[0], null, ct),
                "youtube"   => await _yt.PublishVideoAsync(accountId, FirstLine(caption) ?? "Untitled", caption ?? "", uploadedVideoUrls[0], isShort: false, meta: ytMetaObj, ct),
                "tiktok"    => await _tt.PublishVideoAsync(accountId, caption ?? "", uploadedVideoUrls[0], directPost: true, ct),
                _           => new PublishResult(false, null, null, $"Feed video on '{acc.Platform}' is not yet wired."),
            };
        }
        else
        {
            // YouTube has no case here, so a YouTube post with no video URL gets the not-wired
            // error.
            result = acc.Platform switch
            {
                "facebook"  => await _fb.PublishAsync(accountId, caption ?? "", files, uploadedImageUrls, ct),
                "instagram" => await _ig.PublishAsync(accountId, caption ?? "", uploadedImageUrls, ct),
                "tiktok"    => await _tt.PublishPhotosAsync(accountId, caption ?? "", uploadedImageUrls, directPost: true, ct),
                _           => new PublishResult(false, null, null, $"Publishing for platform '{acc.Platform}' is not yet wired."),
            };
        }

        if (!result.Ok)
        {
            // When Instagram's error text contains the marker "Graph 100/33", the account is
            // marked expired. A failed save is ignored, so the original error is still returned.
            if (acc.Platform == "instagram" && (result.Error?.Contains("Graph 100/33", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                try { acc.Status = "expired"; await _db.SaveChangesAsync(ct); } catch { /* best effort */ }
            }
            return BadRequest(new { error = result.Error });
        }

        // A post is recorded only when the platform returned an external id. A failure while
        // recording is logged, and the response still reports success.
        if (!string.IsNullOrEmpty(result.ExternalId))
        {
            try
            {
                // Newlines become spaces before trimming, and the snippet is cut to 160
                // characters, so a 200-character caption keeps its first 160.
                var snippet = (caption ?? "").Replace('\n', ' ').Trim();
                if (snippet.Length > 160) snippet = snippet[..160];
                _db.PublishedPosts.Add(new PublishedPost
                {
                    AccountId = accountId,
                    Platform = acc.Platform,
                    ExternalId = result.ExternalId,
                    ExternalUrl = result.ExternalUrl,
                    PostType = (postType ?? "single").ToLowerInvariant(),
                    CaptionSnippet = snippet,
                    PublishedAt = DateTime.UtcNow,
                });
                await _db.SaveChangesAsync(ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to record PublishedPost for {Platform}/{ExternalId}", acc.Platform, result.ExternalId);
            }
        }

        return Ok(new
        {
            ok = true,
            platform = acc.Platform,
            accountId,
            handle = acc.Handle,
            externalId = result.ExternalId,
            externalUrl = result.ExternalUrl,
            warning = result.Warning,
        });
    }

    /// <summary>
    /// Returns the caption's first line, trimmed and capped at 100 characters. "  Hello\nWorld"
    /// gives "Hello", while "\nTitle" gives null because the first segment is empty.
    /// </summary>
    private static string? FirstLine(string? caption)
    {
        if (string.IsNullOrWhiteSpace(caption)) return null;
        var line = caption.Split('\n', 2)[0].Trim();
        if (string.IsNullOrEmpty(line)) return null;
        return line.Length <= 100 ? line : line[..100];
    }

    /// <summary>
    /// Each field is taken only when its JSON kind matches and is null otherwise. Invalid JSON or a
    /// non-object root throws, and the caller catches that.
    /// </summary>
    private static YouTubeUploadMeta ParseYtMeta(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new YouTubeUploadMeta(
            Title: GetString("title"),
            Description: GetString("description"),
            Tags: GetStringArray("tags"),
            CategoryId: GetString("categoryId"),
            PrivacyStatus: GetString("privacyStatus"),
            MadeForKids: GetBool("madeForKids"),
            ThumbnailUrl: GetString("thumbnailUrl"),
            PublishAt: GetPublishAt("publishAt"));

        string? GetString(string name) =>
            root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // Only the JSON literals true and false count; the string "true" yields null.
        bool? GetBool(string name) =>
            root.TryGetProperty(name, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : null;
        List<string>? GetStringArray(string name)
        {
            if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return null;
            var items = new List<string>();
            foreach (var el in v.EnumerateArray())
            {
                // Non-string array elements are skipped, so ["a", 1] yields ["a"].
                if (el.ValueKind == JsonValueKind.String) items.Add(el.GetString() ?? "");
            }
            return items;
        }
        DateTime? GetPublishAt(string name)
        {
            var str = GetString(name);
            if (string.IsNullOrEmpty(str)) return null;
            // A timestamp without an offset is assumed to be UTC, and one with an offset is
            // converted to UTC. An unparsable string gives null.
            return DateTime.TryParse(str, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;
        }
    }
}
