/*
 * Immutable result shapes returned by the Canva services for design exports, newly created designs
 * and design listings.
 */
namespace SocialPosting.Api.Services;

public record CanvaExportResult(bool Ok, string? ImageUrl, string? Status, string? Error);
public record CanvaCreateDesignResult(string Id, string EditUrl, string ViewUrl);
public record CanvaDesignSummary(
    string Id, string Title, string EditUrl, string ViewUrl,
    string? ThumbnailUrl, string? CreatedAt, string? UpdatedAt,
    string? DesignType, int? Width, int? Height);
