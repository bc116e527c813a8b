/*
 * Declares the Canva design operations: creating a design from a named preset or from explicit
 * width and height, listing up to a limit, exporting by design id, and deleting. Every call is
 * asynchronous and takes a cancellation token.
 */
namespace SocialPosting.Api.Services;

public interface ICanvaApiService
{
    Task<CanvaCreateDesignResult> CreateDesignByPresetAsync(string presetName, string title, CancellationToken ct);
    Task<CanvaCreateDesignResult> CreateDesignByDimensionsAsync(int width, int height, string title, CancellationToken ct);
    Task<IReadOnlyList<CanvaDesignSummary>> ListDesignsAsync(int limit, CancellationToken ct);
    Task<CanvaExportResult> ExportPngAsync(string designId, CancellationToken ct);
    Task<CanvaExportResult> ExportMp4Async(string designId, CancellationToken ct);
    Task<CanvaExportResult> ExportAsync(string designId, string formatType, string quality, CancellationToken ct);
    Task<CanvaDeleteResult> DeleteDesignAsync(string designId, CancellationToken ct);
}
