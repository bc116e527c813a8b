/*
 * Records describing the input for creating a Meta campaign, its ad set and its creative.
 */
namespace SocialPosting.Api.Services;

public record CreateMetaCampaignDto(
    string AdAccountId,
    string PageId,
    MetaCampaignInput Campaign,
    MetaAdSetInput AdSet,
    MetaCreativeInput Creative
);

public record MetaCampaignInput(
    string Name,
    string Objective,
    string? PixelId = null
);
