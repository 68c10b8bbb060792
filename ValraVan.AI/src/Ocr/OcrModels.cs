namespace ValraVan.AI.Ocr;

/// <summary>
/// Result returned from an OCR text extraction request.
/// </summary>
public record OcrResult(
    string Text,
    IReadOnlyList<string> Languages,
    string? Diagnostics = null
);

/// <summary>
/// Optional overrides for OCR language selection and engine parameters.
/// </summary>
public record OcrOptions(
    IReadOnlyList<string>? Languages = null,
    IReadOnlyDictionary<string, string>? ConfigParams = null
);
