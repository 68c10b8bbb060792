/*
 * Validates the paging and filter values for a thread search. No field is required.
 */
using FluentValidation;
using ValraVan.Application.DTOs;

namespace ValraVan.Application.Validation;

public class SearchThreadsRequestValidator : AbstractValidator<SearchThreadsRequest>
{
    public SearchThreadsRequestValidator()
    {
        RuleFor(x => x.Page)
            .InclusiveBetween(1, 1000).WithMessage("Page must be between 1 and 1000");

        RuleFor(x => x.PageSize)
            .InclusiveBetween(1, 100).WithMessage("PageSize must be between 1 and 100");

        // LastHours is nullable, and a missing value skips the check. The upper bound 8760 is 365
        // × 24, which is one year of hours.
        RuleFor(x => x.LastHours)
            .InclusiveBetween(1, 8760).WithMessage("LastHours must be between 1 and 8760")
            .When(x => x.LastHours.HasValue);

        // These optional filters get only length caps, with no BeSafeText or BeSafeFilePath check
        // like the one GetOrCreateThreadRequestValidator applies to ProjectPath.
        RuleFor(x => x.AgentType)
            .MaximumLength(100).WithMessage("AgentType must not exceed 100 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.AgentType));

        RuleFor(x => x.ProjectPath)
            .MaximumLength(500).WithMessage("ProjectPath must not exceed 500 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.ProjectPath));
    }
}
