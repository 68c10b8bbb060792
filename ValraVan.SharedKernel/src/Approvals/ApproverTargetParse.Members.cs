namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// The result of parsing an authored <c>approvers</c> value: the usable
/// <see cref="ApproverTarget"/>s and a line for each token that was rejected.
/// </summary>
/// <param name="Present">
/// The value was actually written. Declared explicitly rather than inferred from an empty
/// <paramref name="Targets"/>, because the two mean different things downstream:
/// <c>approvers: "[]"</c> authors "nobody may approve" (it must replace a card default with an
/// answer), whereas no <c>approvers</c> at all authors nothing.
/// </param>
public sealed partial record ApproverTargetParse(
    bool Present,
    IReadOnlyList<ApproverTarget> Targets,
    IReadOnlyList<string> Rejected)
{
    /// <summary>No <c>approvers</c> parameter was written: the definition says nothing.</summary>
    public static ApproverTargetParse Absent { get; } = new(false, Array.Empty<ApproverTarget>(), Array.Empty<string>());

    /// <summary>
    /// True when a definition author said something usable at all: the parameter parsed and names
    /// at least one target. An "approvers" value naming only types the engine cannot use
    /// ("DocumentOwner", which an effect has no document to resolve from) yields zero
    /// good targets; such a definition must not raise a request nobody could answer.
    /// </summary>
    public bool IsUsable => Present && Targets.Count > 0;
}
