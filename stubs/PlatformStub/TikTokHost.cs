// Stand-in for TikTok Login Kit and the TikTok v2 API that Back end calls: www.tiktok.com (v2/auth/authorize/),
// open.tiktokapis.com (v2/oauth/token/, v2/user/info/, v2/video/list/, v2/video/delete/, and the Content Posting
// calls v2/post/publish/video/init/, inbox/video/init/, content/init/) and open-upload.tiktokapis.com (the upload
// URL that a FILE_UPLOAD init hands out, PUT with Content-Range). Users and their videos come from the seed's
// "tiktok" section; sign-in and tokens are world.SignIn("tiktok").
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PlatformStub;

public sealed class TikTokHost(World world) : IPlatformHost
{
    private const string ClientKey = "dev-tiktok-app", ClientSecret = "dev-tiktok-secret";
    private static readonly string[] VideoTypes = ["video/mp4", "video/quicktime", "video/webm"];
    private static readonly string[] PrivacyLevels = ["PUBLIC_TO_EVERYONE", "MUTUAL_FOLLOW_FRIENDS", "FOLLOWER_OF_CREATOR", "SELF_ONLY"];

    /// A post started by an init call: a video waiting for its bytes, or photos; Status says where it ended.
    private sealed class Publish
    {
        public required string Owner, Mode, Title;
        public long VideoSize, Received;
        public string? UploadToken, CoverUrl;
        public string Status = "PROCESSING_UPLOAD";
    }

    private readonly SignIn _signIn = world.SignIn("tiktok");
    private readonly List<(string Owner, JsonObject Video)> _videos = Seeded(world);
    private readonly Dictionary<string, Publish> _publishes = new();      // by publish_id
    private readonly Dictionary<string, string> _uploads = new();         // upload_id -> publish_id

    private static List<(string, JsonObject)> Seeded(World world) =>
        (world.Section("tiktok")["users"] as JsonArray ?? []).OfType<JsonObject>()
            .SelectMany(u => (u["videos"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(v => ((string)u["id"]!, (JsonObject)v.DeepClone())))
            .ToList();

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/v2/auth/authorize/", (HttpRequest req) => req.Query["client_key"] == ClientKey
                ? _signIn.Authorize(req)
                : Results.BadRequest("client_key is not a registered app."))
            .RequireHost("www.tiktok.com");

        var api = app.MapGroup("/v2").RequireHost("open.tiktokapis.com");
        api.MapPost("/oauth/token/", Token);
        api.MapGet("/user/info/", UserInfo);
        api.MapPost("/video/list/", VideoList);
        api.MapPost("/video/delete/", VideoDelete);
        api.MapPost("/post/publish/video/init/", (HttpRequest req) => VideoInit(req, "DIRECT_POST"));
        api.MapPost("/post/publish/inbox/video/init/", (HttpRequest req) => VideoInit(req, "MEDIA_UPLOAD"));
        api.MapPost("/post/publish/content/init/", ContentInit);

        app.MapPut("/video/", Upload).RequireHost("open-upload.tiktokapis.com");
    }

    private async Task<IResult> Token(HttpRequest req)
    {
        var f = await req.ReadFormAsync();
        if (f["client_key"] != ClientKey || f["client_secret"] != ClientSecret)
            return OAuthError(401, "invalid_client", "Client key or secret is incorrect.");
        // Only the authorization_code grant is accepted here. TikTok's token endpoint also takes
        // grant_type refresh_token, which this stub answers with unsupported_grant_type.
        if (f["grant_type"] != "authorization_code")
            return OAuthError(400, "unsupported_grant_type", "The grant type is not supported.");
        var grant = _signIn.Redeem(f["code"], f["redirect_uri"], f["code_verifier"], out var error);
        if (grant is null) return OAuthError(400, "invalid_grant", error);
        return Results.Json(new
        {
            access_token = grant.AccessToken, expires_in = grant.ExpiresIn, open_id = grant.UserId,
            refresh_expires_in = 31536000, refresh_token = grant.RefreshToken, scope = grant.Scope, token_type = "Bearer",
        });
    }

    private IResult UserInfo(HttpRequest req)
    {
        var user = Caller(req);
        if (user is null) return InvalidToken();
        var fields = Fields(req);
        if (fields.Length == 0) return Error(400, "invalid_params", "fields is required.");
        var profile = new JsonObject();
        foreach (var field in fields)
        {
            var value = field == "open_id" ? user["id"] : user[field];
            // Only these four profile fields are ever returned. TikTok's user info also serves
            // fields such as bio_description and follower_count, which are dropped here without an
            // error.
            if (value is not null && field is "open_id" or "union_id" or "display_name" or "avatar_url")
                profile[field] = value.DeepClone();
        }
        return Ok(new JsonObject { ["user"] = profile });
    }

