/*
 * Converts between the Experience domain aggregate and its DTO shapes, and hashes strings for use
 * in keys. MapToDto builds the outbound ExperienceDto and calls MapToContextDto for the nested
 * context, while MapToContextVo runs the reverse direction for the context alone. ComputeHash is
 * used by the query service to turn a free-text search query into a cache-key segment of fixed
 * length. No state is kept; each method depends only on its argument.
 */
using System.Security.Cryptography;
using System.Text;
using ValraVan.Application.DTOs;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.ValueObjects;

namespace ValraVan.Application.Services;

/// <summary>
/// Internal and static, so it is reachable only inside this assembly and needs no instance or
/// registration.
/// </summary>
internal static class ExperienceMapper
{
    public static ExperienceDto MapToDto(Experience experience)
    {
        // Copies fields one to one, with three exceptions. A null Context stays null instead of
        // producing an empty context DTO. Attribution and each Contributors entry are projected
        // into new AgentAttributionDto objects. QualityScore comes from calling GetQualityScore at
        // mapping time, so it reflects the feedback counts at the moment of the call. A property
        // added to the aggregate needs a matching line here, or the DTO leaves it out.
        return new ExperienceDto
        {
            Id = experience.Id,
            Category = experience.Category,
            Title = experience.Title,
            Description = experience.Description,
            Problem = experience.Problem,
            Solution = experience.Solution,
            Outcome = experience.Outcome,
            CodeExample = experience.CodeExample,
            EventNarrative = experience.EventNarrative,
            EntityKey = experience.EntityKey,
            Context = experience.Context is not null ? MapToContextDto(experience.Context) : null,
            RelatedFiles = experience.RelatedFiles,
            RelatedTools = experience.RelatedTools,
            RelatedErrors = experience.RelatedErrors,
            Tags = experience.Tags,
            ConfidenceScore = experience.ConfidenceScore,
            UsageCount = experience.UsageCount,
            LastRecalledAt = experience.LastRecalledAt,
            PositiveFeedbackCount = experience.PositiveFeedbackCount,
            NegativeFeedbackCount = experience.NegativeFeedbackCount,
            IsEmbedded = experience.IsEmbedded,
            CreatedBy = experience.CreatedBy,
            ProjectContext = experience.ProjectContext,
            Attribution = experience.Attribution is not null
                ? new AgentAttributionDto
                {
                    Agent = experience.Attribution.Agent,
                    Model = experience.Attribution.Model,
                    SessionId = experience.Attribution.SessionId,
                    UserId = experience.Attribution.UserId,
                    Role = experience.Attribution.Role,
                    Notes = experience.Attribution.Notes
                }
                : null,
            Contributors = experience.Contributors.Select(c => new AgentAttributionDto
            {
                Agent = c.Agent,
                Model = c.Model,
                SessionId = c.SessionId,
                UserId = c.UserId,
                Role = c.Role,
                Notes = c.Notes
            }).ToList(),
            CreatedAt = experience.CreatedAt,
            UpdatedAt = experience.UpdatedAt,
            QualityScore = experience.GetQualityScore(),
            ParentId = experience.ParentId,
            SupersedesId = experience.SupersedesId,
            AlternativeIds = experience.AlternativeIds,
            ChildIds = experience.ChildIds
        };
    }

    public static ExperienceContextDto MapToContextDto(ExperienceContext context)
    {
        // Field-for-field mirror of MapToContextVo. A field added in one direction must be added
        // in the other, or it is lost when a request's context is stored and later read back.
        return new ExperienceContextDto
        {
            RelatedTickets = context.RelatedTickets,
            RelatedProjects = context.RelatedProjects,
            GitHubCommits = context.GitHubCommits,
            GitHubRepository = context.GitHubRepository,
            PullRequests = context.PullRequests,
            AffectedResources = context.AffectedResources,
            CloudProvider = context.CloudProvider,
            SubscriptionId = context.SubscriptionId,
            AffectedSystems = context.AffectedSystems,
            ErrorCodes = context.ErrorCodes,
            HttpStatusCodes = context.HttpStatusCodes,
            ResolutionTimeMinutes = context.ResolutionTimeMinutes,
            TeamMembers = context.TeamMembers,
            OrganizationId = context.OrganizationId,
            OrganizationName = context.OrganizationName,
            Environment = context.Environment
        };
    }

    public static ExperienceContext MapToContextVo(ExperienceContextDto dto)
    {
        // Builds the domain value object from request data without any checks of its own; whatever
        // the DTO holds is carried over as is.
        return new ExperienceContext
        {
            RelatedTickets = dto.RelatedTickets,
            RelatedProjects = dto.RelatedProjects,
            GitHubCommits = dto.GitHubCommits,
            GitHubRepository = dto.GitHubRepository,
            PullRequests = dto.PullRequests,
            AffectedResources = dto.AffectedResources,
            CloudProvider = dto.CloudProvider,
            SubscriptionId = dto.SubscriptionId,
            AffectedSystems = dto.AffectedSystems,
            ErrorCodes = dto.ErrorCodes,
            HttpStatusCodes = dto.HttpStatusCodes,
            ResolutionTimeMinutes = dto.ResolutionTimeMinutes,
            TeamMembers = dto.TeamMembers,
            OrganizationId = dto.OrganizationId,
            OrganizationName = dto.OrganizationName,
            Environment = dto.Environment
        };
    }

    public static string ComputeHash(string input)
    {
        // Encoding as UTF-8 before hashing makes the bytes independent of platform or culture, and
        // SHA-256 yields 32 bytes for input of any length.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Convert.ToHexString writes two uppercase hex characters per byte, so the result is 64
        // characters long for every input.
        return Convert.ToHexString(bytes);
    }
}
