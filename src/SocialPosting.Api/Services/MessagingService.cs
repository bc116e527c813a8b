using SocialPosting.Api.Models;
using SocialPosting.Api.Data;
using Microsoft.EntityFrameworkCore;

namespace SocialPosting.Api.Services;

public record LinkedInProfile(
    string Sub,
    string Name,
    string Email,
    string Picture);
