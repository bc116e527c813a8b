/*
 * Serves the api/canva HTTP endpoints, which report and remove the Canva connection and create,
 * list, export and delete designs. Connection data comes from the OAuth service, and design work
 * is handed to the API service. The controller itself only checks input and maps results to HTTP
 * responses. Create, list and export turn any thrown exception into a 400 carrying its message,
 * while delete builds its response from the service's result object.
 */
using Microsoft.AspNetCore.Mvc;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/canva")]
public class CanvaController : ControllerBase
{
    private readonly ICanvaOAuthService _oauth;
    private readonly ICanvaApiService _api;
    private readonly ILogger<CanvaController> _log;

    public CanvaController(ICanvaOAuthService oauth, ICanvaApiService api, ILogger<CanvaController> log)
    {
        _oauth = oauth;
        _api = api;
        _log = log;
    }

    /// <summary>Canva connection status.</summary>
    [HttpGet("status")]
    public async Task<IActionResult> Status(CancellationToken ct)
    {
        var conn = await _oauth.GetConnectionAsync(ct);
        // With no stored connection the response carries only connected=false and none of the user
        // fields.
        if (conn == null) return Ok(new { connected = false });
        // Timestamps use the "o" round-trip format, and accessTokenExpiresAt comes out null when
        // the connection has no expiry.
        return Ok(new
        {
            connected = true,
            userId = conn.CanvaUserId,
            displayName = conn.DisplayName,
            scopes = conn.Scopes,
            connectedAt = conn.ConnectedAt.ToString("o"),
            accessTokenExpiresAt = conn.AccessTokenExpiresAt?.ToString("o")
        });
    }

    [HttpDelete("connection")]
    public async Task<IActionResult> Disconnect(CancellationToken ct)
    {
        await _oauth.DisconnectAsync(ct);
        // Returns 204 whenever DisconnectAsync completes without throwing, without first checking
        // that a connection existed.
        return NoContent();
    }

    /// <summary>Create a new design. Provide either Width+Height (custom) or PresetType.</summary>
    [HttpPost("designs")]
    public async Task<IActionResult> CreateDesign([FromBody] CreateDesignRequest req, CancellationToken ct)
    {
        if (req == null) return BadRequest(new { error = "Missing body." });
        try
        {
            CanvaCreateDesignResult result;
            // A preset takes precedence, so dimensions sent alongside presetType are ignored.
            // Without a preset, both sizes must pass "is > 0": Width 1080 with Height 0 or null
            // falls through to the 400.
            if (!string.IsNullOrWhiteSpace(req.PresetType))
                result = await _api.CreateDesignByPresetAsync(req.PresetType, req.Title, ct);
            else if (req.Width is > 0 && req.Height is > 0)
                result = await _api.CreateDesignByDimensionsAsync(req.Width.Value, req.Height.Value, req.Title, ct);
            else
                return BadRequest(new { error = "Provide either presetType OR width+height." });
            return Ok(result);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Canva create design failed");
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>List the user's own Canva designs.</summary>
    [HttpGet("designs")]
    public async Task<IActionResult> ListDesigns([FromQuery] int limit = 30, CancellationToken ct = default)
    {
        try
        {
            // The limit is passed to the service unchanged, with no range check here.
            var designs = await _api.ListDesignsAsync(limit, ct);
            return Ok(new { designs });
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Export design → image URL (PNG by default).</summary>
    [HttpPost("designs/{designId}/export")]
    public async Task<IActionResult> Export(string designId,
        [FromQuery] string? format, [FromQuery] string? quality, CancellationToken ct)
    {
        try
        {
            // The format defaults to png and is lowercased, so "PNG" becomes "png", and that
            // normalized value is echoed back. The quality value is passed through as given.
            var fmt = (format ?? "png").ToLowerInvariant();
            var result = await _api.ExportAsync(designId, fmt, quality, ct);
            if (!result.Ok)
                return BadRequest(new { error = result.Error, status = result.Status });
            return Ok(new { imageUrl = result.ImageUrl, format = fmt });
        }
        catch (Exception ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Delete the design on Canva's side. 204 on success.</summary>
    [HttpDelete("designs/{designId}")]
    public async Task<IActionResult> DeleteDesign(string designId, CancellationToken ct)
    {
        var result = await _api.DeleteDesignAsync(designId, ct);
        if (result.Ok) return NoContent();
        // A Status of 0 means no upstream HTTP status was recorded and becomes 502. Any other
        // status is reused, so a 404 from the service is returned as 404.
        return StatusCode(result.Status == 0 ? StatusCodes.Status502BadGateway : result.Status,
            new { error = result.Error, status = result.Status });
    }

    /// <summary>
    /// Every field is optional, and CreateDesign decides which creation path applies.
    /// </summary>
    public record CreateDesignRequest(string? PresetType, int? Width, int? Height, string? Title);
}
