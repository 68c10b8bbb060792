namespace ValraVan.Api.Contracts;

/// <summary>Form upload of a CSV datasource and the canvas position of the actor it becomes.</summary>
public sealed class UploadCsvRequest
{
    public IFormFile File { get; set; } = null!;
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>Form upload of a text datasource; fields left out of the form keep the defaults below.</summary>
public sealed class UploadTxtRequest
{
    public IFormFile File { get; set; } = null!;
    public double X { get; set; }
    public double Y { get; set; }
    public string Format { get; set; } = "lines";
    public string? CommentChar { get; set; } = "#";
    public bool HasHeader { get; set; }
    public bool TrimValues { get; set; } = true;
}

/// <summary>Form upload of a new file for an existing datasource actor.</summary>
public sealed class UpdateDatasourceRequest
{
    public string ActorId { get; set; } = string.Empty;
    public IFormFile File { get; set; } = null!;
}

/// <summary>Form body of an actor rename.</summary>
public sealed class RenameActorRequest
{
    public string Name { get; set; } = string.Empty;
}
