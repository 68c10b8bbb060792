/*
 * Serves GET api/actors/{id}. It looks the id up in the injected actor store and answers 200 with
 * the actor mapped through CreateActorResponse.From, or 404 when the store returns null.
 */
using Microsoft.AspNetCore.Mvc;
using ValraVan.Application.Abstractions.UseCases;
using ValraVan.Application.UseCases.CreateActor;

namespace ValraVan.Api.Controllers;

/// <summary>Reads back the datasource actors the data endpoints create.</summary>
[ApiController]
[Route("[controller]")]
public class ApiController : ControllerBase
{
    private readonly IActorStore _actors;

    public ApiController(IActorStore actors) => _actors = actors;

    /// <summary>One actor by id.</summary>
    [HttpGet("actors/{id}")]
    [ProducesResponseType(typeof(CreateActorResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetActor(string id, CancellationToken cancellationToken)
    {
        var actor = await _actors.GetAsync(id, cancellationToken);
        // The only not-found signal is a null from the store, so mapping runs only on a found
        // actor.
        return actor is null ? NotFound() : Ok(CreateActorResponse.From(actor));
    }
}
