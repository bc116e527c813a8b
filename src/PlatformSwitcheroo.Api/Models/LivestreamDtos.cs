namespace SocialPosting.Api.Models;

public record LivePostStatsDto(
    int? Likes,
    int? Comments,
    int? Shares,
    int? Views);

public record EditLivePostDto(
    string Message,
    string Title,
    IEnumerable<string>? Tags = null,
    string? CategoryId = null,
    string? PrivacyStatus = null);

public record PageSettingsDto(
    string Platform,
    string ProviderUserId,
    string Name,
    string About,
    string Description,
    string Website,
    string Phone,
    string ProfilePictureUrl,
    string CoverPhotoUrl,
    PageSettingsCapabilitiesDto Capabilities,
    string? Notice = null);

public record PageSettingsCapabilitiesDto(
    bool CanEditAbout,
    bool CanEditDescription,
    bool CanEditWebsite,
    bool CanEditPhone,
    bool CanEditProfilePicture,
    bool CanEditCoverPhoto,
    bool CanEditName = false);
