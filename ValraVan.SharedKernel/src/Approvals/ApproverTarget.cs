namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// What an approval request is addressed at when the workflow definition names its approvers — in
/// the text form <c>Type:Value</c> that travels in an effect's <c>approvers</c> parameter and is
/// interpreted by <see cref="ApproverTargets"/>.
/// </summary>
public sealed record ApproverTarget(ApproverTargetType Type, string Value)
{
    /// <summary>
    /// This text form is the one Encode writes and TryParseToken reads back; the Type name has to
    /// stay a valid enum name for that round trip to work.
    /// </summary>
    public override string ToString() => $"{Type}:{Value}";
}

/// <summary>
/// How an approval request identifies something that may approve it.
/// </summary>
public enum ApproverTargetType
{
    Role,
    Group,
    UserId,

    /// <summary>
    /// The owner of the document being evaluated. Not authorable on an effect, which has no
    /// document to resolve an owner from.
    /// </summary>
    DocumentOwner,
}
