/*
 * Gives admin-only create, read, update and delete over webhook registrations, using SourceId as
 * the key. Each successful write is saved to the database first. Only after the save does it
 * publish a WebhookRegistrationChanged event marked Created, Updated or Deleted, so subscribers
 * only hear about changes that are already stored. If publishing throws, the database change is
 * already committed. Unlike the bootstrap endpoint, these reads apply no tenant or IsActive
 * filter.
 */
using ValraVan.Storage.EfCore;
using ValraVan.Webhook.Contracts;
using Dispatch;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/webhooks/registrations")]
[Authorize(Policy = "AdminOnly")]
public sealed class WebhookRegistrationController : ControllerBase
{
    private readonly ValraVanDbContext _db;
    private readonly IPublisher _publisher;

    public WebhookRegistrationController(ValraVanDbContext db, IPublisher publisher)
    {
        _db = db;
        _publisher = publisher;
    }

    /// <summary>
    /// Returns every stored registration, inactive ones and those of any tenant included, read
    /// without change tracking.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var registrations = await _db.WebhookRegistrations
            .AsNoTracking()
            .ToListAsync(ct);
        return Ok(registrations);
    }

    [HttpGet("{sourceId}")]
    public async Task<IActionResult> Get(string sourceId, CancellationToken ct)
    {
        var registration = await _db.WebhookRegistrations
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.SourceId == sourceId, ct);

        return registration is null ? NotFound() : Ok(registration);
    }

    [HttpPost]
    [ProducesResponseType(typeof(WebhookRegistration), 201)]
    [ProducesResponseType(409)]
    public async Task<IActionResult> Create([FromBody] WebhookRegistration registration, CancellationToken ct)
    {
        // A registration whose SourceId already exists gets a 409 carrying that SourceId, and
        // nothing is saved or published.
        var exists = await _db.WebhookRegistrations
            .AnyAsync(r => r.SourceId == registration.SourceId, ct);

        if (exists)
            return Conflict(new { error = "Registration already exists", sourceId = registration.SourceId });

        _db.WebhookRegistrations.Add(registration);
        await _db.SaveChangesAsync(ct);

        await _publisher.PublishAsync(new WebhookRegistrationChanged
        {
            SourceId = registration.SourceId,
            ChangeType = RegistrationChangeType.Created,
            Registration = registration,
        }, ct);

        return CreatedAtAction(nameof(Get), new { sourceId = registration.SourceId }, registration);
    }

    [HttpPut("{sourceId}")]
    [ProducesResponseType(typeof(WebhookRegistration), 200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(400)]
    public async Task<IActionResult> Update(string sourceId, [FromBody] WebhookRegistration registration, CancellationToken ct)
    {
        // The ordinal comparison means "Src" in the URL and "src" in the body are rejected with a
        // 400.
        if (!string.Equals(sourceId, registration.SourceId, StringComparison.Ordinal))
            return BadRequest(new { error = "SourceId in URL and body must match" });

        // This query is tracked only to prove that the row exists.
        var existing = await _db.WebhookRegistrations
            .FirstOrDefaultAsync(r => r.SourceId == sourceId, ct);

        if (existing is null)
            return NotFound();

        // Detaching the loaded row prevents a key conflict when the body instance with the same
        // SourceId is attached. Update marks every property as modified, so the body replaces the
        // whole row, and any field left out of the body is stored with its default value.
        _db.Entry(existing).State = EntityState.Detached;
        _db.WebhookRegistrations.Update(registration);
        await _db.SaveChangesAsync(ct);

        await _publisher.PublishAsync(new WebhookRegistrationChanged
        {
            SourceId = registration.SourceId,
            ChangeType = RegistrationChangeType.Updated,
            Registration = registration,
        }, ct);

        return Ok(registration);
    }

    [HttpDelete("{sourceId}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(string sourceId, CancellationToken ct)
    {
        var registration = await _db.WebhookRegistrations
            .FirstOrDefaultAsync(r => r.SourceId == sourceId, ct);

        if (registration is null)
            return NotFound();

        _db.WebhookRegistrations.Remove(registration);
        await _db.SaveChangesAsync(ct);

        // A Deleted event carries only the route's SourceId and a null Registration, because the
        // row no longer exists.
        await _publisher.PublishAsync(new WebhookRegistrationChanged
        {
            SourceId = sourceId,
            ChangeType = RegistrationChangeType.Deleted,
            Registration = null,
        }, ct);

        return NoContent();
    }
}
