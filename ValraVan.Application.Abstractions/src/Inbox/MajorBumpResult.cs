namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>F-U24-LINE-02 (scenario 05). Result of a line major-bump: the work
/// unit's line advanced to a fresh line identity and the cross-line direct
/// message was best-effort delivered outward. The outward delivery carries an
/// explicit attempted/succeeded/detail split.</summary>
public sealed record MajorBumpResult(
    string WorkUnitId,
    string FromLine,
    string NewLine,
    string NewLineSeed,
    bool OutwardAttempted,
    bool OutwardSucceeded,
    string OutwardDetail);
