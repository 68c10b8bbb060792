/*
 * Lists, creates, executes and cancels sagas through the UI saga service, taking the creator's
 * user, tenant and email from the identity context. Execute and cancel share one helper that
 * confirms the saga exists before acting, so unknown ids give 404 and rejected actions give 400.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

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
        try
        {
            var id = await _sagaService.CreateAsync(
                request.Name, request.Description, request.StepsJson,
                _identity.UserId ?? "", _identity.TenantId ?? "", _identity.Email, ct);
            return Ok(new { id });
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.Text.Json.JsonException)
        {
            // An empty, malformed or unsupported plan (such as a 'tool' step) is the caller's mistake.
            return BadRequest(new { error = ex is System.Text.Json.JsonException ? ValraVan.SharedKernel.ExceptionSanitizer.SanitizeJsonError(ex) : ex.Message });
        }
    }

    [HttpPost("{id}/execute")]
    public Task<IActionResult> Execute(string id, CancellationToken ct) =>
        OnExistingAsync(id, () => _sagaService.ExecuteAsync(id, ct), ct);

    [HttpPost("{id}/cancel")]
    public Task<IActionResult> Cancel(string id, CancellationToken ct) =>
        OnExistingAsync(id, () => _sagaService.CancelAsync(id, ct), ct);

    /// <summary>404 for an unknown id; 400 when the saga can't take the action (no plan of its own).</summary>
    private async Task<IActionResult> OnExistingAsync(string id, Func<Task> action, CancellationToken ct)
    {
        // The action is a deferred delegate so it runs only after the lookup confirms the saga
        // exists.
        if (await _sagaService.GetAsync(id, ct) is null) return NotFound();
        try { await action(); }
        catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }
        return Ok();
    }
}
