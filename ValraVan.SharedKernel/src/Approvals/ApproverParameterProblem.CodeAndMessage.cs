namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// One definition-level problem with the approval effect's <c>approvers</c> /
/// <c>selfApproval</c> parameters.
/// </summary>
/// <param name="Code">
/// A programmatic code, never prose: an authoring form switches on it to show a field-level hint.
/// </param>
/// <param name="Message">
/// What the author should read; says what the engine will actually do.
/// </param>
public sealed partial record ApproverParameterProblem(string Code, string Message);