    private async Task<IResult> VideoList(HttpRequest req)
    {
        var user = Caller(req);
        if (user is null) return InvalidToken();
        var fields = Fields(req);
        if (fields.Length == 0) return Error(400, "invalid_params", "fields is required.");
        var body = await Body(req);
        // The cursor in the request body is never read, so every call returns the newest max_count
        // videos. TikTok continues paging from the cursor it is given.
        var max = (int?)body?["max_count"] ?? 10;
        if (max is < 1 or > 20) return Error(400, "invalid_params", "max_count must be between 1 and 20.");
        lock (world.Gate)
        {
            var mine = Enumerable.Reverse(_videos).Where(v => v.Owner == (string)user["id"]!)
                .Select(v => v.Video).OrderByDescending(v => (long?)v["create_time"] ?? 0).ToList();
            var page = new JsonArray();
            foreach (var video in mine.Take(max))
            {
                var o = new JsonObject();
                foreach (var field in fields)
                    if (video[field] is { } value) o[field] = value.DeepClone();
                page.Add(o);
            }
            var last = mine.Take(max).LastOrDefault();
            return Ok(new JsonObject
            {
                ["videos"] = page,
                ["cursor"] = last is null ? 0 : ((long?)last["create_time"] ?? 0) * 1000,
                ["has_more"] = mine.Count > max,
            });
        }
    }

    private async Task<IResult> VideoDelete(HttpRequest req)
    {
        var user = Caller(req);
        if (user is null) return InvalidToken();
        var id = (string?)(await Body(req))?["video_id"];
        lock (world.Gate)
        {
            var n = _videos.RemoveAll(v => v.Owner == (string)user["id"]! && (string?)v.Video["id"] == id);
            return n == 0 ? Error(400, "invalid_params", $"Video {id} was not found for this user.") : Ok(new JsonObject());
        }
    }

    /// Direct post (video/init/) or inbox upload (inbox/video/init/) of a FILE_UPLOAD video: hands out an upload URL.
    private async Task<IResult> VideoInit(HttpRequest req, string mode)
    {
        var user = Caller(req);
        if (user is null) return InvalidToken();
        var body = await Body(req);
        var source = body?["source_info"] as JsonObject;
        var post = body?["post_info"] as JsonObject;
        // Only FILE_UPLOAD is taken. TikTok's video init also accepts PULL_FROM_URL with a
        // video_url.
        if ((string?)source?["source"] != "FILE_UPLOAD")
            return Error(400, "invalid_params", "source_info.source must be FILE_UPLOAD.");
        long size = (long?)source!["video_size"] ?? 0, chunk = (long?)source["chunk_size"] ?? 0, chunks = (long?)source["total_chunk_count"] ?? 0;
        // Any chunk_size from 1 byte up to video_size passes if total_chunk_count equals
        // video_size / chunk_size rounded down. For example, 10 bytes in chunks of 3 needs a count
        // of 3. TikTok also bounds chunk_size in megabytes, which is not checked here.
        if (size <= 0 || chunk <= 0 || chunk > size || chunks != size / chunk)
            return Error(400, "invalid_params", "video_size, chunk_size and total_chunk_count do not agree.");
        if (mode == "DIRECT_POST" && !PrivacyLevels.Contains((string?)post?["privacy_level"]))
            return Error(400, "invalid_params", "post_info.privacy_level is required for a direct post.");

        string publishId = "v_pub_file~v2-1." + world.NewId(), uploadId = world.NewId(), token = Hex(16);
        lock (world.Gate)
        {
            _publishes[publishId] = new Publish { Owner = (string)user["id"]!, Mode = mode, Title = (string?)post?["title"] ?? "", VideoSize = size, UploadToken = token };
            _uploads[uploadId] = publishId;
        }
        return Ok(new JsonObject
        {
            ["publish_id"] = publishId,
            ["upload_url"] = $"https://open-upload.tiktokapis.com/video/?upload_id={uploadId}&upload_token={token}",
        });
    }

