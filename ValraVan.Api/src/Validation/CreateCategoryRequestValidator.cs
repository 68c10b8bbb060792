/*
 * Validates a category creation request field by field. Name and display name are required, while
 * description and parent identifier are optional and are checked only when they hold non-blank
 * text. Display name and description also go through the shared InputSanitization.BeSafeText
 * predicate.
 */
using FluentValidation;
using ValraVan.Api.Controllers;
using ValraVan.Application.Validation;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="CreateCategoryRequest"/>: alphanumeric name,
/// safe display name and description, bounded parent identifier.
/// </summary>
public class CreateCategoryRequestValidator : AbstractValidator<CreateCategoryRequest>
{
    public CreateCategoryRequestValidator()
    {
        // The pattern allows only ASCII letters, digits, hyphens and underscores, so "my-cat_2"
        // passes and "my cat" fails on the space.
        RuleFor(x => x.Name)
            .NotEmpty()
            .WithMessage("Name is required")
            .MaximumLength(100)
            .WithMessage("Name must not exceed 100 characters")
            .Matches(@"^[a-zA-Z0-9_-]+$")
            .WithMessage("Name must contain only alphanumeric characters, hyphens, and underscores");

        RuleFor(x => x.DisplayName)
            .NotEmpty()
            .WithMessage("DisplayName is required")
            .MaximumLength(200)
            .WithMessage("DisplayName must not exceed 200 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("DisplayName contains unsafe characters");

        RuleFor(x => x.Description)
            .MaximumLength(2000)
            .WithMessage("Description must not exceed 2000 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("Description contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        // ParentId gets only a length ceiling here, and its format is not checked.
        RuleFor(x => x.ParentId)
            .MaximumLength(100)
            .WithMessage("ParentId must not exceed 100 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.ParentId));
    }
}
