/*
 * Exposes experience-category CRUD over HTTP by forwarding each request to the injected category
 * service and turning its results into responses. Lookups, updates and deletes get a result object
 * that is matched into a success response or, through ToActionResult, an error response. Create
 * and the list endpoints use the service's return value directly and always answer 201 or 200.
 */
using ValraVan.Api.Extensions;
using ValraVan.Application.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Experience category management endpoints (PRD 7.3.5).
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CategoriesController : ControllerBase
{
    private readonly IExperienceCategoryService _categoryService;

    public CategoriesController(IExperienceCategoryService categoryService)
    {
        _categoryService = categoryService;
    }

    /// <summary>Create a new experience category.</summary>
    [HttpPost]
    public async Task<ActionResult<CategoryResponse>> Create(
        [FromBody] CreateCategoryRequest request, CancellationToken cancellationToken)
    {
        // No success/error match happens here, so if the call returns, the reply is always 201
        // Created.
        var category = await _categoryService.CreateCategoryAsync(
            request.Name, request.DisplayName, request.Description,
            request.ParentId, cancellationToken);

        var response = CategoryResponse.From(category);
        // The anonymous object's "id" must match GetById's parameter name, or the Location header
        // can't be built from the new category's Id.
        return CreatedAtAction(nameof(GetById), new { id = response.Id }, response);
    }

    /// <summary>Get a category by ID.</summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<CategoryResponse>> GetById(string id, CancellationToken cancellationToken)
    {
        var result = await _categoryService.GetCategoryAsync(id, cancellationToken);

        // On success the category is mapped to the response DTO with 200; any error is translated
        // to a status code by ToActionResult.
        return result.Match<ActionResult>(
            cat => Ok(CategoryResponse.From(cat)),
            error => this.ToActionResult(error));
    }

    /// <summary>Get all categories.</summary>
    [HttpGet]
    public async Task<ActionResult<List<CategoryResponse>>> GetAll(CancellationToken cancellationToken)
    {
        var categories = await _categoryService.GetAllCategoriesAsync(cancellationToken);
        // The method group maps each category through CategoryResponse.From, and ToList
        // materializes the projection before it is returned.
        return Ok(categories.Select(CategoryResponse.From).ToList());
    }

    /// <summary>Get sub-categories of a parent category.</summary>
    [HttpGet("{id}/children")]
    public async Task<ActionResult<List<CategoryResponse>>> GetChildren(string id, CancellationToken cancellationToken)
    {
        var children = await _categoryService.GetSubCategoriesAsync(id, cancellationToken);
        // Always 200; an empty list is returned as is, with no check that the parent id exists.
        return Ok(children.Select(CategoryResponse.From).ToList());
    }

    /// <summary>Update a category's display name and description.</summary>
    [HttpPut("{id}")]
    public async Task<ActionResult<CategoryResponse>> Update(
        string id, [FromBody] UpdateCategoryRequest request, CancellationToken cancellationToken)
    {
        // Only display name and description are passed, so this endpoint never changes a
        // category's name or parent.
        var result = await _categoryService.UpdateCategoryAsync(
            id, request.DisplayName, request.Description, cancellationToken);

        return result.Match<ActionResult>(
            cat => Ok(CategoryResponse.From(cat)),
            error => this.ToActionResult(error));
    }

    /// <summary>Delete a category. Fails if it has sub-categories.</summary>
    [HttpDelete("{id}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    public async Task<IActionResult> Delete(string id, CancellationToken cancellationToken)
    {
        var result = await _categoryService.DeleteCategoryAsync(id, cancellationToken);

        // Match<ActionResult> gives both branches one type; the success value is discarded and
        // replaced with 204.
        return result.Match<ActionResult>(
            _ => NoContent(),
            error => this.ToActionResult(error));
    }
}
