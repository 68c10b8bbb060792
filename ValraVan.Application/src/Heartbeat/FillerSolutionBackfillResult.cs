namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Result of an operator-triggered removal of filler <c>PrincipalSolution</c> text in the
/// documentation inbox (<c>spec-enhancement.1629.11.1</c>). Returned from a management endpoint in
/// the CLI <c>triage config view</c> <c>maintenance</c> block.
/// </summary>
/// <param name="Scanned">Open documents inspected for filler text.</param>
/// <param name="Cleared">Documents whose filler solution text was blanked (rewritten to <c>""</c>).</param>
public sealed record FillerSolutionBackfillResult(int Scanned, int Cleared);
