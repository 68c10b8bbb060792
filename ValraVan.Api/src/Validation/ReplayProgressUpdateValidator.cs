/*
 * Rejects replay progress updates with a negative processed or failed increment; zero is allowed,
 * so an update may leave either count unchanged.
 */
using FluentValidation;
using ValraVan.Application.Abstractions.Services;

namespace ValraVan.Api.Validation;

public class ReplayProgressUpdateValidator : AbstractValidator<ReplayProgressUpdate>
{
    public ReplayProgressUpdateValidator()
    {
        RuleFor(x => x.IncrementProcessed).GreaterThanOrEqualTo(0).WithMessage("IncrementProcessed must be >= 0");
        RuleFor(x => x.IncrementFailed).GreaterThanOrEqualTo(0).WithMessage("IncrementFailed must be >= 0");
    }
}
