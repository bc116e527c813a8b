/*
 * Publishes feed images, carousels, reels and stories to an Instagram account through the Graph
 * API, using the account's stored, encrypted token. Each public method checks its own inputs and
 * builds a form, then hands PublishContainerAsync a function that creates the media container.
 * That method checks the account row, decrypts the token, runs the container step, waits for the
 * container to finish, publishes it and looks up the permalink. Every Graph call goes through
 * GraphAsync, which turns a non-success response into InvalidOperationException. Such exceptions
 * become failed results with a warning, and any other exception is logged as an error and reported
 * as a crash.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Controllers;
using SocialPosting.Api.Data;

namespace SocialPosting.Api.Services;

public class InstagramPublishService : IInstagramPublishService
{
    private const string GraphVersion = "v21.0";
    /// <summary>
    /// Each window is measured from the start of the step it guards. The status poll may run up to
    /// three minutes in all, and Graph's not-ready error is retried for up to 45 seconds before it
    /// counts as a failure.
    /// </summary>
    private static readonly TimeSpan StatusPollTimeout = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan NotReadyRetryWindow = TimeSpan.FromSeconds(45);

    private readonly AppDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly ITokenEncryption _enc;
    private readonly ILogger<InstagramPublishService> _log;

    public InstagramPublishService(AppDbContext db, IHttpClientFactory http, ITokenEncryption enc, ILogger<InstagramPublishService> log)
    {
        _db = db;
        _http = http;
        _enc = enc;
        _log = log;
    }

    public Task<PublishResult> PublishAsync(Guid accountId, string? caption, IReadOnlyList<string> imageUrls, CancellationToken ct)
    {
        // Blank entries are dropped before counting, so a list of only empty strings fails here
        // without touching the database.
        var urls = imageUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
        if (urls.Count == 0)
            return Task.FromResult(new PublishResult(false, null, null, "Instagram posts require at least one image URL."));

        return PublishContainerAsync(accountId, async (client, igUserId, token) =>
        {
            // One image becomes a single captioned container. Several images become one child
            // container each plus a CAROUSEL parent listing the child ids, so three URLs cost four
            // container calls. Only the parent is waited on and published.
            if (urls.Count == 1)
                return await CreateContainerAsync(client, igUserId, token, new() { ["image_url"] = urls[0], ["caption"] = caption ?? "" }, ct);

            var children = new List<string>();
            foreach (var url in urls)
                children.Add(await CreateContainerAsync(client, igUserId, token, new() { ["image_url"] = url, ["is_carousel_item"] = "true" }, ct));
            return await CreateContainerAsync(client, igUserId, token, new()
            {
                ["media_type"] = "CAROUSEL",
                ["children"] = string.Join(",", children),
                ["caption"] = caption ?? "",
            }, ct);
        }, ct);
    }

    public Task<PublishResult> PublishReelAsync(Guid accountId, string? caption, string videoUrl, string? coverUrl, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["media_type"] = "REELS",
            ["video_url"] = videoUrl,
            ["caption"] = caption ?? "",
            ["share_to_feed"] = "true",
        };
        // The cover is sent only when one is given; otherwise the form has no cover_url field.
        if (!string.IsNullOrWhiteSpace(coverUrl)) form["cover_url"] = coverUrl;
        return PublishContainerAsync(accountId, (client, igUserId, token) => CreateContainerAsync(client, igUserId, token, form, ct), ct);
    }

    public Task<PublishResult> PublishStoryAsync(Guid accountId, string? imageUrl, string? videoUrl, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(imageUrl) && string.IsNullOrWhiteSpace(videoUrl))
            return Task.FromResult(new PublishResult(false, null, null, "Instagram Stories require an image or video URL."));

        var form = new Dictionary<string, string> { ["media_type"] = "STORIES" };
        // When both URLs are given, the video wins. Otherwise the image URL is used, which the
        // check above ensures is non-blank. Stories carry no caption.
        if (!string.IsNullOrWhiteSpace(videoUrl)) form["video_url"] = videoUrl;
        else form["image_url"] = imageUrl!;
        return PublishContainerAsync(accountId, (client, igUserId, token) => CreateContainerAsync(client, igUserId, token, form, ct), ct);
    }

    /// <summary>Account checks, then create container → wait for FINISHED → media_publish → permalink.</summary>
    private async Task<PublishResult> PublishContainerAsync(
        Guid accountId, Func<HttpClient, string, string, Task<string>> createContainer, CancellationToken ct)
    {
        // The checks run in this order, so a missing row, a non-Instagram row and an inactive row
        // each give their own failure before the token is touched. Status must equal "active"
        // exactly.
        var account = await _db.SocialAccounts.FirstOrDefaultAsync(a => a.Id == accountId, ct);
        if (account is null) return new PublishResult(false, null, null, "Account not found.");
        if (account.Platform != "instagram") return new PublishResult(false, null, null, "Account is not an Instagram account.");
        if (account.Status != "active") return new PublishResult(false, null, null, "Account is not active.");

        string token;
        try { token = _enc.Decrypt(account.AccessTokenCipher); }
        catch (Exception ex) { return new PublishResult(false, null, null, $"Could not decrypt Instagram token: {ex.Message}"); }

        // The row's ProviderUserId is the Graph node under which containers are created and
        // published.
        var igUserId = account.ProviderUserId;
        var client = _http.CreateClient();
        try
        {
            var containerId = await createContainer(client, igUserId, token);
            await WaitUntilFinishedAsync(client, containerId, token, ct);
            var mediaId = await MediaPublishAsync(client, igUserId, containerId, token, ct);
            // The media is live once media_publish returns, so success is reported even when the
            // permalink comes back null.
            return new PublishResult(true, mediaId, await TryGetPermalinkAsync(client, mediaId, token, ct));
        }
        catch (InvalidOperationException ex)
        {
            // Graph error responses, an ERROR or EXPIRED container and a poll timeout all arrive
            // here as InvalidOperationException.
            _log.LogWarning("Instagram publish failed for {IgUserId}: {Error}", igUserId, ex.Message);
            return new PublishResult(false, null, null, ex.Message);
        }
        catch (Exception ex)
        {
            // This also catches cancellation during the delays, a missing id in a response and
            // network failures, so the caller gets a failed result instead of an exception.
            _log.LogError(ex, "Instagram publish crashed");
            return new PublishResult(false, null, null, $"Publish crashed: {ex.Message}");
        }
    }

    private static async Task<string> CreateContainerAsync(HttpClient client, string igUserId, string token, Dictionary<string, string> form, CancellationToken ct)
    {
        // A response without an id throws KeyNotFoundException, which PublishContainerAsync
        // reports as a crash.
        using var doc = await GraphAsync(client, HttpMethod.Post, $"{igUserId}/media", form, token, ct);
        return doc.RootElement.GetProperty("id").GetString()!;
    }

    private async Task WaitUntilFinishedAsync(HttpClient client, string containerId, string token, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        while (true)
        {
            string? status = null;
            try
            {
                using var doc = await GraphAsync(client, HttpMethod.Get, $"{containerId}?fields=status_code", null, token, ct);
                // A not-ready error inside the 45-second window leaves status null, so the loop
                // waits and asks again. After the window, or for any other Graph error, the
                // exception leaves this method.
                status = doc.RootElement.TryGetProperty("status_code", out var s) ? s.GetString() : null;
            }
            // A fresh container can answer 100/33 for a while before it becomes queryable.
            catch (InvalidOperationException ex) when (IsNotReady(ex) && DateTime.UtcNow - started < NotReadyRetryWindow) { }

            if (status == "FINISHED") return;
            if (status is "ERROR" or "EXPIRED")
                throw new InvalidOperationException($"Instagram media container {containerId} ended with status {status}.");
            // The timeout is checked after the status, so a FINISHED seen on a late poll still
            // counts. With at least a 2-second pause per round, the loop makes at most about 90
            // polls in the three minutes.
            if (DateTime.UtcNow - started > StatusPollTimeout)
                throw new InvalidOperationException($"Instagram media container {containerId} was not ready after {StatusPollTimeout.TotalMinutes:0} minutes (status {status ?? "unknown"}).");
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    private async Task<string> MediaPublishAsync(HttpClient client, string igUserId, string containerId, string token, CancellationToken ct)
    {
        // This step keeps its own clock, so not-ready errors are retried every 3 seconds for up to
        // 45 seconds after polling has finished. Any other error ends the publish, and each retry
        // posts the same creation_id.
        var started = DateTime.UtcNow;
        while (true)
        {
            try
            {
                using var doc = await GraphAsync(client, HttpMethod.Post, $"{igUserId}/media_publish",
                    new Dictionary<string, string> { ["creation_id"] = containerId }, token, ct);
                return doc.RootElement.GetProperty("id").GetString()!;
            }
            catch (InvalidOperationException ex) when (IsNotReady(ex) && DateTime.UtcNow - started < NotReadyRetryWindow)
            {
                _log.LogInformation("Instagram media_publish got Graph 100/33 for container {ContainerId}; retrying.", containerId);
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
            }
        }
    }

    private async Task<string?> TryGetPermalinkAsync(HttpClient client, string mediaId, string token, CancellationToken ct)
    {
        // The media is already live at this point; a failed lookup only costs the URL.
        try
        {
            using var doc = await GraphAsync(client, HttpMethod.Get, $"{mediaId}?fields=permalink", null, token, ct);
            return doc.RootElement.TryGetProperty("permalink", out var p) ? p.GetString() : null;
        }
        catch (InvalidOperationException ex)
        {
            _log.LogWarning("Instagram permalink lookup failed for {MediaId}: {Error}", mediaId, ex.Message);
            return null;
        }
    }

    /// <summary>GET (query) or POST (form) to the Graph API with the access token; non-2xx throws with the formatted Graph error.</summary>
    private static async Task<JsonDocument> GraphAsync(
        HttpClient client, HttpMethod method, string pathAndQuery, Dictionary<string, string>? form, string token, CancellationToken ct)
    {
        // pathAndQuery may already carry a query, such as "{id}?fields=permalink".
        var url = $"https://graph.facebook.com/{GraphVersion}/{pathAndQuery}";
        HttpResponseMessage resp;
        if (method == HttpMethod.Post)
        {
            // The form is copied before access_token is added, so the caller's dictionary never
            // holds the token, including the reel and story forms that the lambdas capture.
            var fields = new Dictionary<string, string>(form!) { ["access_token"] = token };
            resp = await client.PostAsync(url, new FormUrlEncodedContent(fields), ct);
        }
        else
        {
            // The escaped token joins with & when the path already has a query, giving for example
            // ".../v21.0/{id}?fields=status_code&access_token=...".
            resp = await client.GetAsync(url + (url.Contains('?') ? "&" : "?") + "access_token=" + Uri.EscapeDataString(token), ct);
        }
        var body = await resp.Content.ReadAsStringAsync(ct);
        // IsNotReady recognises only a message that starts with "Graph 100/33:", so the retry
        // logic depends on ExtractGraphError formatting Graph errors that way. The fallback text
        // here never matches it.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException(SocialAccountsController.ExtractGraphError(body) ?? $"Instagram Graph call failed ({(int)resp.StatusCode}). {body}");
        return JsonDocument.Parse(body);
    }

    // Graph 100/33: the object isn't queryable yet (or the token can't see it).
    private static bool IsNotReady(InvalidOperationException ex) => ex.Message.StartsWith("Graph 100/33:");
}
