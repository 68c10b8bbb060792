/*
 * Requires the single embedding text to be present and at most 32,000 characters, the same
 * per-text ceiling the batch validator applies to each entry.
 */
using FluentValidation;
using ValraVan.Api.Controllers;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="GenerateEmbeddingRequest"/>: non-empty and bounded
/// text.
/// </summary>
public class GenerateEmbeddingRequestValidator : AbstractValidator<GenerateEmbeddingRequest>
{
    public GenerateEmbeddingRequestValidator()
    {
        RuleFor(x => x.Text)
            .NotEmpty()
            .WithMessage("Text is required")
            .MaximumLength(32_000)
            .WithMessage("Text must not exceed 32000 characters");
    }
}
