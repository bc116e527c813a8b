/*
 * Exercises the media proxy endpoint through the app's test client, whose outbound fetches go to
 * the in-process platform stub. One test checks image re-encoding and video pass-through under
 * normalize=jpeg. The other checks refused requests and an upstream error passed on.
 */
using System.Net;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace SocialPosting.Api.Tests;

public class MediaProxyTests(StubbedApp app) : IClassFixture<StubbedApp>
{
    /// <summary>
    /// The target URL is escaped so that its own ? and &amp; stay inside the u value. The normalize
    /// parameter is appended only when given, so null sends the bare request.
    /// </summary>
    private Task<HttpResponseMessage> ProxyAsync(string url, string? normalize = null) =>
        app.App().GetAsync($"/api/media/proxy?u={Uri.EscapeDataString(url)}" + (normalize is null ? "" : $"&normalize={normalize}"));

    [Fact]
    public async Task Media_is_proxied_and_images_are_reencoded_to_jpeg_within_1920_px()
    {
        var image = await ProxyAsync("https://cdn.example.com/sample.png", "jpeg");
        Assert.Equal(HttpStatusCode.OK, image.StatusCode);
        Assert.Equal("image/jpeg", image.Content.Headers.ContentType?.MediaType);
        var bytes = await image.Content.ReadAsByteArrayAsync();
        using (var jpeg = Image.Load(bytes, out var format))
        {
            Assert.IsType<JpegFormat>(format);
            // Fitting 2400 pixels of width into 1920 gives a factor of 0.8, and 1350 × 0.8 = 1080.
            Assert.Equal((1920, 1080), (jpeg.Width, jpeg.Height)); // 2400x1350 scaled down, aspect kept
        }

        // The same normalize=jpeg flag goes with a video, yet the body must match the stub's
        // sample file byte for byte, so normalizing touches images only.
        var video = await ProxyAsync("https://cdn.example.com/sample.mp4", "jpeg");
        Assert.Equal("video/mp4", video.Content.Headers.ContentType?.MediaType);
        Assert.Equal(File.ReadAllBytes(app.World.MediaPath("sample.mp4")!), await video.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task Media_proxy_refuses_non_http_urls_and_non_media_and_passes_on_upstream_errors()
    {
        var ftp = await ProxyAsync("ftp://cdn.example.com/sample.png");
        Assert.Equal(HttpStatusCode.BadRequest, ftp.StatusCode);
        Assert.Equal("'u' must be an http(s) URL.", await ftp.Content.ReadAsStringAsync());

        var page = await ProxyAsync("https://cdn.example.com/page.html");
        Assert.Equal(HttpStatusCode.BadRequest, page.StatusCode);
        Assert.Contains("non-media content type 'text/html'", await page.Content.ReadAsStringAsync());

        // A missing upstream file comes back as the upstream's 404, not as a 400 like the refusals
        // above.
        Assert.Equal(HttpStatusCode.NotFound, (await ProxyAsync("https://cdn.example.com/missing.png")).StatusCode);
    }
}
