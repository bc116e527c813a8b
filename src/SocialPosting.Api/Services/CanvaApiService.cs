/*
 * Wraps the Canva Connect REST API to create designs, list recent designs, delete a design and
 * export a design to a file URL. Each public method first asks the OAuth service for a valid
 * access token, then makes a new HttpClient from the factory and sets that token as its Bearer
 * header. Create and list throw InvalidOperationException on a non-success status, while export
 * and delete return a result record carrying the error. Export is two-step: it starts a job, then
 * polls that job until it succeeds, fails or a deadline passes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SocialPosting.Api.Services;

/// <summary>
/// Status holds the HTTP status code, or 0 when the call threw before a response was read; in that
/// case Error carries the exception message.
/// </summary>
public record CanvaDeleteResult(bool Ok, int Status, string? Error);

/// <summary>
/// Canva Connect REST calls:
///  1. CreateDesignByPresetAsync posts design_type = { type: 'preset', name } plus an optional title.
///  2. CreateDesignByDimensionsAsync uses design_type = { name: 'custom', width, height }
///     for dynamic sizing.
///  3. ExportPngAsync polls /exports/{id} up to 30s; ExportAsync(quality) supports
///     mp4 with quality and gif. Gif/mp4 polling extends to 4 min.
/// Request bodies are serialized snake_case (System.Text.Json.JsonNamingPolicy.SnakeCaseLower).
/// </summary>
public class CanvaApiService : ICanvaApiService
{
    private const string Base = "https://api.canva.com/rest/v1";
    /// <summary>
    /// Polling deadline for png, jpg, pdf and other formats; mp4 and gif instead get 240 seconds in
    /// ExportAsync.
    /// </summary>
    private const int PollMaxSeconds = 30;

    private readonly ICanvaOAuthService _oauth;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<CanvaApiService> _log;

    public CanvaApiService(ICanvaOAuthService oauth, IHttpClientFactory http, ILogger<CanvaApiService> log)
    {
        _oauth = oauth; _http = http; _log = log;
    }

    /// <summary>
    /// A blank or whitespace title is left out of the body entirely rather than sent as an empty
    /// value.
    /// </summary>
    public async Task<CanvaCreateDesignResult> CreateDesignByPresetAsync(string presetName, string? title, CancellationToken ct)
    {
        object payload = !string.IsNullOrWhiteSpace(title)
            ? new { design_type = new { type = "preset", name = presetName }, title }
            : new { design_type = new { type = "preset", name = presetName } };
        return await PostCreateAsync(payload, ct);
    }

    public async Task<CanvaCreateDesignResult> CreateDesignByDimensionsAsync(int width, int height, string? title, CancellationToken ct)
    {
        // Custom dimensions.
        object payload = !string.IsNullOrWhiteSpace(title)
            ? new { design_type = new { name = "custom", width, height }, title }
            : new { design_type = new { name = "custom", width, height } };
        return await PostCreateAsync(payload, ct);
    }

    /// <summary>
    /// Shared by both create methods. The response must contain design.id and design.urls, or
    /// GetProperty throws. A missing edit_url becomes an empty string, while a missing view_url
    /// stays null.
    /// </summary>
    private async Task<CanvaCreateDesignResult> PostCreateAsync(object payload, CancellationToken ct)
    {
        var token = await _oauth.GetValidAccessTokenAsync(ct);
        var client = _http.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // JsonOpts mainly drops null properties here, since the anonymous property names are
        // already snake_case.
        var resp = await client.PostAsJsonAsync($"{Base}/designs", payload, JsonOpts, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            _log.LogWarning("Canva create design failed: {Status} {Body}", resp.StatusCode, body);
            throw new InvalidOperationException($"Canva create design failed ({(int)resp.StatusCode}). {body}");
        }
        var root = JsonDocument.Parse(body).RootElement;
        var design = root.GetProperty("design");
        var id = design.GetProperty("id").GetString()!;
        var urls = design.GetProperty("urls");
        var editUrl = urls.TryGetProperty("edit_url", out var e) ? e.GetString() : null;
        var viewUrl = urls.TryGetProperty("view_url", out var v) ? v.GetString() : null;
        return new CanvaCreateDesignResult(id, editUrl ?? "", viewUrl);
    }

    /// <summary>
    /// The limit is clamped to 1..100, so 0 is sent as 1 and 500 as 100. Only the items in this
    /// single response are read, and a body without an items array yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CanvaDesignSummary>> ListDesignsAsync(int limit, CancellationToken ct)
    {
        var token = await _oauth.GetValidAccessTokenAsync(ct);
        var client = _http.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await client.GetAsync($"{Base}/designs?limit={Math.Clamp(limit, 1, 100)}", ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Canva list designs failed ({(int)resp.StatusCode}). {body}");
        var root = JsonDocument.Parse(body).RootElement;
        var result = new List<CanvaDesignSummary>();
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in items.EnumerateArray())
            {
                // The dimension fields are filled only when design_type is an object and each
                // value has the expected JSON kind; otherwise they stay null.
                string? dimType = null; int? w = null, h = null;
                if (it.TryGetProperty("design_type", out var dt) && dt.ValueKind == JsonValueKind.Object)
                {
                    if (dt.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) dimType = n.GetString();
                    if (dt.TryGetProperty("width", out var pw) && pw.ValueKind == JsonValueKind.Number) w = pw.GetInt32();
                    if (dt.TryGetProperty("height", out var ph) && ph.ValueKind == JsonValueKind.Number) h = ph.GetInt32();
                }
                result.Add(new CanvaDesignSummary(
                    it.GetProperty("id").GetString() ?? "",
                    it.TryGetProperty("title", out var ti) ? ti.GetString() : null,
                    TryNested(it, "urls", "edit_url"),
                    TryNested(it, "urls", "view_url"),
                    TryNested(it, "thumbnail", "url"),
                    ParseTimestamp(it, "created_at"),
                    ParseTimestamp(it, "updated_at"),
                    dimType,
                    w,
                    h));
            }
        }
        return result;
    }

    public Task<CanvaExportResult> ExportPngAsync(string designId, CancellationToken ct) =>
        ExportAsync(designId, formatType: "png", quality: null, ct);

    public Task<CanvaExportResult> ExportMp4Async(string designId, CancellationToken ct) =>
        ExportAsync(designId, formatType: "mp4", quality: null, ct);

    /// <summary>
    /// The format is matched case-insensitively, and quality is used only for mp4, defaulting to
    /// horizontal_1080p.
    /// </summary>
    public async Task<CanvaExportResult> ExportAsync(string designId, string formatType, string? quality, CancellationToken ct)
    {
        var token = await _oauth.GetValidAccessTokenAsync(ct);
        var client = _http.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var q = string.IsNullOrWhiteSpace(quality) ? "horizontal_1080p" : quality;
        // Any unrecognised format falls back to png, and jpg/jpeg always sends a fixed quality of
        // 80.
        object body = formatType.ToLowerInvariant() switch
        {
            "mp4" => new { design_id = designId, format = new { type = "mp4", quality = q } },
            "gif" => new { design_id = designId, format = new { type = "gif" } },
            "jpg" or "jpeg" => new { design_id = designId, format = new { type = "jpg", quality = 80 } },
            "pdf" => new { design_id = designId, format = new { type = "pdf" } },
            _ => new { design_id = designId, format = new { type = "png" } },
        };

        var resp = await client.PostAsJsonAsync($"{Base}/exports", body, JsonOpts, ct);
        var startBody = await resp.Content.ReadAsStringAsync(ct);
        // Unlike create and list, a failed start returns a result instead of throwing.
        if (!resp.IsSuccessStatusCode)
            return new CanvaExportResult(false, null, null, $"Export start failed ({(int)resp.StatusCode}). {startBody}");
        using var startDoc = JsonDocument.Parse(startBody);
        var root = startDoc.RootElement;
        var jobId = root.GetProperty("job").GetProperty("id").GetString()!;

        var isLong = formatType.Equals("mp4", StringComparison.OrdinalIgnoreCase) || formatType.Equals("gif", StringComparison.OrdinalIgnoreCase);
        var maxSeconds = isLong ? 240 : PollMaxSeconds;
        var deadline = DateTime.UtcNow.AddSeconds(maxSeconds);
        // Each pass waits 1.5 seconds before polling, so a 30-second window allows at most about
        // 20 polls and 240 seconds about 160. Cancelling the token makes Task.Delay throw rather
        // than return a result.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(1500, ct);
            var pollResp = await client.GetAsync($"{Base}/exports/{jobId}", ct);
            var b = await pollResp.Content.ReadAsStringAsync(ct);
            // A non-success poll response is skipped, and polling retries until the deadline.
            if (!pollResp.IsSuccessStatusCode) continue;
            using var pollDoc = JsonDocument.Parse(b);
            var pr = pollDoc.RootElement;
            var job = pr.GetProperty("job");
            var status = job.GetProperty("status").GetString();
            // Any status other than success or failed, such as in_progress, keeps the loop
            // running.
            if (status == "success")
            {
                var urls = job.GetProperty("urls");
                if (urls.ValueKind == JsonValueKind.Array && urls.GetArrayLength() > 0)
                    return new CanvaExportResult(true, urls[0].GetString(), status, null);
                return new CanvaExportResult(false, null, status, "Export returned no URLs.");
            }
            if (status == "failed")
            {
                // The error element is returned as raw JSON text, not parsed.
                var error = job.TryGetProperty("error", out var err) ? err.GetRawText() : "unknown";
                return new CanvaExportResult(false, null, status, error);
            }
        }
        // The status reported here is always in_progress, whatever the last poll returned.
        return new CanvaExportResult(false, null, "in_progress", $"Export polling timed out after {maxSeconds}s.");
    }

    /// <summary>
    /// The HTTP call and body read sit inside the try, so their exceptions, including cancellation,
    /// become a failed result with status 0. Token acquisition runs before the try and can still
    /// throw.
    /// </summary>
    public async Task<CanvaDeleteResult> DeleteDesignAsync(string designId, CancellationToken ct)
    {
        var token = await _oauth.GetValidAccessTokenAsync(ct);
        var client = _http.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            var resp = await client.DeleteAsync($"{Base}/designs/{designId}", ct);
            if (resp.IsSuccessStatusCode) return new CanvaDeleteResult(true, (int)resp.StatusCode, null);
            var b = await resp.Content.ReadAsStringAsync(ct);
            return new CanvaDeleteResult(false, (int)resp.StatusCode, $"Canva returned {(int)resp.StatusCode}. {b}");
        }
        catch (Exception ex)
        {
            return new CanvaDeleteResult(false, 0, ex.Message);
        }
    }

    /// <summary>
    /// Returns root[a][b] only when root[a] is an object and [b] is a string; in every other case
    /// it returns null.
    /// </summary>
    private static string? TryNested(JsonElement root, string a, string b)
    {
        if (!root.TryGetProperty(a, out var x)) return null;
        if (x.ValueKind != JsonValueKind.Object) return null;
        if (!x.TryGetProperty(b, out var y)) return null;
        return y.ValueKind == JsonValueKind.String ? y.GetString() : null;
    }

    /// <summary>
    /// A string value passes through unchanged. A number is read as Unix seconds and rendered as a
    /// round-trip UTC string, so 60 becomes one minute past the epoch with a Z suffix. Any other
    /// kind yields null.
    /// </summary>
    private static string? ParseTimestamp(JsonElement root, string prop)
    {
        if (!root.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => DateTimeOffset.FromUnixTimeSeconds(v.GetInt64()).UtcDateTime.ToString("o"),
            _ => null,
        };
    }

    /// <summary>
    /// This static field is initialised before any instance method runs, so its placement at the
    /// end does not matter. WhenWritingNull removes null members, such as a null design_id, from
    /// request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
