/*
 * Holds four string values in an immutable record that compares by value.
 */
namespace SocialPosting.Api.Services;

public record LinkedInProfile(
    string Sub,
    string Name,
    string Email,
    string Picture);
