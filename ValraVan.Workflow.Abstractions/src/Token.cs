namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// A work token — the single unit of execution and concurrency of the whole model.
/// <para>
/// A token is the <i>execution half</i> of a process instance: it pairs a <see cref="TokenId"/>
/// (which lane it belongs to, which parent spawned it) with a <see cref="Node"/> (where its
/// control currently rests) and a <see cref="Scope"/> — the path of gateway frames it is
/// nested inside. It records only a node *id*; the node and which entity it grants live off
/// the token, so a token can never bind an entity twice.
/// </para>
/// <para>
/// Tokens are <b>immutable</b>. Advancing a token produces a new one, which is what makes a
/// lane of local schedulers safe: concurrent tokens are conflict-free by construction rather
/// than by locking.
/// </para>
/// </summary>
public sealed record Token(TokenId Id, string Node, ScopePath Scope);
