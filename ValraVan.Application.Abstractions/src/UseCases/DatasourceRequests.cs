namespace ValraVan.Application.Abstractions.UseCases.UploadCsvDatasource
{
    /// <summary>A CSV file to become a datasource actor at a canvas position; the first row names the columns.</summary>
    public sealed record UploadCsvDatasourceRequest
    {
        public Stream FileStream { get; init; } = Stream.Null;
        public string FileName { get; init; } = string.Empty;
        public double X { get; init; }
        public double Y { get; init; }
    }
}

namespace ValraVan.Application.Abstractions.UseCases.UploadTxtDatasource
{
    /// <summary>A text file to become a datasource actor, with how its lines are read.</summary>
    public sealed record UploadTxtDatasourceRequest
    {
        public Stream FileStream { get; init; } = Stream.Null;
        public string FileName { get; init; } = string.Empty;
        public double X { get; init; }
        public double Y { get; init; }

        /// <summary>How a line splits into values; see <see cref="ValraVan.Application.Abstractions.UseCases.TxtDatasourceOptions"/>.</summary>
        public string? Format { get; init; }
        public string? CommentChar { get; init; }
        public bool HasHeader { get; init; }
        public bool TrimValues { get; init; }
    }
}
