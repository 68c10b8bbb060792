/*
 * Validates a thread change upsert in which every field is optional: each text field is checked
 * only when non-blank, and each line counter only when it has a value. File path and tool name
 * also go through shared InputSanitization predicates.
 */
using FluentValidation;
using ValraVan.Api.Controllers;
using ValraVan.Application.Validation;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="UpsertThreadChangeBody"/>: bounded,
/// path-traversal-safe file path, bounded diff and content, bounded tool
/// name and non-negative line counters.
/// </summary>
public class UpsertThreadChangeBodyValidator : AbstractValidator<UpsertThreadChangeBody>
{
    public UpsertThreadChangeBodyValidator()
    {
        // BeSafeFilePath runs only after the length check and only on a non-blank path, so a
        // missing path passes the whole rule.
        RuleFor(x => x.FilePath)
            .MaximumLength(500)
            .WithMessage("FilePath must not exceed 500 characters")
            .Must(InputSanitization.BeSafeFilePath)
            .WithMessage("FilePath contains unsafe or sensitive path patterns")
            .When(x => !string.IsNullOrWhiteSpace(x.FilePath));

        // Diff and Content share a 500,000-character ceiling, far above the other limits in these
        // validators.
        RuleFor(x => x.Diff)
            .MaximumLength(500_000)
            .WithMessage("Diff must not exceed 500000 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Diff));

        RuleFor(x => x.Content)
            .MaximumLength(500_000)
            .WithMessage("Content must not exceed 500000 characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Content));

        RuleFor(x => x.ToolName)
            .MaximumLength(200)
            .WithMessage("ToolName must not exceed 200 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("ToolName contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.ToolName));

        // A null counter passes; 0 passes and -1 fails.
        RuleFor(x => x.LinesAdded)
            .GreaterThanOrEqualTo(0)
            .WithMessage("LinesAdded must be >= 0")
            .When(x => x.LinesAdded.HasValue);

        RuleFor(x => x.LinesRemoved)
            .GreaterThanOrEqualTo(0)
            .WithMessage("LinesRemoved must be >= 0")
            .When(x => x.LinesRemoved.HasValue);
    }
}
