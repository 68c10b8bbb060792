namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// A parameter-targeting problem, described by a code and a message.
/// </summary>
public sealed partial record ApproverParameterProblem;
