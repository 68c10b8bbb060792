/*
 * Validates an experience update. Title, description and problem are required and the remaining
 * fields are optional. Prose fields are length-capped and screened by BeSafeText, which passes
 * null or whitespace, so the optional prose fields can be left empty. The code example is screened
 * by NotContainCommonSecrets instead.
 */
using FluentValidation;
using ValraVan.Application.DTOs;

namespace ValraVan.Application.Validation;

public class UpdateExperienceValidator : AbstractValidator<UpdateExperienceRequest>
{
    public UpdateExperienceValidator()
    {
        RuleFor(x => x.Title)
            .NotEmpty().WithMessage("Title is required")
            .MaximumLength(200).WithMessage("Title must not exceed 200 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Title contains unsafe characters");

        RuleFor(x => x.Description)
            .NotEmpty().WithMessage("Description is required")
            .MaximumLength(2000).WithMessage("Description must not exceed 2000 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Description contains unsafe characters");

        RuleFor(x => x.Problem)
            .NotEmpty().WithMessage("Problem is required")
            .MaximumLength(2000).WithMessage("Problem must not exceed 2000 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Problem contains unsafe characters");

        // There is no NotEmpty rule here. FluentValidation length rules treat null as valid, so an
        // absent solution passes.
        RuleFor(x => x.Solution)
            .MaximumLength(5000).WithMessage("Solution must not exceed 5000 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Solution contains unsafe characters");

        RuleFor(x => x.Outcome)
            .MaximumLength(2000).WithMessage("Outcome must not exceed 2000 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Outcome contains unsafe characters");

        // The When guard covers both the length cap and the secret scan. For example, "pwd =
        // abcd1234" fails, because the pattern accepts spaces around "=" and needs at least four
        // characters after it that are neither whitespace nor semicolons.
        RuleFor(x => x.CodeExample)
            .MaximumLength(10000).WithMessage("Code example must not exceed 10000 characters")
            .Must(InputSanitization.NotContainCommonSecrets).WithMessage("Code example appears to contain secrets (API keys, passwords, tokens). Please redact sensitive values before submitting.")
            .When(x => !string.IsNullOrWhiteSpace(x.CodeExample));

        // The null guard keeps tags.Count from being read on a null list. A null Tags passes, and
        // a list of 21 tags fails.
        RuleFor(x => x.Tags)
            .Must(tags => tags.Count <= 20).WithMessage("Maximum 20 tags allowed")
            .When(x => x.Tags != null);
    }
}
