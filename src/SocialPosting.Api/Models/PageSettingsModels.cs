/*
 * Record types for a page's profile settings: an update request whose fields may all be null, and
 * a read view pairing current values with per-field edit flags and an optional notice.
 */
namespace SocialPosting.Api.Models;

public record PageSettingsUpdateDto(
    string? About, string? Description, string? Website, string? Phone,
    string? ProfilePictureUrl, string? CoverPhotoUrl, string? Name = null);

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

/// <summary>
/// CanEditName defaults to false, so a caller that omits it reports the name as not editable.
/// </summary>
public record PageSettingsCapabilitiesDto(
    bool CanEditAbout,
    bool CanEditDescription,
    bool CanEditWebsite,
    bool CanEditPhone,
    bool CanEditProfilePicture,
    bool CanEditCoverPhoto,
    bool CanEditName = false);
