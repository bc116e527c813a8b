// Stand-in for every media bucket / CDN host: any host that is not a platform's serves the files of the
// media folder by path, with the content type of the extension; 404 for a missing file.
using Microsoft.AspNetCore.StaticFiles;

namespace PlatformStub;

public static class MediaBucket
{
    private static readonly FileExtensionContentTypeProvider Types = new();

    public static IResult Serve(HttpContext ctx, World world)
    {
        var path = world.MediaPath(ctx.Request.Path.Value ?? "");
        if (path is null) return Results.NotFound();
        return Results.File(path, Types.TryGetContentType(path, out var type) ? type : "application/octet-stream");
    }
}
