/*
 * Runs the browser side of connecting a YouTube channel through Google sign-in. Authorize returns
 * the login URL from the service as JSON. Callback checks the redirect parameters, has the service
 * exchange the code for an account, and replies with an HTML page. That page posts a camelCase {
 * ok, error, payload } object tagged with platform youtube to its opener window, then closes
 * itself.
 */
using SocialPosting.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/oauth/youtube")]
public class YouTubeOAuthController : ControllerBase
{
    private readonly IYouTubeOAuthService _svc;
    private readonly ILogger<YouTubeOAuthController> _log;

    public YouTubeOAuthController(IYouTubeOAuthService svc, ILogger<YouTubeOAuthController> log)
    {
        _svc = svc;
        _log = log;
    }

    /// <summary>
    /// An InvalidOperationException from the service becomes a 400 with its message. A null
    /// returnUrl is passed on as an empty string, and other exceptions propagate.
    /// </summary>
    [HttpGet("authorize")]
    public async Task<IActionResult> Authorize([FromQuery] string? returnUrl, CancellationToken ct)
    {
        try
        {
            var url = await _svc.BuildAuthorizeUrlAsync(returnUrl ?? "", ct);
            return Ok(new { url });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Every outcome is returned as 200 HTML, because the popup script, not an HTTP client, reports
    /// success or failure.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(
        [FromQuery] string? code,
        [FromQuery] string? state,
        [FromQuery] string? error,
        [FromQuery(Name = "error_description")] string? errorDescription,
        CancellationToken ct)
    {
        // A Google-reported error wins over any code or state, and error_description is preferred
        // to the bare error code.
        if (!string.IsNullOrEmpty(error))
        {
            return Content(RenderCallbackHtml(false, errorDescription ?? error), "text/html");
        }
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
        {
            return Content(RenderCallbackHtml(false, "Missing code or state from Google."), "text/html");
        }
        try
        {
            var account = await _svc.HandleCallbackAsync(code, state, ct);
            // The account returned by the service is converted to the DTO shape before being
            // embedded in the page.
            var dto = SocialAccountsController.ToDto(account);
            return Content(RenderCallbackHtml(true, null, dto), "text/html");
        }
        catch (Exception ex)
        {
            // Exchange failures are logged, and their exception message becomes the error shown to
            // the opener.
            _log.LogError(ex, "YouTube OAuth callback failed");
            return Content(RenderCallbackHtml(false, ex.Message), "text/html");
        }
    }

    /// <summary>
    /// The JSON is placed literally into the script as the payload value. The page closes after 800
    /// ms even when no opener is present to receive the message.
    /// </summary>
    private static string RenderCallbackHtml(bool ok, string? error, object? payload = null)
    {
        var message = System.Text.Json.JsonSerializer.Serialize(
            new { ok, error, payload },
            JsonOpts);
        var title = ok ? "Connected" : "Failed";
        return $$"""
<!doctype html>
<html><head><title>YouTube OAuth</title></head>
<body style="font-family: system-ui; padding: 24px; text-align: center;">
  <h3>{{title}}</h3>
  <p style="color:#666">You can close this window.</p>
  <script>
    (function () {
      var payload = {{message}};
      try {
        if (window.opener) {
          window.opener.postMessage({ type: "sp-oauth-result", platform: "youtube", payload: payload }, "*");
        }
      } catch (e) {}
      setTimeout(function () { window.close(); }, 800);
    })();
  </script>
</body></html>
""";
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
