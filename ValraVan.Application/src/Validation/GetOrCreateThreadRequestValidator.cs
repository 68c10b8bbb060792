/*
 * Declares FluentValidation rules for a request that fetches or creates a thread. Each failing
 * rule reports its own fixed message. The three identifiers are required and length-capped, and
 * the project path must also pass the shared path predicate in InputSanitization.
 */
using FluentValidation;
using ValraVan.Application.DTOs;

namespace ValraVan.Application.Validation;

public class GetOrCreateThreadRequestValidator : AbstractValidator<GetOrCreateThreadRequest>
{
    public GetOrCreateThreadRequestValidator()
    {
        RuleFor(x => x.AgentType)
            .NotEmpty().WithMessage("AgentType is required")
            .MaximumLength(100).WithMessage("AgentType must not exceed 100 characters");

        RuleFor(x => x.AgentSessionId)
            .NotEmpty().WithMessage("AgentSessionId is required")
            .MaximumLength(200).WithMessage("AgentSessionId must not exceed 200 characters");

        RuleFor(x => x.ProjectPath)
            .NotEmpty().WithMessage("ProjectPath is required")
            .MaximumLength(500).WithMessage("ProjectPath must not exceed 500 characters")
            .Must(InputSanitization.BeSafeFilePath).WithMessage("ProjectPath contains unsafe or sensitive path patterns");

        // Title is optional. The When clause covers both the length cap and the text check, so a
        // null, empty or whitespace title skips them entirely.
        RuleFor(x => x.Title)
            .MaximumLength(200).WithMessage("Title must not exceed 200 characters")
            .Must(InputSanitization.BeSafeText).WithMessage("Title contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.Title));
    }
}
