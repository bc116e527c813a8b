/*
 * Runs the browser side of a Canva OAuth popup flow: the authorize endpoint returns the
 * service-built URL as JSON, and the callback endpoint completes the exchange through the service
 * and answers with an HTML page. Every callback outcome, success or failure, goes through
 * RenderCallbackHtml, whose script posts an { ok, error, payload } object to the opener window and
 * closes the popup after 800 ms.
 */
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Mvc;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

/// <summary>
/// Public callback that Canva redirects the browser to after authorize.
/// Renders a tiny HTML page that posts the result back to the opener
/// window and closes the popup.
/// </summary>
[ApiController]
[Route("api/oauth/canva")]
public class CanvaOAuthController : ControllerBase
{
    private readonly ICanvaOAuthService _svc;
    private readonly ILogger<CanvaOAuthController> _log;

    public CanvaOAuthController(ICanvaOAuthService svc, ILogger<CanvaOAuthController> log)
    {
        _svc = svc;
        _log = log;
    }

    /// <summary>Used by the in-app Connect button to fetch the authorize URL.</summary>
    [HttpGet("authorize")]
    public async Task<IActionResult> Authorize([FromQuery] string? returnUrl, CancellationToken ct)
    {
        try
        {
            // A missing returnUrl is passed on as an empty string, so the service never receives
            // null.
            var url = await _svc.BuildAuthorizeUrlAsync(returnUrl ?? "", ct);
            return Ok(new { authorizeUrl = url });
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException becomes a 400 with its message; any other exception
            // propagates out of the action.
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>Canva redirects here with ?code=...&amp;state=...</summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(
        [FromQuery] string? code,
        [FromQuery] string? state,
        [FromQuery] string? error,
        [FromQuery(Name = "error_description")] string? errorDescription,
        CancellationToken ct)
    {
        // A provider-reported error is checked first, so such a redirect never reaches the
        // service; the description is shown when present, otherwise the raw error code.
        if (!string.IsNullOrEmpty(error))
        {
            return Content(RenderCallbackHtml(false, errorDescription ?? error), "text/html");
        }
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
        {
            return Content(RenderCallbackHtml(false, "Missing code or state from Canva."), "text/html");
        }
        try
        {
            var conn = await _svc.HandleCallbackAsync(code, state, ct);
            var payload = new
            {
                ok = true,
                userId = conn.CanvaUserId,
                displayName = conn.DisplayName,
                scopes = conn.Scopes
            };
            return Content(RenderCallbackHtml(true, null, payload), "text/html");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Canva OAuth callback failed");
            // For a wrapped exception the inner cause's message is shown instead of the wrapper's.
            var msg = ex.InnerException?.Message ?? ex.Message;
            return Content(RenderCallbackHtml(false, msg), "text/html");
        }
    }

    private static string RenderCallbackHtml(bool ok, string? error, object? payload = null)
    {
        // On success error serializes as null; on failure payload is null.
        var json = System.Text.Json.JsonSerializer.Serialize(
            new { ok, error, payload }, JsonOpts);
        var title = ok ? "Connected to Canva" : "Connect failed";
        // Doubled braces emit literal braces and doubled quotes emit literal quotes; the JSON is
        // embedded directly as a JavaScript object literal.
        return $@"<!doctype html>
<html><head><title>Canva OAuth</title></head>
<body style=""font-family: system-ui; padding: 24px; text-align: center;"">
  <h3>{title}</h3>
  <p style=""color:#666"">You can close this window.</p>
  <script>
    (function () {{
      var payload = {json};
      try {{
        if (window.opener) {{
          window.opener.postMessage({{ type: ""sp-oauth-result"", platform: ""canva"", payload: payload }}, ""*"");
        }}
      }} catch (e) {{}}
      setTimeout(function () {{ window.close(); }}, 800);
    }})();
  </script>
</body></html>";
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
