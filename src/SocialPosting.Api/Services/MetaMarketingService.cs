using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SocialPosting.Api.Data;
using SocialPosting.Api.Entities;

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
