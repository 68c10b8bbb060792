/*
 * Limits an optional ExperienceCategory on a thread-summary request to 100 characters and to text
 * that InputSanitization.BeSafeText accepts.
 */
using FluentValidation;
using ValraVan.Api.Controllers;
using ValraVan.Application.Validation;

namespace ValraVan.Api.Validation;

public class SummarizeThreadBodyValidator : AbstractValidator<SummarizeThreadBody>
{
    public SummarizeThreadBodyValidator()
    {
        // The trailing When covers both checks, so a null, empty or whitespace category passes
        // without either check.
        RuleFor(x => x.ExperienceCategory)
            .MaximumLength(100).WithMessage("ExperienceCategory must not exceed 100 characters")
            .Must(InputSanitization.BeSafeText!).WithMessage("ExperienceCategory contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.ExperienceCategory));
    }
}
