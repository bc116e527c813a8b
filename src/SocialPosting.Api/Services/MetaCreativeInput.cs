/*
 * Immutable record holding one ad creative: name, base64 image, message, link, headline,
 * description, call to action and Instagram actor id, all marked Required.
 */
using System.ComponentModel.DataAnnotations;

namespace SocialPosting.Api.Services;

/// <summary>
/// PageAccessToken is the only parameter without Required and is null when omitted.
/// </summary>
public record MetaCreativeInput(
    [param: Required] string Name,
    [param: Required] string ImageBase64,
    [param: Required] string Message,
    [param: Required] string Link,
    [param: Required] string Headline,
    [param: Required] string Description,
    [param: Required] string CallToAction,
    [param: Required] string InstagramActorId,
    string? PageAccessToken = null);
