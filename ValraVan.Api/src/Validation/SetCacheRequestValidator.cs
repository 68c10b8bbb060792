/*
 * Validates a cache write: agent ID and value are required, the time-to-live must fall in a fixed
 * range, and the data type is optional and checked only when non-blank.
 */
using FluentValidation;
using ValraVan.Api.Controllers;
using ValraVan.Application.Validation;

namespace ValraVan.Api.Validation;

/// <summary>
/// Validates <see cref="SetCacheRequest"/>: agent ID must be a non-empty,
/// bounded, and safe string and the cached value must not exceed the
/// upper size guard.
/// </summary>
public class SetCacheRequestValidator : AbstractValidator<SetCacheRequest>
{
    public SetCacheRequestValidator()
    {
        RuleFor(x => x.AgentId)
            .NotEmpty()
            .WithMessage("AgentId is required")
            .MaximumLength(100)
            .WithMessage("AgentId must not exceed 100 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("AgentId contains unsafe characters");

        // NotEmpty also rejects a whitespace-only Value, and the 102,400 ceiling counts string
        // characters, not encoded bytes.
        RuleFor(x => x.Value)
            .NotEmpty()
            .WithMessage("Value is required")
            .MaximumLength(102_400)
            .WithMessage("Value must not exceed 102400 characters");

        // 7 * 24 * 3600 = 604,800 seconds, one week; both ends are inclusive, so 0 fails while 1
        // and 604,800 pass.
        RuleFor(x => x.TtlSeconds)
            .InclusiveBetween(1, 7 * 24 * 3600)
            .WithMessage("TtlSeconds must be between 1 and 604800 (7 days)");

        RuleFor(x => x.DataType)
            .MaximumLength(50)
            .WithMessage("DataType must not exceed 50 characters")
            .Must(InputSanitization.BeSafeText)
            .WithMessage("DataType contains unsafe characters")
            .When(x => !string.IsNullOrWhiteSpace(x.DataType));
    }
}
