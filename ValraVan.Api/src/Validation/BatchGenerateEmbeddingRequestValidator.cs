/*
 * Bounds a batch embedding request: one rule limits the list to 1–100 entries, and the other
 * checks each entry for content and length.
 */
using FluentValidation;
using ValraVan.Api.Controllers;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="BatchGenerateEmbeddingRequest"/>: bounded batch size,
/// every entry non-empty and within the per-text length ceiling.
/// </summary>
public class BatchGenerateEmbeddingRequestValidator : AbstractValidator<BatchGenerateEmbeddingRequest>
{
    public BatchGenerateEmbeddingRequestValidator()
    {
        // The trailing When guards the whole chain, so an empty list fails NotEmpty and a list of
        // 101 entries fails the count check.
        RuleFor(x => x.Texts)
            .NotEmpty()
            .WithMessage("Texts is required")
            .Must(texts => texts.Count <= 100)
            .WithMessage("Maximum 100 texts per batch")
            .When(x => x.Texts is not null);

        // Each element is checked on its own: a whitespace-only entry fails NotEmpty, and a
        // 32,001-character entry fails MaximumLength.
        RuleForEach(x => x.Texts)
            .NotEmpty()
            .WithMessage("Each text entry must not be empty")
            .MaximumLength(32_000)
            .WithMessage("Each text must not exceed 32000 characters")
            .When(x => x.Texts is not null && x.Texts.Count > 0);
    }
}
