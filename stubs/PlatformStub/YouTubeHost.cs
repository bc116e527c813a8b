// Stand-in for the YouTube Data API v3 at www.googleapis.com: channels (list mine=true, update),
// channelBanners/insert, multipart/related video uploads, thumbnails/set, playlistItems of the uploads
// playlist, and videos (list by id, update, delete). The caller is the user named by the Google access
// token (GoogleHost.cs); each "google" user of the seed has zero or one channel with its videos.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace PlatformStub;

/// The channels of the "google" seed section (users[].channel), changed in place under the world's lock.
public sealed class YouTubeWorld(JsonObject section)
{
    private IEnumerable<JsonObject> Users => (section["users"] as JsonArray ?? []).OfType<JsonObject>();
    private IEnumerable<JsonObject> Channels => Users.Select(u => u["channel"]).OfType<JsonObject>();

    public JsonObject? ChannelOf(string userId) => Users.FirstOrDefault(u => (string?)u["id"] == userId)?["channel"] as JsonObject;
    public JsonObject? Channel(string? id) => Channels.FirstOrDefault(c => (string?)c["id"] == id);
    public JsonObject? ChannelByUploads(string? playlistId) => Channels.FirstOrDefault(c => Uploads(c) == playlistId);

    public (JsonObject Channel, JsonObject Video)? Video(string? id)
    {
        foreach (var c in Channels)
            if (Videos(c).OfType<JsonObject>().FirstOrDefault(v => (string?)v["id"] == id) is { } video) return (c, video);
        return null;
    }

    public static JsonArray Videos(JsonObject channel) => channel["videos"] as JsonArray ?? (JsonArray)(channel["videos"] = new JsonArray());
    public static string Uploads(JsonObject channel) => "UU" + ((string)channel["id"]!)[2..];
}

public sealed class YouTubeHost(World world) : IPlatformHost
{
    private readonly YouTubeWorld _yt = new(world.Section("google"));

    public void Map(IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("").RequireHost("www.googleapis.com");

        g.MapGet("/youtube/v3/channels", (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            lock (world.Gate)
            {
                // Query filters such as mine, id or forHandle are not read, so every list call
                // gets the caller's own channel or none. YouTube filters by whichever parameter is
                // given.
                var ch = _yt.ChannelOf(user);
                var res = new JsonObject
                {
                    ["kind"] = "youtube#channelListResponse",
                    ["pageInfo"] = new JsonObject { ["totalResults"] = ch is null ? 0 : 1, ["resultsPerPage"] = 5 },
                };
                if (ch is not null) res["items"] = new JsonArray(RenderChannel(ch, Parts(ctx)));
                return Results.Json(res);
            }
        });

        g.MapPut("/youtube/v3/channels", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            if (await ReadJson(ctx) is not { } body) return Error(400, "parseError", "Parse Error");
            var parts = Parts(ctx);
            lock (world.Gate)
            {
                var ch = _yt.Channel((string?)body["id"]);
                if (ch is null) return Error(404, "channelNotFound", "The channel specified in the id parameter cannot be found.");
                if (ch != _yt.ChannelOf(user))
                    return Error(403, "channelForbidden", "The channel identified in the request does not support the request or the request is not properly authorized.");
                if (parts.Contains("snippet") && body["snippet"] is JsonObject s)
                    foreach (var key in new[] { "title", "description" })
                        if (s[key] is JsonValue value) ch["snippet"]![key] = value.DeepClone();
                if (parts.Contains("brandingSettings") && body["brandingSettings"] is JsonObject b)
                {
                    var stored = ch["brandingSettings"] as JsonObject ?? (JsonObject)(ch["brandingSettings"] = new JsonObject());
                    if (b["channel"] is JsonObject c) stored["channel"] = new JsonObject { ["country"] = c["country"]?.DeepClone() };
                    if (b["image"] is JsonObject image) stored["image"] = image.DeepClone();
                }
                return Results.Json(RenderChannel(ch, parts));
            }
        });

