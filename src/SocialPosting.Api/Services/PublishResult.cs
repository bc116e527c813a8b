namespace SocialPosting.Api.Services;

/// <summary>
/// Outcome of a single publish attempt against a social platform.
/// </summary>
public record PublishResult(
    bool Ok,
    string? ExternalId,
    string? ExternalUrl,
    string? Error = null,
    // Non-fatal note the caller may want to surface.
    string? Warning = null);
