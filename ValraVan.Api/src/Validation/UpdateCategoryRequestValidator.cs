/*
 * Validates a category update with the same display-name and description rules as category
 * creation; no Name or ParentId rules are applied here.
 */
using FluentValidation;
using ValraVan.Api.Controllers;
using ValraVan.Application.Validation;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="UpdateCategoryRequest"/>: safe display name and
/// description.
/// </summary>
public class UpdateCategoryRequestValidator : AbstractValidator<UpdateCategoryRequest>
{
    public UpdateCategoryRequestValidator()
    {
        RuleFor(x => x.DisplayName)
            .NotEmpty()
            .WithMessage("DisplayName is required")
            .MaximumLength(200)
            .WithMessage("DisplayName must not exceed 200 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("DisplayName contains unsafe characters");

        // The When covers every check in the chain, so a null or whitespace-only Description
        // passes without reaching BeSafeText.
        RuleFor(x => x.Description)
            .MaximumLength(2000)
            .WithMessage("Description must not exceed 2000 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("Description contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));
    }
}