        g.MapPost("/upload/youtube/v3/channelBanners/insert", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            var bytes = await ReadBytes(ctx.Request);
            if (bytes.Length == 0) return Error(400, "mediaBodyRequired", "The request does not include the image content.");
            // Only the minimum size is checked, so a 3000x1200 image passes here. YouTube, as the
            // message says, also requires a 16:9 aspect ratio.
            if (ImageSize(bytes) is not var (w, h) || w < 2048 || h < 1152)
                return Error(400, "invalidImage", "The banner image must have a 16:9 aspect ratio and be at least 2048x1152 pixels.");
            lock (world.Gate)
            {
                if (_yt.ChannelOf(user) is not { } ch) return NoChannel();
                var url = $"https://yt3.googleusercontent.com/banner-{NewVideoId()}";
                var banners = ch["banners"] as JsonArray ?? (JsonArray)(ch["banners"] = new JsonArray());
                banners.Add(new JsonObject { ["url"] = url, ["size"] = bytes.Length, ["mimeType"] = ctx.Request.ContentType });
                return Results.Json(new { kind = "youtube#channelBannerResource", url });
            }
        });

        g.MapPost("/upload/youtube/v3/videos", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            var type = MediaTypeHeaderValue.TryParse(ctx.Request.ContentType, out var t) ? t : null;
            var boundary = HeaderUtilities.RemoveQuotes(type?.Boundary ?? default).Value;
            // Only uploadType multipart is handled. A simple media upload or a resumable upload
            // session, both accepted by YouTube on this path, gets mediaBodyRequired here.
            if (type?.MediaType != "multipart/related" || string.IsNullOrEmpty(boundary))
                return Error(400, "mediaBodyRequired", "The request does not include the video content.");

            // multipart/related: the JSON metadata, then the media bytes.
            var reader = new MultipartReader(boundary, ctx.Request.Body);
            JsonObject? meta;
            try
            {
                var first = await reader.ReadNextSectionAsync();
                meta = first is null ? null : JsonNode.Parse(await new StreamReader(first.Body).ReadToEndAsync()) as JsonObject;
            }
            catch (JsonException) { meta = null; }
            if (meta is null) return Error(400, "parseError", "Parse Error");
            var media = await reader.ReadNextSectionAsync();
            using var bytes = new MemoryStream();
            if (media is not null) await media.Body.CopyToAsync(bytes);
            if (bytes.Length == 0) return Error(400, "mediaBodyRequired", "The request does not include the video content.");

            lock (world.Gate)
            {
                if (_yt.ChannelOf(user) is not { } ch) return NoChannel();
                var snippet = meta["snippet"]?.DeepClone() as JsonObject ?? new JsonObject();
                snippet["publishedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                var status = meta["status"]?.DeepClone() as JsonObject ?? new JsonObject();
                // The video is marked uploaded and listed at once. YouTube moves uploadStatus on
                // to processed only after its own processing finishes.
                status["uploadStatus"] = "uploaded";
                status["privacyStatus"] ??= "public";
                var video = new JsonObject
                {
                    ["id"] = NewVideoId(),
                    ["snippet"] = snippet,
                    ["status"] = status,
                    ["statistics"] = new JsonObject { ["viewCount"] = 0, ["likeCount"] = 0, ["commentCount"] = 0 },
                    ["fileDetails"] = new JsonObject { ["fileSize"] = bytes.Length, ["mimeType"] = media!.ContentType },
                };
                YouTubeWorld.Videos(ch).Insert(0, video);
                return Results.Json(RenderVideo(ch, video, Parts(ctx)));
            }
        });

        g.MapPost("/upload/youtube/v3/thumbnails/set", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            var bytes = await ReadBytes(ctx.Request);
            if (bytes.Length == 0) return Error(400, "mediaBodyRequired", "The request does not include the image content.");
            // Any readable PNG or JPEG is accepted, whatever its byte size. YouTube limits a
            // custom thumbnail to 2 MB.
            if (ImageSize(bytes) is null) return Error(400, "invalidImage", "The provided image content is invalid.");
            lock (world.Gate)
            {
                if (_yt.Video(ctx.Request.Query["videoId"]) is not var (ch, video))
                    return Error(404, "videoNotFound", "The video that you are trying to update cannot be found.");
                if (ch != _yt.ChannelOf(user))
                    return Error(403, "forbidden", "The thumbnail can't be set for the specified video. The request might not be properly authorized.");
                if (ch["verified"]?.GetValue<bool>() != true)
                    return Error(403, "forbidden", "The authenticated user doesn't have permissions to upload and set custom video thumbnails.");
                video["customThumbnail"] = new JsonObject { ["size"] = bytes.Length, ["mimeType"] = ctx.Request.ContentType };
                return Results.Json(new JsonObject { ["kind"] = "youtube#thumbnailSetResponse", ["items"] = new JsonArray(VideoThumbnails(video)) });
            }
        });

        g.MapGet("/youtube/v3/playlistItems", (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            var max = int.TryParse(ctx.Request.Query["maxResults"], out var m) ? Math.Clamp(m, 0, 50) : 5;
            var parts = Parts(ctx);
            lock (world.Gate)
            {
                var ch = _yt.ChannelByUploads(ctx.Request.Query["playlistId"]);
                if (ch is null) return Error(404, "playlistNotFound", "The playlist identified with the request's playlistId parameter cannot be found.");
                var videos = Visible(ch, user, YouTubeWorld.Videos(ch).OfType<JsonObject>())
                    .OrderByDescending(v => (string?)v["snippet"]?["publishedAt"], StringComparer.Ordinal).ToList();
                // Only the first page is ever returned. pageToken is ignored and no nextPageToken
                // is sent, whereas YouTube pages through the whole playlist.
                var items = new JsonArray(videos.Take(max).Select(v =>
                {
                    var item = new JsonObject { ["kind"] = "youtube#playlistItem", ["id"] = $"{YouTubeWorld.Uploads(ch)}.{v["id"]}" };
                    if (parts.Contains("contentDetails"))
                        item["contentDetails"] = new JsonObject { ["videoId"] = (string?)v["id"], ["videoPublishedAt"] = v["snippet"]?["publishedAt"]?.DeepClone() };
                    return (JsonNode)item;
                }).ToArray());
                return Results.Json(new JsonObject
                {
                    ["kind"] = "youtube#playlistItemListResponse",
                    ["items"] = items,
                    ["pageInfo"] = new JsonObject { ["totalResults"] = videos.Count, ["resultsPerPage"] = max },
                });
            }
        });

        g.MapGet("/youtube/v3/videos", (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            var ids = ctx.Request.Query["id"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var parts = Parts(ctx);
            lock (world.Gate)
            {
                var items = new JsonArray(ids.Select(id => _yt.Video(id)).OfType<(JsonObject Channel, JsonObject Video)>()
                    .Where(x => Visible(x.Channel, user, [x.Video]).Any())
                    .Select(x => (JsonNode)RenderVideo(x.Channel, x.Video, parts)).ToArray());
                return Results.Json(new JsonObject
                {
                    ["kind"] = "youtube#videoListResponse",
                    ["items"] = items,
                    ["pageInfo"] = new JsonObject { ["totalResults"] = items.Count, ["resultsPerPage"] = items.Count },
                });
            }
        });

        g.MapPut("/youtube/v3/videos", async (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            if (await ReadJson(ctx) is not { } body) return Error(400, "parseError", "Parse Error");
            var parts = Parts(ctx);
            lock (world.Gate)
            {
                if (_yt.Video((string?)body["id"]) is not var (ch, video))
                    return Error(404, "videoNotFound", "The video that you are trying to update cannot be found.");
                if (ch != _yt.ChannelOf(user))
                    return Error(403, "forbidden", "The video that you are trying to update cannot be updated. The request might not be properly authorized.");
                // snippet.title and snippet.categoryId are not required here, and leaving them out
                // clears them. YouTube rejects a snippet update that omits either one.
                if (parts.Contains("snippet") && body["snippet"] is JsonObject s)
                {
                    var snippet = (JsonObject)video["snippet"]!;
                    foreach (var key in new[] { "title", "description", "categoryId", "tags" })
                        if (s[key] is { } value) snippet[key] = value.DeepClone();
                        else snippet.Remove(key);   // a full replace: what is left out is cleared
                }
                if (parts.Contains("status") && body["status"]?["privacyStatus"] is JsonValue privacy)
                    video["status"]!["privacyStatus"] = privacy.DeepClone();
                return Results.Json(RenderVideo(ch, video, parts));
            }
        });

        g.MapDelete("/youtube/v3/videos", (HttpContext ctx) =>
        {
            if (Caller(ctx) is not { } user) return Unauthorized();
            lock (world.Gate)
            {
                if (_yt.Video(ctx.Request.Query["id"]) is not var (ch, video))
                    return Error(404, "videoNotFound", "The video that you are trying to delete cannot be found.");
                if (ch != _yt.ChannelOf(user))
                    return Error(403, "forbidden", "The video that you are trying to delete cannot be deleted. The request might not be properly authorized.");
                YouTubeWorld.Videos(ch).Remove(video);
                return Results.NoContent();
            }
        });
    }

    private string? Caller(HttpContext ctx) => world.SignIn("google").Find(ctx.Request.Headers.Authorization.ToString())?.UserId;

    private static HashSet<string> Parts(HttpContext ctx) =>
        ctx.Request.Query["part"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

    /// Private videos are seen by their channel's owner only.
    private IEnumerable<JsonObject> Visible(JsonObject channel, string user, IEnumerable<JsonObject> videos) =>
        videos.Where(v => (string?)v["status"]?["privacyStatus"] != "private" || channel == _yt.ChannelOf(user));

    private static JsonObject RenderChannel(JsonObject ch, HashSet<string> parts)
    {
        var id = (string)ch["id"]!;
        var snippet = (JsonObject)ch["snippet"]!;
        var branding = ch["brandingSettings"] as JsonObject;
        var country = branding?["channel"]?["country"];
        var videos = YouTubeWorld.Videos(ch).OfType<JsonObject>().ToList();
        var o = new JsonObject { ["kind"] = "youtube#channel", ["id"] = id };
        if (parts.Contains("snippet"))
        {
            var s = (JsonObject)snippet.DeepClone();
            s["thumbnails"] = Thumbnails(("default", $"https://yt3.ggpht.com/{id}=s88-c-k", 88, 88),
                ("medium", $"https://yt3.ggpht.com/{id}=s240-c-k", 240, 240), ("high", $"https://yt3.ggpht.com/{id}=s800-c-k", 800, 800));
            s["country"] = country?.DeepClone();
            o["snippet"] = s;
        }
        if (parts.Contains("brandingSettings"))
            o["brandingSettings"] = new JsonObject
            {
                ["channel"] = new JsonObject { ["title"] = snippet["title"]?.DeepClone(), ["description"] = snippet["description"]?.DeepClone(), ["country"] = country?.DeepClone() },
                ["image"] = branding?["image"]?.DeepClone(),
            };
        if (parts.Contains("contentDetails"))
            o["contentDetails"] = new JsonObject { ["relatedPlaylists"] = new JsonObject { ["likes"] = "", ["uploads"] = YouTubeWorld.Uploads(ch) } };
        if (parts.Contains("statistics"))
            o["statistics"] = new JsonObject
            {
                ["viewCount"] = videos.Sum(v => Count(v, "viewCount")).ToString(),
                ["subscriberCount"] = ch["statistics"]?["subscriberCount"]?.ToString() ?? "0",
                ["hiddenSubscriberCount"] = false,
                ["videoCount"] = videos.Count.ToString(),
            };
        return o;
    }

    private static JsonObject RenderVideo(JsonObject ch, JsonObject v, HashSet<string> parts)
    {
        var o = new JsonObject { ["kind"] = "youtube#video", ["id"] = (string?)v["id"] };
        if (parts.Contains("snippet"))
        {
            var s = (JsonObject)v["snippet"]!.DeepClone();
            s["channelId"] = (string?)ch["id"];
            s["channelTitle"] = ch["snippet"]?["title"]?.DeepClone();
            s["thumbnails"] = VideoThumbnails(v);
            s["liveBroadcastContent"] = "none";
            o["snippet"] = s;
        }
        if (parts.Contains("status")) o["status"] = v["status"]?.DeepClone();
        if (parts.Contains("statistics"))
            o["statistics"] = new JsonObject
            {
                ["viewCount"] = Count(v, "viewCount").ToString(),
                ["likeCount"] = Count(v, "likeCount").ToString(),
                ["favoriteCount"] = "0",
                ["commentCount"] = Count(v, "commentCount").ToString(),
            };
        return o;
    }

    private static long Count(JsonObject video, string name) => long.TryParse(video["statistics"]?[name]?.ToString(), out var n) ? n : 0;

    /// The default thumbnails until a custom one is set with thumbnails/set.
    private static JsonObject VideoThumbnails(JsonObject v)
    {
        var (id, custom) = ((string?)v["id"], v["customThumbnail"] is null ? "" : "_custom_1");
        return Thumbnails(("default", $"https://i.ytimg.com/vi/{id}/default{custom}.jpg", 120, 90),
            ("medium", $"https://i.ytimg.com/vi/{id}/mqdefault{custom}.jpg", 320, 180), ("high", $"https://i.ytimg.com/vi/{id}/hqdefault{custom}.jpg", 480, 360));
    }

    private static JsonObject Thumbnails(params (string Name, string Url, int Width, int Height)[] sizes)
    {
        var o = new JsonObject();
        foreach (var (name, url, width, height) in sizes) o[name] = new JsonObject { ["url"] = url, ["width"] = width, ["height"] = height };
        return o;
    }

    /// Width and height of a PNG or JPEG; null for anything else.
    private static (int W, int H)? ImageSize(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        for (var i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + ((b[i + 2] << 8) | b[i + 3]))
        {
            var marker = b[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
        }
        return null;
    }

    private static string NewVideoId() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(8)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static async Task<byte[]> ReadBytes(HttpRequest req)
    {
        using var ms = new MemoryStream();
        await req.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    private static async Task<JsonObject?> ReadJson(HttpContext ctx)
    {
        try { return JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// Google's error envelope.
    private static IResult Error(int code, string reason, string message, string domain = "youtube.api") =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, domain, reason } } } }, statusCode: code);

    private static IResult Unauthorized() => Results.Json(new
    {
        error = new
        {
            code = 401,
            message = "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.",
            errors = new[] { new { message = "Invalid Credentials", domain = "global", reason = "authError", location = "Authorization", locationType = "header" } },
            status = "UNAUTHENTICATED",
        },
    }, statusCode: 401);

    private static IResult NoChannel() => Error(401, "youtubeSignupRequired", "Unauthorized", "youtube.header");
}