    /// The bytes of a FILE_UPLOAD video, one Content-Range at a time; the last one completes the post.
    private async Task<IResult> Upload(HttpRequest req)
    {
        Publish? p;
        lock (world.Gate)
            p = _uploads.TryGetValue(req.Query["upload_id"].ToString(), out var pid) ? _publishes[pid] : null;
        if (p is null || p.UploadToken != req.Query["upload_token"])
            return Error(404, "invalid_params", "The upload URL is unknown or expired.");
        if (!VideoTypes.Contains(req.ContentType?.Split(';')[0].Trim()))
            return Error(400, "invalid_file_upload", $"Content-Type {req.ContentType} is not a supported video type.");
        var range = Regex.Match(req.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
        using var buffer = new MemoryStream();
        await req.Body.CopyToAsync(buffer);
        if (!range.Success)
            return Error(400, "invalid_params", "Content-Range must be 'bytes first-last/total'.");
        long first = long.Parse(range.Groups[1].Value), last = long.Parse(range.Groups[2].Value), total = long.Parse(range.Groups[3].Value);
        lock (world.Gate)
        {
            if (total != p.VideoSize || first != p.Received || last - first + 1 != buffer.Length)
                return Error(400, "invalid_file_upload", $"Content-Range {first}-{last}/{total} does not match the {buffer.Length} bytes sent or the declared video_size {p.VideoSize}.");
            p.Received += buffer.Length;
            if (p.Received < p.VideoSize) return Results.StatusCode(206);
            Complete(p);
        }
        return Results.StatusCode(201);
    }

    /// Photos by PULL_FROM_URL: each URL is pulled from its media bucket when the post is made.
    private async Task<IResult> ContentInit(HttpRequest req)
    {
        var user = Caller(req);
        if (user is null) return InvalidToken();
        var body = await Body(req);
        var source = body?["source_info"] as JsonObject;
        var mode = (string?)body?["post_mode"];
        if ((string?)body?["media_type"] != "PHOTO") return Error(400, "invalid_params", "media_type must be PHOTO.");
        if (mode is not ("DIRECT_POST" or "MEDIA_UPLOAD")) return Error(400, "invalid_params", "post_mode must be DIRECT_POST or MEDIA_UPLOAD.");
        if ((string?)source?["source"] != "PULL_FROM_URL") return Error(400, "invalid_params", "source_info.source must be PULL_FROM_URL for photos.");
        var urls = (source!["photo_images"] as JsonArray ?? []).Select(u => (string?)u ?? "").ToList();
        var cover = (int?)source["photo_cover_index"] ?? 0;
        if (urls.Count is < 1 or > 35 || cover < 0 || cover >= urls.Count)
            return Error(400, "invalid_params", "photo_images needs 1 to 35 URLs and photo_cover_index one of them.");
        var post = body!["post_info"] as JsonObject;
        if (mode == "DIRECT_POST" && !PrivacyLevels.Contains((string?)post?["privacy_level"]))
            return Error(400, "invalid_params", "post_info.privacy_level is required for a direct post.");
        foreach (var url in urls)
        {
            var path = Uri.TryCreate(url, UriKind.Absolute, out var u) ? world.MediaPath(u.AbsolutePath) : null;
            if (path is null || Path.GetExtension(path).ToLowerInvariant() is not (".jpg" or ".jpeg" or ".webp"))
                return Error(400, "invalid_params", $"Photo {url} could not be pulled as a JPEG or WEBP image.");
        }
        var publishId = "p_pub_url~v2." + world.NewId();
        lock (world.Gate)
        {
            var p = new Publish { Owner = (string)user["id"]!, Mode = mode, Title = (string?)post?["title"] ?? "", CoverUrl = urls[cover] };
            _publishes[publishId] = p;
            Complete(p);
        }
        return Ok(new JsonObject { ["publish_id"] = publishId });
    }

    /// A finished post goes live in the video list (direct) or waits in the creator's inbox.
    private void Complete(Publish p)
    {
        // The status changes at once inside the init or final upload call. TikTok processes a post
        // asynchronously, so its status stays PROCESSING_UPLOAD for a while before it reaches
        // PUBLISH_COMPLETE.
        if (p.Mode != "DIRECT_POST") { p.Status = "SEND_TO_USER_INBOX"; return; }
        p.Status = "PUBLISH_COMPLETE";
        var login = (string?)_signIn.FindUser(p.Owner)?["login"] ?? p.Owner;
        var id = world.NewId();
        _videos.Add((p.Owner, new JsonObject
        {
            ["id"] = id, ["title"] = p.Title, ["video_description"] = p.Title,
            ["create_time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["cover_image_url"] = p.CoverUrl,
            ["share_url"] = $"https://www.tiktok.com/@{login}/video/{id}",
            ["like_count"] = 0, ["comment_count"] = 0, ["share_count"] = 0, ["view_count"] = 0,
        }));
    }

    private JsonObject? Caller(HttpRequest req)
    {
        var grant = _signIn.Find(req.Headers.Authorization.ToString());
        return grant is null ? null : _signIn.FindUser(grant.UserId);
    }

    private static string[] Fields(HttpRequest req) =>
        req.Query["fields"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static async Task<JsonObject?> Body(HttpRequest req)
    {
        try { return await JsonNode.ParseAsync(req.Body) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static IResult Ok(JsonObject data) =>
        Results.Json(new JsonObject { ["data"] = data, ["error"] = new JsonObject { ["code"] = "ok", ["message"] = "", ["log_id"] = LogId() } });

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new JsonObject { ["data"] = new JsonObject(), ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["log_id"] = LogId() } }, statusCode: status);

    private static IResult InvalidToken() =>
        Error(401, "access_token_invalid", "The access token is invalid or not found in the request.");

    private static IResult OAuthError(int status, string error, string description) =>
        Results.Json(new { error, error_description = description, log_id = LogId() }, statusCode: status);

    private static string LogId() => DateTime.UtcNow.ToString("yyyyMMddHHmmss") + Hex(8).ToUpperInvariant();

    private static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
