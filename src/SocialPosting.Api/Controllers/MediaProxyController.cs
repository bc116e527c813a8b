using Microsoft.AspNetCore.Mvc;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using SocialPosting.Api.Services;

namespace SocialPosting.Api.Controllers;

[ApiController]
[Route("api/media")]
public class MediaProxyController : ControllerBase
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<MediaProxyController> _log;

    public MediaProxyController(IHttpClientFactory http, ILogger<MediaProxyController> log)
    {
        _http = http;
        _log = log;
    }

    [HttpGet("proxy")]
    public async Task<IActionResult> Proxy([FromQuery] string u, [FromQuery] string? normalize, CancellationToken ct)
    {
        // A whitespace-only u is treated the same as a missing one.
        if (string.IsNullOrWhiteSpace(u))
        {
            return BadRequest("Missing 'u' query parameter.");
        }
        if (!u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest("'u' must be an http(s) URL.");
        }
        if (!await FacebookPublishService.IsPublicUrlAsync(u, ct))
        {
            return BadRequest("'u' must point to a public address.");
        }
        try
        {
            var client = _http.CreateClient();
            // Sets a 60-second limit for the whole request on this client. Hitting it throws, and
            // the outer catch turns that into a 502.
            client.Timeout = TimeSpan.FromSeconds(60);
            using var resp = await client.GetAsync(u, ct);
            if (!resp.IsSuccessStatusCode)
            {
                // The upstream status is passed through, so an upstream 404 is returned as a 404.
                return StatusCode((int)resp.StatusCode, $"Upstream returned {(int)resp.StatusCode}.");
            }
            // A missing content type defaults to application/octet-stream, which the media check
            // below then rejects.
            var contentType = resp.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
            if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                && !contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return BadRequest($"Refusing to proxy non-media content type '{contentType}'.");
            }
            var body = await resp.Content.ReadAsByteArrayAsync(ct);

            // Normalization applies only to images; a video requested with normalize=jpeg is
            // served unchanged.
            if (string.Equals(normalize, "jpeg", StringComparison.OrdinalIgnoreCase)
                && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    body = NormalizeToTikTokJpeg(body);
                    contentType = "image/jpeg";
                    Response.Headers["Cache-Control"] = "public, max-age=3600";
                    return File(body, contentType);
                }
                catch (Exception nex)
                {
                    // The code then falls through and serves the original bytes with the upstream
                    // content type.
                    _log.LogWarning(nex, "Image normalize failed for {Url}; serving original.", u);
                }
            }

            Response.Headers["Cache-Control"] = "public, max-age=3600";
            return File(body, contentType);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Media proxy failed for {Url}", u);
            return StatusCode(502, "Could not fetch upstream media.");
        }
    }

    /// <summary>
    /// ResizeMode.Max keeps the aspect ratio inside a 1920×1920 box, so 3840×2160 becomes
    /// 1920×1080. Smaller images keep their size but are still re-encoded at quality 90. Image.Load
    /// throws on data it cannot decode, and the caller catches that.
    /// </summary>
    private static byte[] NormalizeToTikTokJpeg(byte[] input)
    {
        using var image = Image.Load(input);
        if (image.Width > 1920 || image.Height > 1920)
        {
            image.Mutate(x => x.Resize(new ResizeOptions
            {
                Mode = ResizeMode.Max,
                Size = new Size(1920, 1920),
            }));
        }
        using var ms = new MemoryStream();
        image.Save(ms, new JpegEncoder { Quality = 90 });
        return ms.ToArray();
    }
}
