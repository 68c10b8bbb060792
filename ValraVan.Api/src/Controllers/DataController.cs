using ValraVan.Api.Contracts;
using ValraVan.Application.Abstractions.UseCases.UploadCsvDatasource;
using ValraVan.Application.Abstractions.UseCases.UploadTxtDatasource;
using ValraVan.Application.UseCases.UpdateActor;
using ValraVan.Application.UseCases.RenameActor;
using ValraVan.Application.UseCases.DeleteActor;
using ValraVan.Application.UseCases.UploadTxtDatasource;
using ValraVan.Application.UseCases.UploadCsvDatasource;
using ValraVan.Application.UseCases.CreateActor;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ValraVan.Api.Controllers;

/// <summary>
/// Controller for datasource upload operations.
/// Handles CSV and TXT file uploads to create new utility actors.
/// </summary>
[ApiController]
[Route("[controller]")]
[DataController.UseCaseErrors]
public class DataController : ControllerBase
{
    /// <summary>Answers the use cases' errors with the declared statuses: an unknown actor 404, bad input 400.</summary>
    private sealed class UseCaseErrorsAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            int? status = context.Exception switch { KeyNotFoundException => 404, ArgumentException => 400, _ => null };
            if (status is null) return;
            context.Result = new ObjectResult(new ProblemDetails { Status = status, Detail = context.Exception.Message }) { StatusCode = status };
            context.ExceptionHandled = true;
        }
    }

    /// <summary>
    /// Only use cases are held here. The controller does no parsing or storage of its own and
    /// passes file contents on only as a stream.
    /// </summary>
    private readonly CreateActorUseCase _createActorUseCase;
    private readonly UpdateActorUseCase _updateActorUseCase;
    private readonly RenameActorUseCase _renameActorUseCase;
    private readonly DeleteActorUseCase _deleteActorUseCase;
    private readonly ILogger<DataController> _logger;

    public DataController(
        CreateActorUseCase createActorUseCase,
        UpdateActorUseCase updateActorUseCase,
        RenameActorUseCase renameActorUseCase,
        DeleteActorUseCase deleteActorUseCase,
        ILogger<DataController> logger)
    {
        // Null guards make a missing dependency registration fail when the controller is built,
        // not partway through a request.
        _createActorUseCase = createActorUseCase ?? throw new ArgumentNullException(nameof(createActorUseCase));
        _updateActorUseCase = updateActorUseCase ?? throw new ArgumentNullException(nameof(updateActorUseCase));
        _renameActorUseCase = renameActorUseCase ?? throw new ArgumentNullException(nameof(renameActorUseCase));
        _deleteActorUseCase = deleteActorUseCase ?? throw new ArgumentNullException(nameof(deleteActorUseCase));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Uploads a CSV file and creates a new utility actor at the specified position.
    /// </summary>
    /// <param name="request">The upload request containing the file and position.</param>
    /// <returns>The created utility actor.</returns>
    [HttpPost("upload-csv")]
    [ProducesResponseType(typeof(CreateActorResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> UploadCsv([FromForm] UploadCsvRequest request, CancellationToken cancellationToken)
    {
        // This is logged before the file is opened, so the attempt is recorded even if reading or
        // creation fails.
        _logger.LogInformation(
            "Uploading CSV datasource: FileName={FileName}, Position=({X}, {Y})",
            request.File?.FileName, request.X, request.Y);

        // The stream is disposed when this action returns. ExecuteAsync must therefore finish
        // reading it before its task completes, and cannot keep it for later use.
        await using var stream = request.File.OpenReadStream();
        // Overload resolution on UploadCsvDatasourceRequest selects the CSV path of the same
        // create use case that UploadTxt calls.
        var response = await _createActorUseCase.ExecuteAsync(
            new UploadCsvDatasourceRequest
            {
                FileStream = stream,
                FileName = request.File.FileName,
                X = request.X,
                Y = request.Y,
            },
            cancellationToken);

        // This returns 201 with the created actor as the body and a Location built from
        // ApiController.GetActor with id set to response.Id. That id must be one GetActor accepts.
        return CreatedAtAction(
            nameof(ApiController.GetActor),
            "Api",
            new { id = response.Id },
            response);
    }

    /// <summary>
    /// Uploads a TXT file and creates a new utility actor at the specified position.
    /// </summary>
    /// <param name="request">The upload request containing the file and position.</param>
    /// <returns>The created utility actor.</returns>
    [HttpPost("upload-txt")]
    [ProducesResponseType(typeof(CreateActorResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status500InternalServerError)]
    public async Task<IActionResult> UploadTxt([FromForm] UploadTxtRequest request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Uploading TXT datasource: FileName={FileName}, Position=({X}, {Y}), Format={Format}",
            request.File?.FileName, request.X, request.Y, request.Format);

        // The same disposal rule applies: the stream closes when this action returns.
        await using var stream = request.File.OpenReadStream();
        // Only the TXT request carries parsing options. Format, CommentChar, HasHeader and
        // TrimValues are forwarded unchanged, so any value missing from the form arrives as
        // whatever UploadTxtRequest binds by default.
        var response = await _createActorUseCase.ExecuteAsync(
            new UploadTxtDatasourceRequest
            {
                FileStream = stream,
                FileName = request.File.FileName,
                X = request.X,
                Y = request.Y,
                Format = request.Format,
                CommentChar = request.CommentChar,
                HasHeader = request.HasHeader,
                TrimValues = request.TrimValues,
            },
            cancellationToken);

        // The Location is built the same way as for the CSV upload.
        return CreatedAtAction(
            nameof(ApiController.GetActor),
            "Api",
            new { id = response.Id },
            response);
    }

    /// <summary>
    /// Updates a datasource utility actor with a new file, replacing its workflow definition.
    /// The actor keeps its position and gets a new GUID. Any referencing actors must be updated by the client.
    /// </summary>
    [HttpPost("update-csv")]
    [ProducesResponseType(typeof(ValraVan.Application.UseCases.UpdateActor.UpdateActorResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateCsv([FromForm] UpdateDatasourceRequest request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Updating CSV datasource: ActorId={ActorId}, FileName={FileName}",
            request.ActorId, request.File?.FileName);

        // The stream closes when this action returns, so the update must be fully read within
        // ExecuteAsync.
        await using var stream = request.File.OpenReadStream();
        // This sets only ActorId, the stream and FileName, with no TXT parsing options. update-csv
        // and update-txt build identical requests.
        var response = await _updateActorUseCase.ExecuteAsync(new ValraVan.Application.UseCases.UpdateActor.UpdateActorRequest
        {
            ActorId = request.ActorId,
            FileStream = stream,
            FileName = request.File.FileName,
        }, cancellationToken);

        // The response body is the only place the caller learns the new GUID, because no Location
        // header is set.
        return Ok(response);
    }

    /// <summary>
    /// Updates a datasource utility actor with a new file, replacing its workflow definition.
    /// The actor keeps its position and gets a new GUID. Any referencing actors must be updated by the client.
    /// </summary>
    [HttpPost("update-txt")]
    [ProducesResponseType(typeof(ValraVan.Application.UseCases.UpdateActor.UpdateActorResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateTxt([FromForm] UpdateDatasourceRequest request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Updating TXT datasource: ActorId={ActorId}, FileName={FileName}",
            request.ActorId, request.File?.FileName);

        await using var stream = request.File.OpenReadStream();
        // This is identical to UpdateCsv; only the route differs.
        var response = await _updateActorUseCase.ExecuteAsync(new ValraVan.Application.UseCases.UpdateActor.UpdateActorRequest
        {
            ActorId = request.ActorId,
            FileStream = stream,
            FileName = request.File.FileName,
        }, cancellationToken);

        return Ok(response);
    }

    /// <summary>
    /// Renames a datasource utility actor.
    /// This is a fast metadata-only operation (<1ms) - does NOT change GUID.
    /// Use this instead of UpdateX when you only want to change the name.
    /// </summary>
    /// <param name="actorId">The actor identifier.</param>
    /// <param name="request">The rename request containing the new name.</param>
    /// <returns>The renamed actor response with unchanged GUID.</returns>
    [HttpPatch("{actorId}/rename")]
    [ProducesResponseType(typeof(RenameActorResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> RenameDatasource(string actorId, [FromForm] RenameActorRequest request, CancellationToken cancellationToken)
    {
        // The requested name is logged before any validation, so rejected names are recorded too.
        _logger.LogInformation(
            "Renaming datasource: ActorId={ActorId}, NewName={NewName}",
            actorId, request.Name);

        // The id comes from the route and the new name from the form. The form model is mapped to
        // the use case's own RenameActorRequestModel.
        var response = await _renameActorUseCase.ExecuteAsync(new RenameActorRequestModel
        {
            ActorId = actorId,
            Name = request.Name,
        }, cancellationToken);

        return Ok(response);
    }

    /// <summary>
    /// Deletes a datasource utility actor and cascades deletion to dependents.
    /// </summary>
    /// <param name="actorId">The actor identifier.</param>
    /// <returns>The deleted actor id and cleanup counts.</returns>
    [HttpDelete("{actorId}/delete")]
    [ProducesResponseType(typeof(DeleteActorResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(object), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(object), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteDatasource(string actorId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deleting datasource: ActorId={ActorId}", actorId);

        // Only the route id is passed. What cascades and which counts come back are decided by the
        // use case.
        var response = await _deleteActorUseCase.ExecuteAsync(new DeleteActorRequest
        {
            ActorId = actorId,
        }, cancellationToken);

        return Ok(response);
    }
}
