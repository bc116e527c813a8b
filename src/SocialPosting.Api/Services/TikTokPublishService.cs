/*
 * Publishes videos and photo sets to TikTok using the decrypted token of a stored TikTok account.
 * Both public methods start with LoadTokenAsync, which turns a missing, wrong-platform, inactive
 * or undecryptable account into a failed result, and then send an init request through InitAsync.
 * A video is downloaded here in full and sent in a single PUT to the upload URL from the init
 * reply. Photos are passed as URLs for TikTok to pull. Success carries TikTok's publish_id and no
 * post URL, and exceptions raised after the token is loaded are logged and returned as failed
 * results.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;

namespace SocialPosting.Api.Services;

public class TikTokPublishService : ITikTokPublishService
{
    private const string Api = "https://open.tiktokapis.com/v2/post/publish";

    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger<TikTokPublishService> _log;

    public TikTokPublishService(AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<TikTokPublishService> log)
    {
        _db = db;
        _http = http;
        _enc = enc;
        _log = log;
    }

    public async Task<PublishResult> PublishVideoAsync(Guid accountId, string caption, string videoUrl, bool directPost, CancellationToken ct)
    {
        var (token, error) = await LoadTokenAsync(accountId, ct);
        if (error is not null) return error;

        var client = _http.CreateClient();
        // The ten-minute timeout covers the download, the init request and the upload, which all
        // use this client.
        client.Timeout = TimeSpan.FromMinutes(10);
        try
        {
            byte[] video;
            string contentType;
            // The whole file is held in memory, and its byte count sets every size field below.
            using (var dl = await client.GetAsync(videoUrl, ct))
            {
                if (!dl.IsSuccessStatusCode)
                    return new PublishResult(false, null, null, $"Could not fetch video ({(int)dl.StatusCode}) from {videoUrl}.");
                // The download's media type, or video/mp4 when the response sends none, is also
                // used as the upload's Content-Type.
                contentType = dl.Content.Headers.ContentType?.MediaType ?? "video/mp4";
                video = await dl.Content.ReadAsByteArrayAsync(ct);
            }

            // The video goes up as one chunk. A 5,000,000-byte file sends video_size and
            // chunk_size of 5000000 with total_chunk_count 1, and the PUT below carries
            // Content-Range bytes 0-4999999/5000000.
            var sourceInfo = new { source = "FILE_UPLOAD", video_size = video.Length, chunk_size = video.Length, total_chunk_count = 1 };
            // A direct post goes to video/init with the caption as title and SELF_ONLY privacy.
            // Otherwise the inbox endpoint gets only the source details.
            object payload = directPost
                ? new { source_info = sourceInfo, post_info = new { title = caption, privacy_level = "SELF_ONLY" } }
                : new { source_info = sourceInfo };
            var (data, initError) = await InitAsync(client, directPost ? $"{Api}/video/init/" : $"{Api}/inbox/video/init/", token, payload, ct);
            if (initError is not null) return new PublishResult(false, null, null, initError);
            // A reply without publish_id or upload_url throws here and ends in the crash result.
            var publishId = data.GetProperty("publish_id").GetString();
            var uploadUrl = data.GetProperty("upload_url").GetString();

            using var put = new HttpRequestMessage(HttpMethod.Put, uploadUrl);
            put.Content = new ByteArrayContent(video);
            put.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            put.Content.Headers.ContentRange = new ContentRangeHeaderValue(0, video.Length - 1, video.Length);
            var putResp = await client.SendAsync(put, ct);
            if (!putResp.IsSuccessStatusCode)
            {
                var putBody = await putResp.Content.ReadAsStringAsync(ct);
                _log.LogWarning("TikTok video upload failed: {Status} {Body}", putResp.StatusCode, putBody);
                return new PublishResult(false, null, null, $"TikTok video upload failed ({(int)putResp.StatusCode}). {putBody}");
            }
            return new PublishResult(true, publishId, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "TikTok video publish crashed");
            return new PublishResult(false, null, null, $"Publish crashed: {ex.Message}");
        }
    }

    public async Task<PublishResult> PublishPhotosAsync(Guid accountId, string caption, IReadOnlyList<string> imageUrls, bool directPost, CancellationToken ct)
    {
        var (token, error) = await LoadTokenAsync(accountId, ct);
        if (error is not null) return error;
        // Blank URLs are dropped only after the account checks, so account failures are reported
        // first.
        var urls = imageUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0) return new PublishResult(false, null, null, "TikTok photo posts require at least one image URL.");

        var client = _http.CreateClient();
        // This client keeps the default timeout, since TikTok fetches the images itself.
        try
        {
            // The first image is the cover, privacy is SELF_ONLY in both modes, and post_mode
            // chooses between DIRECT_POST and MEDIA_UPLOAD.
            var payload = new
            {
                post_info = new { title = caption, privacy_level = "SELF_ONLY" },
                source_info = new { source = "PULL_FROM_URL", photo_images = urls, photo_cover_index = 0 },
                post_mode = directPost ? "DIRECT_POST" : "MEDIA_UPLOAD",
                media_type = "PHOTO",
            };
            var (data, initError) = await InitAsync(client, $"{Api}/content/init/", token, payload, ct);
            if (initError is not null) return new PublishResult(false, null, null, initError);
            return new PublishResult(true, data.GetProperty("publish_id").GetString(), null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "TikTok photo publish crashed");
            return new PublishResult(false, null, null, $"Publish crashed: {ex.Message}");
        }
    }

    /// <summary>
    /// On failure the token is an empty string, and both callers return the error before using it.
    /// </summary>
    private async Task<(string token, PublishResult? error)> LoadTokenAsync(Guid accountId, CancellationToken ct)
    {
        var account = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return ("", new PublishResult(false, null, null, "Account not found."));
        if (account.Platform != "tiktok") return ("", new PublishResult(false, null, null, "Account is not a TikTok account."));
        if (account.Status != "active") return ("", new PublishResult(false, null, null, "Account is not active."));
        try { return (_enc.Decrypt(account.AccessTokenCipher), null); }
        catch (Exception ex) { return ("", new PublishResult(false, null, null, $"Could not decrypt TikTok token: {ex.Message}")); }
    }

    /// <summary>POST a JSON init request; returns its "data", or the error when error.code isn't "ok".</summary>
    private async Task<(JsonElement data, string? error)> InitAsync(HttpClient client, string url, string token, object payload, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        var resp = await client.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        using var doc = JsonDocument.Parse(body);
        // With no error object, err stays a default element whose kind is Undefined, so code is
        // null and the reply counts as a failure.
        var err = doc.RootElement.TryGetProperty("error", out var e) ? e : default;
        var code = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("code", out var c) ? c.GetString() : null;
        // The HTTP status is not consulted; only error.code equal to "ok" counts as success.
        if (code != "ok")
        {
            // For example, an error object with code "x" and no message gives "TikTok x: "
            // followed by the whole body.
            var message = err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m) ? m.GetString() : body;
            _log.LogWarning("TikTok init failed: {Status} {Body}", resp.StatusCode, body);
            return (default, $"TikTok {code}: {message}");
        }
        // Clone copies the data out of the document, which is disposed when this method returns.
        // Without it, the caller would read from a disposed document.
        return (doc.RootElement.GetProperty("data").Clone(), null);
    }
}
