namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// A message that opened against its sender's key and was landed in the <see cref="FederationInbox"/>,
/// handed to the <see cref="IFederatedObjectApplier"/> for its <see cref="Kind"/>.
/// </summary>
/// <param name="FromFingerprint">The sender the transport authenticated (the key that sealed it).</param>
/// <param name="Kind">The federated object kind, e.g. <c>approval_request/1</c>.</param>
/// <param name="Payload">The opened body.</param>
public sealed record FederatedArrival(string FromFingerprint, string Kind, byte[] Payload);
