/*
 * Validates an experience search. The query is required, capped at 500 characters and screened by
 * BeSafeText. The category checks run only when a category is given.
 */
using FluentValidation;
using ValraVan.Application.DTOs;

namespace ValraVan.Application.Validation;

public class SearchExperienceValidator : AbstractValidator<SearchExperienceRequest>
{
    public SearchExperienceValidator()
    {
        RuleFor(x => x.Query)
            .NotEmpty().WithMessage("Search query is required")
            .MaximumLength(500).WithMessage("Query must not exceed 500 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Query contains unsafe characters");

        RuleFor(x => x.Category)
            .MaximumLength(100).WithMessage("Category must not exceed 100 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Category contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Category));

        // Limit and MinConfidence have no condition, so they are always checked: a Limit of 0
        // fails, while a MinConfidence of exactly 0.0 or 1.0 passes because both bounds are
        // inclusive.
        RuleFor(x => x.Limit)
            .InclusiveBetween(1, 100).WithMessage("Limit must be between 1 and 100");

        RuleFor(x => x.MinConfidence)
            .InclusiveBetween(0.0, 1.0).WithMessage("MinConfidence must be between 0.0 and 1.0");
    }
}
