namespace ValraVan.Plugin.Host.Signing;

/// <summary>
/// Options for publisher-signature verification at manifest load time.
/// Bound to the <c>PluginSigning</c> configuration section in
/// <c>appsettings.json</c>, and overridable via the
/// <c>PLUGINSIGNING_*</c> environment-variable convention.
/// </summary>
public sealed class PluginSigningOptions
{
    /// <summary>
    /// When true, plugins without a valid signature by a trusted key are
    /// rejected at load time. When false (the migration default), missing or
    /// invalid signatures are logged as warnings but the plugin still loads.
    /// Flip to true at the end of the signing-pipeline rollout.
    /// </summary>
    public bool RequireSignature { get; set; }

    /// <summary>
    /// Trusted publisher public keys. The verifier accepts a signature made with
    /// any of these keys; in normal operation one key is configured and only
    /// rotated for emergency revocation. Multiple entries are supported so a
    /// publisher can run two signing identities in parallel during key rotation.
    /// </summary>
    public List<TrustedPublicKey> TrustedKeys { get; set; } = new();
}

/// <summary>
/// A publisher public key trusted by this Host. In the default deployment this
/// is one key for the project's official plugin-signing ceremony; operators
/// who run their own private plugins may add additional entries.
/// </summary>
public sealed class TrustedPublicKey
{
    /// <summary>Stable identifier — surfaced in audit-log entries (e.g. PLUG008).</summary>
    public string KeyId { get; set; } = "";

    /// <summary>Algorithm identifier. Currently only "ecdsa-p256-sha256" is supported.</summary>
    public string Algorithm { get; set; } = "ecdsa-p256-sha256";

    /// <summary>PEM-encoded public key. Accepts the "-----BEGIN PUBLIC KEY-----" SubjectPublicKeyInfo form.</summary>
    public string PublicKeyPem { get; set; } = "";
}
