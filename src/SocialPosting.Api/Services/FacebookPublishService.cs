/*
 * Publishes posts to Facebook Pages through the Graph API: text or photo feed posts, feed videos,
 * Reels, and photo or video Stories, each returning a PublishResult instead of throwing. Every
 * public entry point loads the SocialAccount, checks that it is an active facebook account,
 * decrypts its stored Page token and uses ProviderUserId as the Page id before handing off to a
 * private helper. Photo posts upload each image unpublished to /photos, collect the returned ids
 * and attach them to a single /feed post sent through PostWithRetryAsync, which retries throttling
 * and server errors. Reels and video Stories first download the video into memory through a shared
 * client whose connect callback dials only public addresses, then run a start, transfer and finish
 * upload sequence. Helper methods classify Graph errors, turn known codes into readable messages
 * and build permalinks from the returned ids.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Services;

public class FacebookPublishService : IFacebookPublishService
{
    /// <summary>
    /// Graph API version placed in every graph.facebook.com URL below, so changing it moves all
    /// calls to another endpoint version at once.
    /// </summary>
    private const string GraphVersion = "v21.0";
    /// <summary>
    /// Shared client used only to fetch the source video for Reels and video Stories. UseProxy is
    /// off so that every connection goes through ConnectPublicOnlyAsync, which resolves the video
    /// host itself and refuses non-public addresses; with a proxy the callback would be handed the
    /// proxy's endpoint instead of the video host.
    /// </summary>
    private static readonly HttpClient DownloadClient = new(new SocketsHttpHandler
    {
        ConnectCallback = ConnectPublicOnlyAsync,
        UseProxy = false,
    })
    {
        // Because GetAsync buffers the body by default, this ten-minute limit covers reading the
        // whole video as well as connecting.
        Timeout = TimeSpan.FromMinutes(10),
    };
    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    /// <summary>
    /// Decrypts SocialAccount.AccessTokenCipher into the Page access token that every Graph call
    /// below sends.
    /// </summary>
    private readonly ITokenEncryption _enc;
    private readonly ILogger<FacebookPublishService> _log;

    public FacebookPublishService(AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<FacebookPublishService> log)
    {
        _db = db;
        _http = http;
        _enc = enc;
        _log = log;
    }

    /// <summary>
    /// Chooses one of three paths. If any image URL survives filtering, only those URLs are
    /// published and the uploaded files are ignored; otherwise, with no files, a text-only /feed
    /// post is made; otherwise each file is uploaded and combined into one feed post. Lookup,
    /// platform, status and decryption problems return a failed result, and any later exception is
    /// caught, logged and returned as "Publish crashed".
    /// </summary>
    public async Task<PublishResult> PublishAsync(Guid accountId, string caption, IReadOnlyList<IFormFile> media, IReadOnlyList<string> imageUrls, CancellationToken ct)
    {
        var account = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return new PublishResult(false, null, null, "Account not found.");
        // Both comparisons are ordinal and case-sensitive, so a stored "Facebook" or "Active" is
        // rejected.
        if (account.Platform != "facebook") return new PublishResult(false, null, null, "Account is not a Facebook account.");
        if (account.Status != "active") return new PublishResult(false, null, null, "Account is not active.");

        string pageToken;
        // A decryption failure becomes a failed result carrying the exception message; nothing is
        // logged on this path.
        try { pageToken = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { return new PublishResult(false, null, null, $"Could not decrypt Page token: {ex.Message}"); }

        // ProviderUserId is used as the Page id in every Graph path below.
        var pageId = account.ProviderUserId;
        // One client serves every Graph call of this publish and keeps the factory's default
        // timeout, unlike the video and story helpers that set their own.
        var client = _http.CreateClient();

        var cleanedUrls = imageUrls
            .Where(u => !string.IsNullOrWhiteSpace(u) && (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            .ToList();

        try
        {
            if (cleanedUrls.Count > 0)
            {
                return await PublishByUrlsAsync(client, pageId, pageToken, caption, cleanedUrls, ct);
            }

            // Text-only post: a single /feed call made without PostWithRetryAsync, so throttling
            // here is not retried.
            if (media.Count == 0)
            {
                var feedUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/feed";
                var form = new Dictionary<string, string?>
                {
                    ["message"] = caption ?? "",
                    ["access_token"] = pageToken,
                };
                var resp = await client.PostAsync(feedUrl, new FormUrlEncodedContent(form), ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    _log.LogWarning("Facebook /feed publish failed: {Status} {Body}", resp.StatusCode, body);
                    return new PublishResult(false, null, null, $"Facebook /feed failed ({(int)resp.StatusCode}). {body}");
                }
                // A success body without an id still counts as success, with a null post id and,
                // from BuildPostUrl, a null post URL.
                using var doc = JsonDocument.Parse(body);
                var postId = doc.RootElement.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                return new PublishResult(true, postId, BuildPostUrl(pageId, postId));
            }

            var mediaFbids = new List<string>();
            // Files are uploaded one at a time in list order. The first failed upload or missing
            // id returns at once, and the ids collected so far are never attached to a post.
            foreach (var file in media)
            {
                var photoUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/photos";
                using var upForm = new MultipartFormDataContent();
                // published=false keeps each photo from going out as a post of its own so that it
                // can be attached to the combined feed post instead.
                upForm.Add(new StringContent("false"), "published");
                upForm.Add(new StringContent(pageToken), "access_token");
                // The using declarations scope the stream and form to one loop iteration, so each
                // is disposed once its upload has completed.
                using var stream = file.OpenReadStream();
                var streamContent = new StreamContent(stream);
                // An empty or null ContentType falls back to application/octet-stream.
                streamContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
                upForm.Add(streamContent, "source", file.FileName);
                var resp = await client.PostAsync(photoUrl, upForm, ct);
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (!resp.IsSuccessStatusCode)
                {
                    return new PublishResult(false, null, null, $"Photo upload failed: {body}");
                }
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("id", out var idEl))
                {
                    return new PublishResult(false, null, null, "Photo upload returned no id.");
                }
                mediaFbids.Add(idEl.GetString()!);
            }

            var url = $"https://graph.facebook.com/{GraphVersion}/{pageId}/feed";
            // Builds the combined post. Each uploaded id becomes attached_media[i] holding a small
            // JSON object, in upload order; ids 111 and 222 give
            // attached_media[0]={"media_fbid":"111"} and attached_media[1]={"media_fbid":"222"}.
            var kvs = new List<KeyValuePair<string, string?>>
            {
                new("message", caption ?? ""),
                new("access_token", pageToken),
            };
            for (int i = 0; i < mediaFbids.Count; i++)
            {
                kvs.Add(new KeyValuePair<string, string?>($"attached_media[{i}]", "{\"media_fbid\":\"" + mediaFbids[i] + "\"}"));
            }
            // Only this final call is retried; the label shows up in the retry log lines to tell
            // file posts from URL posts.
            var (response, responseBody) = await PostWithRetryAsync(client, url, new FormUrlEncodedContent(kvs), "feed combine (files)", ct);
            if (!response.IsSuccessStatusCode)
            {
                // ExplainFbError supplies readable text for known Graph codes; for any other
                // failure the raw response body is returned.
                return new PublishResult(false, null, null, $"Combined feed post failed: {ExplainFbError(responseBody) ?? responseBody}");
            }
            using var feedDoc = JsonDocument.Parse(responseBody);
            var feedPostId = feedDoc.RootElement.TryGetProperty("id", out var feedIdEl) ? feedIdEl.GetString() : null;
            return new PublishResult(true, feedPostId, BuildPostUrl(pageId, feedPostId));
        }
        catch (Exception ex)
        {
            // This catch also takes network errors, JSON parse errors and cancellation, so every
            // one of them ends as a failed result rather than an exception.
            _log.LogError(ex, "Facebook publish crashed");
            return new PublishResult(false, null, null, $"Publish crashed: {ex.Message}");
        }
    }

    /// <summary>
    /// Same shape as the file path, but /photos is given each image's URL to fetch itself instead
    /// of the bytes. Every URL must upload successfully before the combined /feed post is made, and
    /// the first failed upload returns with its status code and body.
    /// </summary>
    private async Task<PublishResult> PublishByUrlsAsync(
        HttpClient client, string pageId, string pageToken, string? caption, IReadOnlyList<string> urls, CancellationToken ct)
    {
        var mediaFbids = new List<string>();
        foreach (var u in urls)
        {
            var photoUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/photos";
            var form = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["url"] = u,
                ["published"] = "false",
                ["access_token"] = pageToken,
            });
            var upResp = await client.PostAsync(photoUrl, form, ct);
            var upBody = await upResp.Content.ReadAsStringAsync(ct);
            if (!upResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /photos (url=, published=false) failed: {Status} {Body}", upResp.StatusCode, upBody);
                return new PublishResult(false, null, null, $"Photo upload (by url) failed ({(int)upResp.StatusCode}). {upBody}");
            }
            using var doc = JsonDocument.Parse(upBody);
            if (!doc.RootElement.TryGetProperty("id", out var idEl))
            {
                return new PublishResult(false, null, null, "Photo upload returned no id.");
            }
            mediaFbids.Add(idEl.GetString()!);
        }

        // Same attached_media layout as the file path, in the order of the filtered URL list.
        var url = $"https://graph.facebook.com/{GraphVersion}/{pageId}/feed";
        var kvs = new List<KeyValuePair<string, string?>>
        {
            new("message", caption ?? ""),
            new("access_token", pageToken),
        };
        for (int i = 0; i < mediaFbids.Count; i++)
        {
            kvs.Add(new KeyValuePair<string, string?>($"attached_media[{i}]", "{\"media_fbid\":\"" + mediaFbids[i] + "\"}"));
        }
        var (response, body) = await PostWithRetryAsync(client, url, new FormUrlEncodedContent(kvs), "feed combine (urls)", ct);
        if (!response.IsSuccessStatusCode)
        {
            return new PublishResult(false, null, null, $"Combined feed post failed: {ExplainFbError(body) ?? body}");
        }
        using var feedDoc = JsonDocument.Parse(body);
        var postId = feedDoc.RootElement.TryGetProperty("id", out var feedIdEl) ? feedIdEl.GetString() : null;
        return new PublishResult(true, postId, BuildPostUrl(pageId, postId));
    }

    public async Task<PublishResult> PublishVideoAsync(Guid accountId, string caption, string videoUrl, bool asReel, CancellationToken ct)
    {
        var account = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return new PublishResult(false, null, null, "Account not found.");
        if (account.Platform != "facebook") return new PublishResult(false, null, null, "Account is not a Facebook account.");
        if (account.Status != "active") return new PublishResult(false, null, null, "Account is not active.");
        if (string.IsNullOrWhiteSpace(videoUrl))
            return new PublishResult(false, null, null, "Facebook video publish requires a public video URL.");
        // Only a prefix check with the scheme compared ignoring case; the rejected URL is echoed
        // back in the message.
        if (!videoUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !videoUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return new PublishResult(false, null, null, "Video URL must be http(s)://, got: " + videoUrl);

        string pageToken;
        try { pageToken = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { return new PublishResult(false, null, null, "Could not decrypt Page token: " + ex.Message); }

        var pageId = account.ProviderUserId;
        return asReel
            ? await PublishReelAsync(pageId, pageToken, caption, videoUrl, ct)
            : await PublishFeedVideoAsync(pageId, pageToken, caption, videoUrl, ct);
    }

    private async Task<PublishResult> PublishFeedVideoAsync(string pageId, string pageToken, string? caption, string videoUrl, CancellationToken ct)
    {
        var client = _http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(5);
        try
        {
            var url = $"https://graph.facebook.com/{GraphVersion}/{pageId}/videos";
            var form = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["file_url"] = videoUrl,
                ["description"] = caption ?? "",
                ["access_token"] = pageToken,
            });
            var resp = await client.PostAsync(url, form, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /videos (file_url) failed: {Status} {Body}", resp.StatusCode, body);
                return new PublishResult(false, null, null, $"Facebook /videos failed ({(int)resp.StatusCode}). {body}");
            }
            using var doc = JsonDocument.Parse(body);
            var videoId = doc.RootElement.TryGetProperty("id", out var vEl) ? vEl.GetString() : null;
            var permalink = string.IsNullOrEmpty(videoId) ? null : $"https://www.facebook.com/{pageId}/videos/{videoId}";
            return new PublishResult(true, videoId, permalink);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Facebook /videos publish crashed");
            return new PublishResult(false, null, null, "Video publish crashed: " + ex.Message);
        }
    }

    /// <summary>
    /// Downloads the whole video into memory, then runs the three-step Reels upload. The start step
    /// returns video_id and upload_url, the transfer sends all bytes in one request from offset 0,
    /// and finish publishes the video with the caption and share_to_feed. The order is required,
    /// since the transfer needs upload_url and finish needs video_id; each step's failure returns a
    /// result naming that step.
    /// </summary>
    private async Task<PublishResult> PublishReelAsync(string pageId, string pageToken, string? caption, string videoUrl, CancellationToken ct)
    {
        var client = _http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(10);
        try
        {
            byte[] videoBytes;
            string contentType;
            try
            {
                // Fetched through DownloadClient, so a host that resolves only to private or
                // loopback addresses fails inside ConnectPublicOnlyAsync and is reported by the
                // catch below.
                using var dl = await DownloadClient.GetAsync(videoUrl, ct);
                if (!dl.IsSuccessStatusCode)
                {
                    var dlBody = await dl.Content.ReadAsStringAsync(ct);
                    return new PublishResult(false, null, null, $"Could not fetch video from bucket ({(int)dl.StatusCode}). {dlBody}");
                }
                // A missing Content-Type defaults to video/mp4; the value is reused as the
                // transfer request's content type.
                contentType = dl.Content.Headers.ContentType?.MediaType ?? "video/mp4";
                // The full body is held as a byte array, and its length becomes the file_size
                // header.
                videoBytes = await dl.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception ex)
            {
                return new PublishResult(false, null, null, "Could not download video from bucket: " + ex.Message);
            }
            long fileSize = videoBytes.Length;

            var startUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/video_reels";
            var startForm = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["upload_phase"] = "start",
                ["access_token"] = pageToken,
            });
            var startResp = await client.PostAsync(startUrl, startForm, ct);
            var startBody = await startResp.Content.ReadAsStringAsync(ct);
            if (!startResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_reels start failed: {Status} {Body}", startResp.StatusCode, startBody);
                return new PublishResult(false, null, null, $"Reels start failed ({(int)startResp.StatusCode}). {startBody}");
            }
            using var startDoc = JsonDocument.Parse(startBody);
            var videoId = startDoc.RootElement.TryGetProperty("video_id", out var v) ? v.GetString() : null;
            var uploadUrl = startDoc.RootElement.TryGetProperty("upload_url", out var u) ? u.GetString() : null;
            // Either value missing ends the publish, with the start body included for diagnosis.
            if (string.IsNullOrEmpty(videoId) || string.IsNullOrEmpty(uploadUrl))
                return new PublishResult(false, null, null, $"Reels start returned no video_id/upload_url. Body: {startBody}");

            using var transferReq = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            // The upload endpoint takes the token as an OAuth Authorization header instead of a
            // form field; offset 0 together with file_size equal to the byte count sends the whole
            // file in this one request.
            transferReq.Headers.TryAddWithoutValidation("Authorization", $"OAuth {pageToken}");
            transferReq.Headers.TryAddWithoutValidation("offset", "0");
            transferReq.Headers.TryAddWithoutValidation("file_size", fileSize.ToString());
            transferReq.Content = new ByteArrayContent(videoBytes);
            transferReq.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            var transferResp = await client.SendAsync(transferReq, ct);
            var transferBody = await transferResp.Content.ReadAsStringAsync(ct);
            if (!transferResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_reels transfer failed: {Status} {Body}", transferResp.StatusCode, transferBody);
                return new PublishResult(false, null, null, $"Reels transfer failed ({(int)transferResp.StatusCode}). {transferBody}");
            }

            var finishUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/video_reels";
            var fields = new Dictionary<string, string?>
            {
                ["video_id"] = videoId,
                ["upload_phase"] = "finish",
                ["video_state"] = "PUBLISHED",
                ["description"] = caption ?? "",
                ["share_to_feed"] = "true",
                ["access_token"] = pageToken,
            };
            // The finish fields travel in the query string with an empty body, each key and value
            // percent-encoded; a caption "a&b" becomes description=a%26b, so it can't split into
            // another field.
            var qs = string.Join("&", fields.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            var finishResp = await client.PostAsync(finishUrl + "?" + qs, new StringContent(""), ct);
            var finishBody = await finishResp.Content.ReadAsStringAsync(ct);
            if (!finishResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_reels finish failed: {Status} {Body}", finishResp.StatusCode, finishBody);
                return new PublishResult(false, null, null, $"Reels finish failed ({(int)finishResp.StatusCode}). {finishBody}");
            }
            // The Reel link is built from video_id alone; the finish response body is not parsed.
            var reelUrl = $"https://www.facebook.com/reel/{videoId}";
            return new PublishResult(true, videoId, reelUrl);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Facebook Reel publish crashed");
            return new PublishResult(false, null, null, "Reel publish crashed: " + ex.Message);
        }
    }

    /// <summary>
    /// Requires an image URL or a video URL; when both are given the video wins and the image is
    /// ignored. Account checks and token decryption match the other entry points.
    /// </summary>
    public async Task<PublishResult> PublishStoryAsync(Guid accountId, string? imageUrl, string? videoUrl, CancellationToken ct)
    {
        var account = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return new PublishResult(false, null, null, "Account not found.");
        if (account.Platform != "facebook") return new PublishResult(false, null, null, "Account is not a Facebook account.");
        if (account.Status != "active") return new PublishResult(false, null, null, "Account is not active.");
        bool wantsVideo = !string.IsNullOrWhiteSpace(videoUrl);
        bool wantsImage = !string.IsNullOrWhiteSpace(imageUrl);
        if (!wantsVideo && !wantsImage)
            return new PublishResult(false, null, null, "Facebook Stories require either an image_url or a video_url.");
        string pageToken;
        try { pageToken = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { return new PublishResult(false, null, null, "Could not decrypt Page token: " + ex.Message); }

        var pageId = account.ProviderUserId;
        return wantsVideo
            ? await PublishVideoStoryAsync(pageId, pageToken, videoUrl!, ct)
            : await PublishPhotoStoryAsync(pageId, pageToken, imageUrl!, ct);
    }

    /// <summary>
    /// Takes two steps: the image is uploaded by URL as an unpublished photo, then its id is passed
    /// to /photo_stories. The result id prefers post_id, then id, else null; the permalink is only
    /// the Page's own address, since no story-specific link is built.
    /// </summary>
    private async Task<PublishResult> PublishPhotoStoryAsync(string pageId, string pageToken, string imageUrl, CancellationToken ct)
    {
        var client = _http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(3);
        try
        {
            var photoUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/photos";
            var form = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["url"] = imageUrl,
                ["published"] = "false",
                ["access_token"] = pageToken,
            });
            var photoResp = await client.PostAsync(photoUrl, form, ct);
            var photoBody = await photoResp.Content.ReadAsStringAsync(ct);
            if (!photoResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /photos (story prep) failed: {Status} {Body}", photoResp.StatusCode, photoBody);
                return new PublishResult(false, null, null, $"Story photo upload failed ({(int)photoResp.StatusCode}). {photoBody}");
            }
            using var photoDoc = JsonDocument.Parse(photoBody);
            var photoId = photoDoc.RootElement.TryGetProperty("id", out var pId) ? pId.GetString() : null;
            if (string.IsNullOrEmpty(photoId))
                return new PublishResult(false, null, null, "Story photo upload returned no id.");
            var storyUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/photo_stories";
            var storyForm = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["photo_id"] = photoId,
                ["access_token"] = pageToken,
            });
            var storyResp = await client.PostAsync(storyUrl, storyForm, ct);
            var storyBody = await storyResp.Content.ReadAsStringAsync(ct);
            if (!storyResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /photo_stories failed: {Status} {Body}", storyResp.StatusCode, storyBody);
                return new PublishResult(false, null, null, $"Photo Story publish failed ({(int)storyResp.StatusCode}). {storyBody}");
            }
            using var storyDoc = JsonDocument.Parse(storyBody);
            var postId = storyDoc.RootElement.TryGetProperty("post_id", out var postIdEl) ? postIdEl.GetString()
                : storyDoc.RootElement.TryGetProperty("id", out var sidEl) ? sidEl.GetString() : null;
            var permalink = "https://www.facebook.com/" + pageId + "/";
            return new PublishResult(true, postId, permalink);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Facebook photo story publish crashed");
            return new PublishResult(false, null, null, "Story publish crashed: " + ex.Message);
        }
    }

    /// <summary>
    /// Follows the same download, start, transfer and finish sequence as PublishReelAsync, but
    /// against /video_stories, and finish sends only video_id and upload_phase with no description
    /// or state. The returned id is the start step's video_id, and the link is the Page address.
    /// </summary>
    private async Task<PublishResult> PublishVideoStoryAsync(string pageId, string pageToken, string videoUrl, CancellationToken ct)
    {
        var client = _http.CreateClient();
        client.Timeout = TimeSpan.FromMinutes(10);
        try
        {
            byte[] videoBytes;
            string contentType;
            try
            {
                using var dl = await DownloadClient.GetAsync(videoUrl, ct);
                if (!dl.IsSuccessStatusCode)
                {
                    var dlBody = await dl.Content.ReadAsStringAsync(ct);
                    return new PublishResult(false, null, null, $"Could not fetch video from bucket ({(int)dl.StatusCode}). {dlBody}");
                }
                contentType = dl.Content.Headers.ContentType?.MediaType ?? "video/mp4";
                videoBytes = await dl.Content.ReadAsByteArrayAsync(ct);
            }
            catch (Exception ex)
            {
                return new PublishResult(false, null, null, "Could not download video from bucket: " + ex.Message);
            }
            long fileSize = videoBytes.Length;

            var startUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/video_stories";
            var startForm = new FormUrlEncodedContent(new Dictionary<string, string?>
            {
                ["upload_phase"] = "start",
                ["access_token"] = pageToken,
            });
            var startResp = await client.PostAsync(startUrl, startForm, ct);
            var startBody = await startResp.Content.ReadAsStringAsync(ct);
            if (!startResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_stories start failed: {Status} {Body}", startResp.StatusCode, startBody);
                return new PublishResult(false, null, null, $"Video Story start failed ({(int)startResp.StatusCode}). {startBody}");
            }
            using var startDoc = JsonDocument.Parse(startBody);
            var videoId = startDoc.RootElement.TryGetProperty("video_id", out var v) ? v.GetString() : null;
            var uploadUrl = startDoc.RootElement.TryGetProperty("upload_url", out var u) ? u.GetString() : null;
            if (string.IsNullOrEmpty(videoId) || string.IsNullOrEmpty(uploadUrl))
                return new PublishResult(false, null, null, $"Video Story start returned no video_id/upload_url. Body: {startBody}");

            using var transferReq = new HttpRequestMessage(HttpMethod.Post, uploadUrl);
            transferReq.Headers.TryAddWithoutValidation("Authorization", $"OAuth {pageToken}");
            transferReq.Headers.TryAddWithoutValidation("offset", "0");
            transferReq.Headers.TryAddWithoutValidation("file_size", fileSize.ToString());
            transferReq.Content = new ByteArrayContent(videoBytes);
            transferReq.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            var transferResp = await client.SendAsync(transferReq, ct);
            var transferBody = await transferResp.Content.ReadAsStringAsync(ct);
            if (!transferResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_stories transfer failed: {Status} {Body}", transferResp.StatusCode, transferBody);
                return new PublishResult(false, null, null, $"Video Story transfer failed ({(int)transferResp.StatusCode}). {transferBody}");
            }

            var finishUrl = $"https://graph.facebook.com/{GraphVersion}/{pageId}/video_stories";
            var fields = new Dictionary<string, string?>
            {
                ["video_id"] = videoId,
                ["upload_phase"] = "finish",
                ["access_token"] = pageToken,
            };
            var qs = string.Join("&", fields.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            var finishResp = await client.PostAsync(finishUrl + "?" + qs, new StringContent(""), ct);
            var finishBody = await finishResp.Content.ReadAsStringAsync(ct);
            if (!finishResp.IsSuccessStatusCode)
            {
                _log.LogWarning("Facebook /video_stories finish failed: {Status} {Body}", finishResp.StatusCode, finishBody);
                return new PublishResult(false, null, null, $"Video Story finish failed ({(int)finishResp.StatusCode}). {finishBody}");
            }
            var permalink = "https://www.facebook.com/" + pageId + "/";
            return new PublishResult(true, videoId, permalink);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Facebook video story publish crashed");
            return new PublishResult(false, null, null, "Video Story crashed: " + ex.Message);
        }
    }

    private static string? BuildPostUrl(string pageId, string? postId)
    {
        if (string.IsNullOrEmpty(postId)) return null;
        var parts = postId.Split('_');
        if (parts.Length != 2) return "https://www.facebook.com/" + postId;
        return $"https://www.facebook.com/{pageId}/posts/{parts[1]}";
    }

    /// <summary>
    /// Connect callback for DownloadClient. It resolves the host itself, connects to the first
    /// address that IsPublicAddress accepts and throws HttpRequestException when none is public.
    /// Since the socket dials that exact IPAddress, the address checked is the one used, with no
    /// second lookup in between; non-public addresses mixed in with a public one are skipped rather
    /// than rejected.
    /// </summary>
    private static async ValueTask<Stream> ConnectPublicOnlyAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        var host = context.DnsEndPoint.Host;
        var addresses = await Dns.GetHostAddressesAsync(host, ct);
        var target = addresses.FirstOrDefault(IsPublicAddress)
            ?? throw new HttpRequestException($"Host {host} does not resolve to a public address.");
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(new IPEndPoint(target, context.DnsEndPoint.Port), ct);
            // The NetworkStream takes ownership, so disposing it closes the socket; on a failed
            // connect the catch disposes the socket itself before rethrowing.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// True unless the URL's host is, or resolves here to, a loopback, private, link-local or other
    /// non-public address. A host that doesn't resolve here is left to the configured proxy.
    internal static async Task<bool> IsPublicUrlAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // All requires every resolved address to pass, so a single private address among public
        // ones makes the URL non-public.
        try { return (await Dns.GetHostAddressesAsync(uri.DnsSafeHost, ct)).All(IsPublicAddress); }
        catch (SocketException) { return true; }
    }

    private static bool IsPublicAddress(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return false;
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127));
        }
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = address.GetAddressBytes();
            return !(address.Equals(IPAddress.IPv6Any) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                || address.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC);
        }
        return false;
    }

    /// <summary>
    /// Makes up to three attempts, waiting 1 s after the first transient failure and 3 s after the
    /// second. A success, a non-transient error or a failure on the last attempt returns that
    /// response and body. The form fields are read once up front, so for form content each attempt,
    /// the first included, posts its own new FormUrlEncodedContent, and the caller's object is only
    /// read.
    /// </summary>
    private async Task<(HttpResponseMessage response, string body)> PostWithRetryAsync(
        HttpClient client, string url, HttpContent content, string label, CancellationToken ct)
    {
        var formFields = await CloneFormFieldsAsync(content, ct);
        HttpResponseMessage? resp = null;
        string body = "";
        var delays = new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(7) };
        for (int attempt = 0; attempt < delays.Length; attempt++)
        {
            var sendContent = attempt == 0 && formFields is null
                ? content
                : new FormUrlEncodedContent(formFields ?? new List<KeyValuePair<string, string>>());
            resp = await client.PostAsync(url, sendContent, ct);
            body = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode) return (resp, body);
            bool transient = IsTransientGraphError(resp.StatusCode, body);
            if (!transient || attempt == delays.Length - 1)
            {
                if (transient)
                    _log.LogWarning("FB {Label} still failing after {Attempts} retries: {Status} {Body}", label, attempt + 1, resp.StatusCode, body);
                else
                    _log.LogWarning("FB {Label} failed (non-transient): {Status} {Body}", label, resp.StatusCode, body);
                return (resp, body);
            }
            _log.LogInformation("FB {Label} transient {Status}; retrying in {Delay}s (attempt {N}/{Max})", label, resp.StatusCode, delays[attempt].TotalSeconds, attempt + 1, delays.Length);
            // If ct is cancelled during the wait, the last failed response is returned instead of
            // throwing.
            try { await Task.Delay(delays[attempt], ct); }
            catch { return (resp, body); }
        }
        return (resp!, body);
    }

    /// <summary>
    /// Reads a form body back into decoded pairs, turning + into a space before unescaping;
    /// "a=b+c&amp;d=%26" yields (a, "b c") and (d, "&amp;"). Empty segments are skipped, and a
    /// segment with no = gets an empty value. Returns null for any other content type, which
    /// PostWithRetryAsync treats as not clonable.
    /// </summary>
    private static async Task<List<KeyValuePair<string, string>>?> CloneFormFieldsAsync(HttpContent content, CancellationToken ct)
    {
        if (content is not FormUrlEncodedContent) return null;
        var body = await content.ReadAsStringAsync(ct);
        var pairs = new List<KeyValuePair<string, string>>();
        foreach (var pair in body.Split('&'))
        {
            if (string.IsNullOrEmpty(pair)) continue;
            var idx = pair.IndexOf('=');
            if (idx < 0) { pairs.Add(new KeyValuePair<string, string>(Uri.UnescapeDataString(pair.Replace('+', ' ')), "")); continue; }
            pairs.Add(new KeyValuePair<string, string>(
                Uri.UnescapeDataString(pair[..idx].Replace('+', ' ')),
                Uri.UnescapeDataString(pair[(idx + 1)..].Replace('+', ' '))));
        }
        return pairs;
    }

    /// <summary>
    /// Any 5xx is transient whatever the body says. Otherwise the body must be JSON whose
    /// error.code is a number equal to 1, 2, 4 or 17, the throttling and temporary codes that
    /// ExplainFbError describes. So a 400 with code 4 is retried, but a 400 with code 190, a
    /// missing code or an unparsable body returns at once.
    /// </summary>
    private static bool IsTransientGraphError(HttpStatusCode status, string body)
    {
        var code = (int)status;
        if (code >= 500 && code <= 599) return true;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("error", out var err)) return false;
            if (!err.TryGetProperty("code", out var errCodeEl) || errCodeEl.ValueKind != JsonValueKind.Number) return false;
            var graphCode = errCodeEl.GetInt32();
            return graphCode == 1 || graphCode == 2 || graphCode == 4 || graphCode == 17;
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns a Graph error body into a user-facing message for codes 1, 2, 4, 17 and 190, quoting
    /// error.message. Any other code, a body without error, or non-JSON gives null, so callers fall
    /// back to the raw body. A non-numeric code is treated as -1 and also gives null.
    /// </summary>
    private static string? ExplainFbError(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("error", out var err)) return null;
            var graphCode = err.TryGetProperty("code", out var ec) && ec.ValueKind == JsonValueKind.Number ? ec.GetInt32() : -1;
            var msg = err.TryGetProperty("message", out var me) ? me.GetString() : null;
            return graphCode switch
            {
                1 => $"Facebook temporarily throttled this Page (Graph code 1). We retried 3× with backoff and Graph still returned: \"{msg}\". This is per-Page rate limiting from Meta — wait a minute and try again. The same post often succeeds on a sibling Page in the meantime.",
                2 => $"Facebook returned an unexpected server error (Graph code 2) after retries: \"{msg}\". Usually transient; retry shortly.",
                4 => $"Facebook app-level rate limit reached (Graph code 4): \"{msg}\". Wait a few minutes and try again.",
                17 => $"Facebook user-level rate limit reached (Graph code 17): \"{msg}\". Wait a few minutes and try again.",
                190 => $"Facebook access token expired or invalid (Graph code 190): \"{msg}\". Reconnect this Page on the Accounts page.",
                _ => null,
            };
        }
        catch { return null; }
    }
}
