// Stand-in for Canva: www.canva.com (api/oauth/authorize) and api.canva.com rest/v1 (oauth/token with Basic client
// credentials, users/me, users/me/profile, designs POST/GET/DELETE, exports POST and GET exports/{id}), plus
// export.canva-stub.example, the host of finished exports' files and design thumbnails. Seeded from the "canva" section.
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace PlatformStub;

public sealed class CanvaHost(World world) : IPlatformHost
{
    /// <summary>
    /// This stub accepts only this one fixed client id and secret at the token endpoint, whereas
    /// Canva checks the credentials issued to each registered integration.
    /// </summary>
    private const string ClientId = "dev-canva-app", ClientSecret = "dev-canva-secret";
    private const string ExportHost = "export.canva-stub.example";
    private static readonly Dictionary<string, (int W, int H)> Presets = new()
    {
        ["doc"] = (816, 1056), ["presentation"] = (1920, 1080), ["whiteboard"] = (1920, 1080),
    };
    private static readonly string[] Formats = ["png", "jpg", "pdf", "gif", "mp4"];
    private static readonly FileExtensionContentTypeProvider Types = new();

    private sealed class Design
    {
        public required string Id, Owner, Title, Type;
        public int Width, Height;
        public long CreatedAt, UpdatedAt;
    }

    private sealed class ExportJob
    {
        public required string Id, Owner, DesignId, Format;
        public int Polls;
        public JsonObject? Error;
    }

    private readonly SignIn _signIn = world.SignIn("canva");
    private readonly List<Design> _designs = (world.Section("canva")["designs"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(d => new Design
        {
            Id = (string)d["id"]!, Owner = (string)d["owner"]!, Title = (string)d["title"]!, Type = (string)d["type"]!,
            Width = (int)d["width"]!, Height = (int)d["height"]!,
            CreatedAt = (long)d["created_at"]!, UpdatedAt = (long)d["updated_at"]!,
        }).ToList();
    private readonly Dictionary<string, ExportJob> _jobs = new();

    public void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/api/oauth/authorize", (HttpContext ctx) => _signIn.Authorize(ctx.Request)).RequireHost("www.canva.com");

        var api = app.MapGroup("/rest/v1").RequireHost("api.canva.com");
        api.MapPost("/oauth/token", Token);
        api.MapGet("/users/me", (HttpRequest req) => Caller(req, out var user) ?? Results.Json(new
        {
            team_user = new { user_id = (string?)user!["id"], team_id = (string?)user["team_id"] },
        }));
        api.MapGet("/users/me/profile", (HttpRequest req) => Caller(req, out var user) ?? Results.Json(new
        {
            profile = new { display_name = (string?)user!["display_name"] },
        }));
        api.MapPost("/designs", CreateDesign);
        api.MapGet("/designs", ListDesigns);
        api.MapDelete("/designs/{id}", DeleteDesign);
        api.MapPost("/exports", CreateExport);
        api.MapGet("/exports/{id}", GetExport);

        app.MapGet("/{id}.{ext}", ExportFile).RequireHost(ExportHost);
    }

    private async Task<IResult> Token(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        var basic = auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
            ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())) : null;
        if (basic != $"{ClientId}:{ClientSecret}")
            return Error(401, "invalid_client", "Client authentication failed.");

