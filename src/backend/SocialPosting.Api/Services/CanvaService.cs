using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Models;

namespace SocialPosting.Api.Services;

public record CanvaExportResult(bool Ok, string? ImageUrl, string? Status, string? Error);
public record CanvaCreateDesignResult(string Id, string EditUrl, string ViewUrl);
public record CanvaDesignSummary(
    string Id, string Title, string EditUrl, string ViewUrl,
    string? ThumbnailUrl, string? CreatedAt, string? UpdatedAt,
    string? DesignType, int? Width, int? Height);
