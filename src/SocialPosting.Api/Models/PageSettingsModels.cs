namespace SocialPosting.Api.Models;

public record PageSettingsUpdateDto(
    string? About, string? Description, string? Website, string? Phone,
    string? ProfilePictureUrl, string? CoverPhotoUrl, string? Name = null);
