namespace ValraVan.Federation;

/// <summary>
/// A protocol message once it has been opened: which side sent it, the body
/// exactly as the sender serialised it, and — only when the signature did not
/// check — why it is being refused.
///
/// <para>Sender and recipient are left as the fingerprints the envelope claims
/// rather than resolved to operators here, because this layer does not know what
/// an operator is. The caller does, and it is the caller's job to check both
/// against reality before acting.</para>
/// </summary>
public sealed record OpenedEnvelope(
    FederationEnvelope Envelope,
    byte[] Body,
    string? Refusal,
    bool Held = false)
{
    /// <summary>
    /// Whether the envelope was produced by the key it names. A message from an
    /// unknown key is still returned — a host that refused to read unsigned
    /// messages would be unreachable to everybody it has never met.
    /// </summary>
    public bool Accepted => Refusal is null;

    /// <summary>
    /// Whether the caller should act on the body: the envelope was signed, and
    /// nothing further is being held back pending a human. An accepted-but-held
    /// envelope is one that arrived over the shared cable while interception is on
    /// — it is not yet agreed, the peer must not be answered yet, and acting on it
    /// would do exactly what the cable exists to prevent: make it meaningful in
    /// transit.
    /// </summary>
    public bool Appliable => Refusal is null && !Held;
}
