using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Dispatch.IO.Saga.EfCore;

/// <summary>Reports the saga reaper unhealthy when its last pass failed.</summary>
public sealed class SagaReaperHealthCheck : IHealthCheck
{
    private readonly SagaReaperService _service;

    /// <summary>Initializes a new instance of the <see cref="SagaReaperHealthCheck"/> class.</summary>
    public SagaReaperHealthCheck(SagaReaperService service) => _service = service;

    /// <inheritdoc />
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) =>
        Task.FromResult(_service.LastError is { } error
            ? HealthCheckResult.Unhealthy("The last saga reaper pass failed.", error)
            : HealthCheckResult.Healthy(_service.LastSuccessAt is { } at
                ? $"Last saga reaper pass at {at:O}."
                : "The saga reaper has not run yet."));
}