        var form = await req.ReadFormAsync();
        SignIn.Grant? grant;
        string error;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                grant = _signIn.Redeem(form["code"], form["redirect_uri"], form["code_verifier"], out error);
                break;
            case "refresh_token":
                grant = _signIn.Refresh(form["refresh_token"]);
                error = "The refresh token is invalid.";
                break;
            default:
                return Error(400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
        }
        if (grant is null) return Error(400, "invalid_grant", error);
        return Results.Json(new
        {
            access_token = grant.AccessToken, refresh_token = grant.RefreshToken, token_type = "Bearer",
            expires_in = grant.ExpiresIn, scope = grant.Scope,
        });
    }

    private async Task<IResult> CreateDesign(HttpRequest req)
    {
        if (Caller(req, out var user) is { } denied) return denied;
        var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
        var type = body?["design_type"] as JsonObject;
        string name;
        int width, height;
        if ((string?)type?["type"] == "preset")
        {
            name = (string?)type["name"] ?? "";
            if (!Presets.TryGetValue(name, out var size))
                return Error(400, "invalid_field", $"Unknown preset design type '{name}'. Use one of: {string.Join(", ", Presets.Keys)}.");
            (width, height) = size;
        }
        else if (type?["width"] is JsonValue w && type["height"] is JsonValue h && w.TryGetValue(out width) && h.TryGetValue(out height))
        {
            if (width is < 40 or > 8000 || height is < 40 or > 8000)
                return Error(400, "invalid_field", "Custom design width and height must be between 40 and 8000 pixels.");
            name = "custom";
        }
        else return Error(400, "invalid_field", "design_type must be a preset with a name or a custom size with width and height.");

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var design = new Design
        {
            Id = "D" + world.NewId(), Owner = (string)user!["id"]!, Title = (string?)body!["title"] ?? "Untitled design",
            Type = name, Width = width, Height = height, CreatedAt = now, UpdatedAt = now,
        };
        lock (world.Gate) _designs.Add(design);
        return Results.Json(new { design = ToJson(design) });
    }

    private IResult ListDesigns(HttpRequest req, int? limit)
    {
        if (Caller(req, out var user) is { } denied) return denied;
        lock (world.Gate)
            return Results.Json(new
            {
                items = Enumerable.Reverse(_designs).Where(d => d.Owner == (string?)user!["id"])
                    .OrderByDescending(d => d.UpdatedAt)
                    .Take(Math.Clamp(limit ?? 25, 1, 100)).Select(ToJson).ToList(),
            });
    }

    private IResult DeleteDesign(HttpRequest req, string id)
    {
        if (Caller(req, out var user) is { } denied) return denied;
        lock (world.Gate)
            return _designs.RemoveAll(d => d.Id == id && d.Owner == (string?)user!["id"]) > 0
                ? Results.NoContent() : DesignNotFound(id);
    }

    private async Task<IResult> CreateExport(HttpRequest req)
    {
        if (Caller(req, out var user) is { } denied) return denied;
        var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
        var designId = (string?)body?["design_id"] ?? "";
        var format = (string?)body?["format"]?["type"] ?? "";
        if (!Formats.Contains(format))
            return Error(400, "invalid_field", $"format.type must be one of: {string.Join(", ", Formats)}.");
        var owner = (string)user!["id"]!;
        lock (world.Gate)
        {
            if (!_designs.Any(d => d.Id == designId && d.Owner == owner)) return DesignNotFound(designId);
            var job = new ExportJob { Id = "export-" + world.NewId(), Owner = owner, DesignId = designId, Format = format };
            _jobs[job.Id] = job;
            return Results.Json(new { job = new { id = job.Id, status = "in_progress" } });
        }
    }

    /// A job is in progress at its first poll and finishes at the next: the design must still exist,
    /// and a doc has no video to give (mp4, gif).
    private IResult GetExport(HttpRequest req, string id)
    {
        if (Caller(req, out var user) is { } denied) return denied;
        lock (world.Gate)
        {
            if (!_jobs.TryGetValue(id, out var job) || job.Owner != (string?)user!["id"])
                return Error(404, "not_found", $"Export job '{id}' not found.");
            // Here a job finishes at its second poll however soon that poll comes. Canva finishes
            // an export when its rendering is done, so clients may need more polls against Canva.
            if (++job.Polls == 1)
                return Results.Json(new { job = new { id, status = "in_progress" } });
            if (job.Polls == 2)
            {
                var design = _designs.FirstOrDefault(d => d.Id == job.DesignId);
                if (design is null)
                    job.Error = new JsonObject { ["code"] = "design_not_found", ["message"] = $"Design '{job.DesignId}' was deleted." };
                else if (design.Type == "doc" && job.Format is "mp4" or "gif")
                    job.Error = new JsonObject { ["code"] = "invalid_export_format", ["message"] = $"A doc design can't be exported as {job.Format}." };
            }
            return job.Error is null
                ? Results.Json(new { job = new { id, status = "success", urls = new[] { $"https://{ExportHost}/{id}.{job.Format}" } } })
                : Results.Json(new { job = new { id, status = "failed", error = job.Error.DeepClone() } });
        }
    }

    /// A finished export's file or a live design's png thumbnail: the media folder's sample of that format.
    private IResult ExportFile(string id, string ext)
    {
        lock (world.Gate)
            if (!(_jobs.TryGetValue(id, out var job) && job.Polls >= 2 && job.Error is null && job.Format == ext)
                && !(ext == "png" && _designs.Any(d => d.Id == id)))
                return Results.NotFound();
        // Every export and thumbnail in this stub is the media folder's single sample file for
        // that extension, whatever the design holds, while Canva renders the design itself.
        var path = world.MediaPath("sample." + ext);
        return path is null ? Results.NotFound() : Results.File(path, Types.TryGetContentType(path, out var t) ? t : "application/octet-stream");
    }

    private static object ToJson(Design d) => new
    {
        id = d.Id,
        title = d.Title,
        design_type = new { type = d.Type == "custom" ? "custom" : "preset", name = d.Type, width = d.Width, height = d.Height },
        urls = new { edit_url = $"https://www.canva.com/design/{d.Id}/edit", view_url = $"https://www.canva.com/design/{d.Id}/view" },
        thumbnail = new { url = $"https://{ExportHost}/{d.Id}.png" },
        created_at = d.CreatedAt,
        updated_at = d.UpdatedAt,
    };

    /// Null when the bearer token is live (user set), else Canva's 401.
    private IResult? Caller(HttpRequest req, out JsonObject? user)
    {
        var grant = _signIn.Find(req.Headers.Authorization.ToString());
        user = grant is null ? null : _signIn.FindUser(grant.UserId);
        return user is null ? Error(401, "invalid_access_token", "Access token is invalid or expired.") : null;
    }

    private static IResult DesignNotFound(string id) => Error(404, "design_not_found", $"Design '{id}' not found.");

    private static IResult Error(int status, string code, string message) =>
        Results.Json(new { code, message }, statusCode: status);
}
