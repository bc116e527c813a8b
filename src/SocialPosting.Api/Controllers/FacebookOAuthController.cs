/*
 * Runs a popup-based Facebook connect flow. The SPA first calls authorize to get a URL from the
 * OAuth service and opens it in a popup. Facebook then redirects that popup to callback, which
 * hands code and state to the same service. The callback turns the result, or any error, into a
 * small HTML page that posts a JSON result to the opening window and closes itself after 800 ms.
 */
using Microsoft.AspNetCore.Mvc;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/oauth/facebook")]
public class FacebookOAuthController : ControllerBase
{
    private readonly IFacebookOAuthService _svc;
    private readonly ILogger<FacebookOAuthController> _log;

    public FacebookOAuthController(IFacebookOAuthService svc, ILogger<FacebookOAuthController> log)
    {
        _svc = svc;
        _log = log;
    }

    /// <summary>
    /// Returns the Facebook authorize URL the SPA should open in a popup.
    /// </summary>
    [HttpGet("authorize")]
    public async Task<IActionResult> Authorize([FromQuery] string? returnUrl, CancellationToken ct)
    {
        try
        {
            // A missing returnUrl is passed as an empty string; an InvalidOperationException from
            // the service becomes a 400 carrying its message.
            var url = await _svc.BuildAuthorizeUrlAsync(returnUrl ?? "", ct);
            return Ok(new { url });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// OAuth callback. Hands the code to the service, then renders a tiny HTML
    /// page that postMessages the result back to the opener and auto-closes.
    /// </summary>
    [HttpGet("callback")]
    public async Task<IActionResult> Callback(
        [FromQuery] string? code,
        [FromQuery] string? state,
        [FromQuery] string? error,
        [FromQuery(Name = "error_description")] string? errorDescription,
        CancellationToken ct)
    {
        // The provider's error is checked before code and state, so the popup shows
        // errorDescription, or the bare error value when Facebook sends no description.
        if (!string.IsNullOrEmpty(error))
        {
            return Content(RenderCallbackHtml(false, errorDescription ?? error), "text/html");
        }
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(state))
        {
            return Content(RenderCallbackHtml(false, "Missing code or state from Facebook."), "text/html");
        }

        try
        {
            var accounts = await _svc.HandleCallbackAsync(code, state, ct);
            // Map to DTOs before posting back to the SPA.
            var sanitized = accounts.Select(SocialAccountsController.ToDto).ToList();
            return Content(RenderCallbackHtml(true, error: null, payload: sanitized), "text/html");
        }
        catch (Exception ex)
        {
            // Any exception is logged and its message is shown in the page, so the callback always
            // answers with HTML the opener can read.
            _log.LogError(ex, "Facebook OAuth callback failed");
            return Content(RenderCallbackHtml(false, ex.Message), "text/html");
        }
    }

    private static string RenderCallbackHtml(bool ok, string? error, object? payload = null)
    {
        // With camel-case naming a failure serializes as
        // {"ok":false,"error":"...","payload":null}, which becomes a literal in the script below.
        var json = System.Text.Json.JsonSerializer.Serialize(new { ok, error, payload }, JsonOpts);
        var status = ok ? "Connected" : "Failed";
        return $$"""
            <!doctype html>
            <html><head><title>Facebook OAuth</title></head>
            <body style="font-family: system-ui; padding: 24px; text-align: center;">
              <h3>{{status}}</h3>
              <p style="color:#666">You can close this window.</p>
              <script>
                (function () {
                  var payload = {{json}};
                  try {
                    if (window.opener) {
                      window.opener.postMessage({ type: "sp-oauth-result", platform: "facebook", payload: payload }, "*");
                    }
                  } catch (e) {}
                  setTimeout(function () { window.close(); }, 800);
                })();
              </script>
            </body></html>
            """;
    }

    /// <summary>
    /// These options are shared by every render, and the naming policy also applies to the DTO
    /// properties inside payload.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };
}
