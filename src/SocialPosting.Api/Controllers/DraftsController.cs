/*
 * Exposes create, read, update, delete and list operations for post drafts stored through
 * AppDbContext. Every save serializes the request payload to JSON text and pulls a title, type and
 * platform list out of it into separate columns, so listings need not parse the payload. Platforms
 * are stored as one comma-joined string and split again whenever a DTO is built. Reads turn the
 * stored JSON text back into an object for the response.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/drafts")]
public class DraftsController : ControllerBase
{
    private readonly AppDbContext _db;

    public DraftsController(AppDbContext db)
    {
        _db = db;
    }

    [HttpGet]
    public async Task<IEnumerable<DraftSummaryDto>> List(
        [FromQuery] string? owner,
        CancellationToken ct)
    {
        // The owner filter applies only when the query value is non-blank; otherwise drafts of
        // every owner are listed.
        var q = _db.PostDrafts.AsQueryable();
        if (!string.IsNullOrWhiteSpace(owner))
            q = q.Where(d => d.OwnerEmail == owner);

        // Sorting before Take makes the 200 rows the most recently updated ones. The rows are
        // loaded before mapping, so the platform Split runs in memory rather than in the database
        // query.
        var rows = await q.OrderByDescending(d => d.UpdatedAt).Take(200).ToListAsync(ct);
        return rows.Select(d => new DraftSummaryDto(
            d.Id, d.Title, d.Type,
            string.IsNullOrEmpty(d.Platforms)
                ? Array.Empty<string>()
                : d.Platforms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            d.CreatedAt, d.UpdatedAt));
    }

    [HttpGet("{id:guid}")]
    public async Task<ActionResult<DraftDto>> Get(Guid id, CancellationToken ct)
    {
        var d = await _db.PostDrafts.FindAsync(new object?[] { id }, ct);
        if (d is null) return NotFound();
        return Ok(ToDto(d));
    }

    [HttpPost]
    public async Task<ActionResult<DraftDto>> Create(
        [FromBody] SaveDraftRequest req,
        CancellationToken ct)
    {
        var (title, type, platforms, jsonString) = ExtractMetadata(req.Payload);
        var entity = new PostDraft
        {
            Id = Guid.NewGuid(),
            OwnerEmail = req.OwnerEmail ?? "",
            Title = title,
            Type = type,
            Platforms = platforms,
            PayloadJson = jsonString,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
        };
        _db.PostDrafts.Add(entity);
        await _db.SaveChangesAsync(ct);
        return CreatedAtAction(nameof(Get), new { id = entity.Id }, ToDto(entity));
    }

    [HttpPut("{id:guid}")]
    public async Task<ActionResult<DraftDto>> Update(
        Guid id,
        [FromBody] SaveDraftRequest req,
        CancellationToken ct)
    {
        var draft = await _db.PostDrafts.FindAsync(new object?[] { id }, ct);
        if (draft is null) return NotFound();

        // The title, type and platforms are recomputed from the new payload and replace the old
        // values outright, even when the new payload lacks those fields.
        var (title, type, platforms, jsonString) = ExtractMetadata(req.Payload);
        draft.Title = title;
        draft.Type = type;
        draft.Platforms = platforms;
        draft.PayloadJson = jsonString;
        // A blank owner in the request keeps the existing owner instead of clearing it.
        if (!string.IsNullOrWhiteSpace(req.OwnerEmail))
            draft.OwnerEmail = req.OwnerEmail;
        draft.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Ok(ToDto(draft));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var d = await _db.PostDrafts.FindAsync(new object?[] { id }, ct);
        if (d is null) return NotFound();
        _db.PostDrafts.Remove(d);
        await _db.SaveChangesAsync(ct);
        return NoContent();
    }

    /// <summary>
    /// Serializes the payload and then parses that text again to read three optional fields. Any
    /// exception during parsing is swallowed, so the save still proceeds with whatever defaults or
    /// values were set before the failure.
    /// </summary>
    private static (string title, string type, string platforms, string json) ExtractMetadata(object payload)
    {
        var jsonString = JsonSerializer.Serialize(payload);
        string title = "";
        string type = "single";
        string platforms = "";
        try
        {
            using var doc = JsonDocument.Parse(jsonString);
            var root = doc.RootElement;
            if (root.TryGetProperty("caption", out var capEl) && capEl.ValueKind == JsonValueKind.String)
            {
                var caption = capEl.GetString() ?? "";
                // First line, trimmed to 120.
                var firstLine = caption.Split('\n', 2)[0].Trim();
                // A first line longer than 120 characters keeps its first 120 characters plus an
                // ellipsis, so a title is at most 121 characters.
                title = firstLine.Length > 120 ? firstLine.Substring(0, 120) + "…" : firstLine;
            }
            if (root.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String)
            {
                type = typeEl.GetString() ?? "single";
            }
            if (root.TryGetProperty("platforms", out var platsEl) && platsEl.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                // Non-string entries are skipped, so ["ig", 3, "fb"] becomes "ig,fb". A name
                // containing a comma would read back as two platforms.
                foreach (var p in platsEl.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String) list.Add(p.GetString() ?? "");
                platforms = string.Join(',', list);
            }
        }
        catch { /* payload is best-effort; never fail the save just because extraction broke */ }
        // A missing, non-string or blank caption yields this title.
        if (string.IsNullOrWhiteSpace(title)) title = "Untitled draft";
        return (title, type, platforms, jsonString);
    }

    private static DraftDto ToDto(PostDraft d)
    {
        object payloadObj;
        // Stored text that fails to deserialize, or deserializes to null, is returned as an empty
        // object rather than an error.
        try { payloadObj = JsonSerializer.Deserialize<object>(d.PayloadJson) ?? new { }; }
        catch { payloadObj = new { }; }
        return new DraftDto(
            d.Id, d.OwnerEmail, d.Title, d.Type,
            string.IsNullOrEmpty(d.Platforms)
                ? Array.Empty<string>()
                : d.Platforms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            payloadObj, d.CreatedAt, d.UpdatedAt);
    }

    public record DraftDto(Guid Id, string OwnerEmail, string Title, string Type, string[] Platforms, object Payload, DateTime CreatedAt, DateTime UpdatedAt);
    public record DraftSummaryDto(Guid Id, string Title, string Type, string[] Platforms, DateTime CreatedAt, DateTime UpdatedAt);

    /// <summary>
    /// Accepts any JSON object as the form payload.
    /// </summary>
    public record SaveDraftRequest(string OwnerEmail, object Payload);
}
