using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Saga listing, creation, execution and cancellation.
/// </summary>
[ApiController]
[Route("api/sagas")]
[Authorize]
public sealed class SagasController : ControllerBase
{
    private readonly IUiSagaService _sagaService;
    private readonly IIdentityContext _identity;

    public SagasController(IUiSagaService sagaService, IIdentityContext identity)
    {
        _sagaService = sagaService;
        _identity = identity;
    }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var sagas = await _sagaService.ListAsync(ct);
        return Ok(sagas);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateSagaRequest request, CancellationToken ct)
    {
        // A missing user or tenant is sent as an empty string rather than rejected; Email is
        // passed through as is.
        var id = await _sagaService.CreateAsync(
            request.Name, request.Description, request.StepsJson,
            _identity.UserId ?? "", _identity.TenantId ?? "", _identity.Email, ct);
        return Ok(new { id });
    }

    [HttpPost("{id}/execute")]
    public async Task<IActionResult> Execute(string id, CancellationToken ct)
    {
        // Returns 200 after the service call completes, with no result body.
        await _sagaService.ExecuteAsync(id, ct);
        return Ok();
    }

    [HttpPost("{id}/cancel")]
    public async Task<IActionResult> Cancel(string id, CancellationToken ct)
    {
        await _sagaService.CancelAsync(id, ct);
        return Ok();
    }
}
