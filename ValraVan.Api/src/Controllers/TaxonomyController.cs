/*
 * Returns every taxonomy term from the UI taxonomy service in one unpaged list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Controllers;

[ApiController]
[Route("api/taxonomy")]
[Authorize]
public sealed class TaxonomyController : ControllerBase
{
    private readonly IUiTaxonomyService _taxonomyService;

    public TaxonomyController(IUiTaxonomyService taxonomyService)
    {
        _taxonomyService = taxonomyService;
    }

    /// <summary>
    /// List all taxonomy terms.
    /// </summary>
    [HttpGet]
    public IActionResult GetAll()
    {
        // Synchronous call; no cancellation token is used.
        var terms = _taxonomyService.GetAllTerms();
        return Ok(terms);
    }
}
